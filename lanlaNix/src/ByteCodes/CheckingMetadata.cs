/*
 * Brings a database's stored table definitions in line with the definitions held by its
 * configuration. Exec first applies any side file left by an earlier run, then creates tables that
 * exist only in the configuration and collects configured tables whose stored definition differs.
 * For those tables, Backup copies their records into a side database kept in the '.frag' file, and
 * SaveEnd appends a fixed GUID as a completion marker. LoadFirst then drops the tables, recreates
 * them from the side database's definitions, copies the records back and empties the file.
 * LoadFirst acts only when the marker ends the file, so an unfinished backup is discarded and the
 * live tables keep their old state.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    sealed class CheckingMetadata
    {
        /// <summary>
        /// Number of records per commit batch in CopyTable and in LoadFirst; the batch test below
        /// shows which counts trigger a commit.
        /// </summary>
        static readonly int DropTableBatchCount = 100;
        /// <summary>
        /// Byte size of a GUID, which is the length of the completion marker that LoadEnd reads
        /// back.
        /// </summary>
        static readonly int GuidLength = 16;
        /// <summary>
        /// SaveEnd appends this marker after a complete backup, and LoadFirst restores only when
        /// the file ends with exactly this value.
        /// </summary>
        static readonly Guid SNOEnd = new Guid("{D89A18F6-9A64-42A4-BB95-3C87CDEBF761}");

        public static string Exec(Database database)
        {
            Logger.Info("CheckingMetadata " + database.Name);
            string path = GetCheckingPath(database.Name);
            // A side file left from an earlier run is applied first, so the comparison below sees
            // the tables after any interrupted rebuild has finished.
            if (database.GetConfig().ExistsStream(path))
            {
                LoadFirst(database, path);
            }

            // Configured definitions keyed by table name; the loop below checks each one against
            // what storage currently holds.
            var tableDict = database.GetConfig().DumpMetadata();

            Metadata DiffMetadata = new Metadata();
            string Reason = null;

            using (var box = database.Cube(Socket.Empty))
            {
                var boxMeta = box.DumpMetadata();
                foreach (var kv in tableDict)
                {
                    // A table present in both places is queued for rebuild only when its
                    // definitions differ. Tables present only in storage are left untouched, and
                    // tables present only in the configuration are created directly.
                    if (boxMeta.ContainsKey(kv.Key))
                    {
                        if (!boxMeta[kv.Key].Equals(kv.Value))
                        {
                            DiffMetadata.Put(kv.Value);
                        }
                        continue;
                    }
                    Logger.Info("Creating Table " + database.Name + "." + kv.Value.Name);
                    box.CreateTable(kv.Key, kv.Value);
                }
                // All tables created here go into one commit, and its result passes through
                // CommitReply before any rebuild starts.
                CommitReply.Get(box.Commit(null)).Assert("");
            }

            if (DiffMetadata.Count > 0)
            {
                // A failed backup is reported through the returned reason instead of being thrown.
                // LoadFirst still runs afterwards, but without the marker it only empties the side
                // file, so the tables keep their old definitions and records.
                try
                {
                    Backup(database, path, DiffMetadata);
                    SaveEnd(database.GetConfig(), path, SNOEnd);
                }
                catch (Exception e)
                {
                    Reason = "Exception Stopping Update " + e.Message;
                    Logger.Info(Reason);
                }
                LoadFirst(database, path);
            }
            // Null when every difference was handled without an exception; otherwise the text
            // carries the message of the exception that stopped the update.
            return Reason;

        }

        /// <summary>
        /// Reads the last 16 bytes of the file as a GUID. A file of 16 bytes or fewer gives
        /// Guid.Empty, so an empty or fresh file never matches the marker; for a 40-byte file the
        /// GUID is read from offset 24.
        /// </summary>
        static Guid LoadEnd(DatabaseConfig db, string path)
        {
            using (var stream = db.CreateStream(path, StreamAccess.Read))
            {
                long pos = stream.Length - GuidLength;
                if (pos <= 0)
                {
                    return Guid.Empty;
                }
                var buffer = new byte[GuidLength];
                stream.Read(pos, buffer, 0, buffer.Length);
                return new Guid(buffer);
            }
        }

        /// <summary>
        /// Applies a complete side file to the live database and then empties it. The side
        /// database's own stored metadata is the list of tables to rebuild. Each listed table that
        /// still exists live is cleared and dropped, then all listed tables are recreated together
        /// with the side definitions, and their records are copied back.
        /// </summary>
        public static void LoadFirst(Database database, string pathDiff)
        {
            var diffConfig = new DiffDatabase(database.GetConfig());
            using (var stream = diffConfig.CreateStream(pathDiff, StreamAccess.ReadWrite))
            {
                Guid g = LoadEnd(diffConfig, pathDiff);
                // Without the marker the backup did not finish, so the partial data is truncated
                // and the live tables are left alone.
                if (!SNOEnd.Equals(g))
                {
                    stream.SetLength(0);
                    return;
                }
            }


            Logger.Info("Load " + pathDiff + " To " + database.Name);

            // The side database uses the live database's ID and opens the side file through
            // DiffDatabase.
            using (var diffDB = new Database(database.DBID, pathDiff, diffConfig, null))
            {
                Metadata whitelist = null;
                using (var lbox = diffDB.Cube(Socket.Empty))
                {
                    whitelist = lbox.DumpMetadata();
                    foreach (var tb in whitelist.Values)
                    {
                        bool delTable = false;
                        // A fresh cube for each table reads the current metadata, so only tables
                        // that still exist in the live database are cleared and dropped.
                        using (var Cube = database.Cube(Socket.Empty))
                        {
                            var r = Cube.GetMetadata();
                            Table _;
                            if (r != null)
                                delTable = r.TryGetValue(tb.Name, out _);
                        }
                        if (delTable)
                        {
                            Logger.Info("Deleting Records " + database.Name + "." + tb.Name);

                            CubeEntry cu0 = null;
                            long f = 0;
                            // Before the drop, records are deleted one by one through the primary
                            // index, each read as a string-keyed dictionary.
                            foreach (var o in lbox.GetIndexTable(tb.PrimaryIndex().Name).SelectAll<Dictionary<string, object>>(true))
                            {
                                if (cu0 == null)
                                {
                                    cu0 = database.Cube(Socket.Empty);
                                }
                                cu0.Delete(tb.Name, o);
                                f++;
                                // With a batch count of 100 this test is true at counts 1, 101,
                                // 201 and so on. The first delete therefore commits alone and
                                // later ones go in groups of 100. A failed batch is logged and
                                // skipped so the rebuild keeps going.
                                if ((f % DropTableBatchCount) == 1)
                                {
                                    if (cu0.Commit(null) != EResultCode.Successful)
                                    {
                                        Logger.Info("Delete Ignore " + tb.Name);
                                    }
                                    cu0 = DisposeTool.Dispose(cu0);
                                }
                            }
                            // Commits whatever remains after the last full batch.
                            if (cu0 != null)
                            {
                                if (cu0.Commit(null) != EResultCode.Successful)
                                {
                                    Logger.Info("Delete Ignore " + tb.Name);
                                }
                                cu0 = DisposeTool.Dispose(cu0);
                            }
                            Logger.Info("Deleting Table " + database.Name + "." + tb.Name);
                            using (cu0 = database.Cube(Socket.Empty))
                            {
                                cu0.DropTable(tb.Name);
                                CommitReply.Get(cu0.Commit(null)).Assert("");
                            }
                        }
                    }
                    // Every table is recreated in one commit after all the drops, so the new
                    // definitions replace the old ones together.
                    using (var cubem = database.Cube(Socket.Empty))
                    {
                        foreach (var tb in whitelist.Values)
                        {
                            Logger.Info("Creating Table " + database.Name + "." + tb.Name);
                            cubem.CreateTable(tb.Name, tb);
                        }
                        CommitReply.Get(cubem.Commit(null)).Assert("");
                    }

                }//using

                // Records come back from the side database only after the live tables exist with
                // their new definitions.
                using (var dcr = diffDB.Cube(Socket.Empty))
                {
                    foreach (var tb in whitelist.Values)
                    {
                        CopyTable(dcr, database, tb.Name, tb.Name);
                    }
                }//using
            }
            // Emptying the side file after the copy means the next Exec does not apply it a second
            // time.
            using (var stream = diffConfig.CreateStream(pathDiff, StreamAccess.ReadWrite))
            {
                stream.SetLength(0);
            }
        }

        /// <summary>
        /// Reads every record of srcTable through its primary index on srcBox, inserts it into
        /// dstTable of the database passed as src, and returns the count. A record with raw bytes
        /// is inserted as those bytes with its length; other records are read as dictionaries and
        /// inserted from them. On failure the open batch is disposed without a commit and the
        /// exception is rethrown, so batches already committed stay in place.
        /// </summary>
        public static long CopyTable(CubeEntry srcBox, Database src, string srcTable, string dstTable)
        {
            Logger.Info("Copying " + srcBox.dbBox.Name + "." + srcTable + " To " + src.Name + "." + dstTable);


            Table tst;
            srcBox.GetMetadata().TryGetValue(srcTable, out tst);
            long count = 0;
            CubeEntry dstbox = null;
            try
            {
                foreach (var o in srcBox.GetIndexTable(tst.PrimaryIndex().Name).SelectAll<BEntity>(true))
                {
                    if (dstbox == null)
                    {
                        dstbox = src.Cube(Socket.Empty);
                    }
                    if (o.Value == null)
                    {
                        var rv = o.Select<Dictionary<string, object>>();
                        dstbox.Insert<Dictionary<string, object>>(dstTable, rv, 0);
                    }
                    else
                    {
                        dstbox.Insert(dstTable, o.Value, o.Length);

                    }
                    count++;
                    // This uses the same batching as the deletes in LoadFirst, with a commit after
                    // record 1, 101, 201 and so on. Here the reply goes through Assert instead of
                    // being logged.
                    if ((count % DropTableBatchCount) == 1)
                    {
                        CommitReply.Get(dstbox.Commit(null)).Assert("");
                        dstbox = DisposeTool.Dispose(dstbox);
                    }
                }
            }
            catch (Exception e)
            {
                if (dstbox != null)
                {
                    dstbox.Dispose();
                    dstbox = null;
                }
                throw e;
            }

            if (dstbox != null)
            {
                CommitReply.Get(dstbox.Commit(null)).Assert("");
                dstbox = DisposeTool.Dispose(dstbox);
            }

            Logger.Info("Copied " + src.Name + "." + dstTable + ", Totals " + count);
            return count;
        }

        /// <summary>
        /// Opens the side database over the same storage, with the whitelist placed on its
        /// configuration. Exec then creates its tables from that configuration, and each
        /// whitelisted table's records are copied into it from the live database.
        /// </summary>
        public static void Backup(Database src, string pathDiff, Metadata whitelist)
        {
            Logger.Info("Backup " + src.Name + " To " + pathDiff);
            var diffConfig = new DiffDatabase(src.GetConfig());

            diffConfig.PutWhitelist(whitelist);
            using (var dstDB = new Database(src.DBID, pathDiff, diffConfig, null))
            {
                // Exec on the side database reads its configuration's metadata, which has just
                // received the whitelist, and looks for a side file named after pathDiff plus
                // '.frag'.
                CheckingMetadata.Exec(dstDB);

                using (var Cube = src.Cube(Socket.Empty))
                {
                    foreach (var tb in whitelist.Values)
                    {
                        CopyTable(Cube, dstDB, tb.Name, tb.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Grows the file by the marker's 16 bytes, writes them at the old end and flushes, so the
        /// marker follows the copied data. Exec calls it only after Backup has returned.
        /// </summary>
        public static void SaveEnd(DatabaseConfig db, string path, Guid snoend)
        {
            using (var stream = db.CreateStream(path, StreamAccess.ReadWrite))
            {
                byte[] b = snoend.ToByteArray();
                long end = stream.Length;
                stream.SetLength(end + b.Length);
                stream.Write(end, b, 0, b.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Side file name for a database; for example, the name 'sales' gives 'sales.frag'.
        /// </summary>
        public static string GetCheckingPath(string path)
        {
            return (path + ".frag");
        }

        /// <summary>
        /// Configuration for the side database. It opens and checks streams through the parent, so
        /// the side file lives in the same storage; it also copies the parent's cache and growth
        /// sizes and turns swapping off.
        /// </summary>
        private sealed class DiffDatabase : DatabaseConfig
        {
            private DatabaseConfig parent;

            public DiffDatabase(DatabaseConfig parent)
            {
                this.parent = parent;
                CacheLength = parent.CacheLength;
                FileIncSize = parent.FileIncSize;
            }

            public override SwapType GetSwapType()
            {
                return SwapType.None;
            }

            public override string GetDatabaseCreater()
            {
                return parent.GetDatabaseCreater();
            }

            public override IBStream CreateStream(string path, StreamAccess access)
            {
                return parent.CreateStream(path, access);
            }

            public override bool ExistsStream(string path)
            {
                return parent.ExistsStream(path);
            }
        }
    }

}
