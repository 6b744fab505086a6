/*
 * A read and write session over one database that buffers changes in a storage session and applies
 * them in a single commit. Inserts, updates and deletes write values through the session's store
 * and keep every index of the table in step, using index tables that are created lazily and cached
 * by name. Commit runs Validate inside the storage commit: it rejects the session if the table
 * metadata was replaced after the session began, applies pending auto-increment counters and
 * checks each opened index for conflicts. A write that throws marks the session so its later
 * Commit fails, and a session closes after its first Commit.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace lanlaNix.ByteCodes
{
    internal sealed partial class CubeEntry : IDisposable
    {
        /// <summary>
        /// Set by Dispose and by Commit; calling Commit on a session already marked closed throws.
        /// </summary>
        internal volatile bool Closed;
        /// <summary>
        /// Incremented by each write, each index reset and each index prepare.
        /// </summary>
        private volatile int updateCount;
        /// <summary>
        /// Metadata captured at construction; Validate compares it by reference with the database's
        /// current metadata.
        /// </summary>
        private StorageMetadata metadata;
        /// <summary>
        /// Copied from the database; BeginWrite throws when it is false, so only a host session can
        /// write or commit.
        /// </summary>
        private readonly bool isHost;
        private CubeArea area;
        internal Database dbBox;
        internal StorageArea.Session storageArea;
        private readonly bool hasRecycler;
        /// <summary>
        /// Auto-increment records collected by writes and applied to the increment table during
        /// Validate.
        /// </summary>
        private List<IncrementInfo> increments;
        /// <summary>
        /// Index tables opened by this session, keyed by index name; Validate, ResetIndexes and
        /// PrepareIndexes act only on these.
        /// </summary>
        private Dictionary<string, IndexTable> indexTableEntries;
        /// <summary>
        /// Cleared when a write throws; Commit then disposes the session and returns Failed without
        /// reaching storage.
        /// </summary>
        private bool noConflict = true;

        public CubeEntry(Database dbBox, StorageArea.Session storageArea)
        {
            this.dbBox = dbBox;
            this.storageArea = storageArea;
            metadata = dbBox.GetTables().GetMetadata();
            isHost = dbBox.isHost;
            area = storageArea.CreateArea();
            hasRecycler = dbBox.GetRecycler() != null;
        }

        public bool HasRecycler()
        {
            return hasRecycler;
        }

        public CubeArea GetArea()
        {
            return area;
        }

        private bool MetadataChanged()
        {
            // This is a reference comparison, so the session counts as stale whenever the table
            // system returns a different metadata object, even one with equal contents.
            return !ReferenceEquals(metadata, dbBox.GetTables().GetMetadata());
        }

        /// <summary>
        /// Releases the storage session, drops the references this session holds and marks it
        /// closed, so a Commit after Dispose throws. A second Dispose finds a null session, which
        /// DisposeTool skips.
        /// </summary>
        public void Dispose()
        {
            Closed = true;
            storageArea = DisposeTool.Dispose(storageArea);
            dbBox = null;
            area.LocalCache = null;
            area.KeyCache = null;
            area.Snapshot = null;
            metadata = null;
            indexTableEntries = null;
        }

        public StorageMetadata GetMetadata()
        {
            return metadata;
        }

        public Metadata DumpMetadata()
        {
            // Reads table definitions through this session's storage, unlike GetMetadata, which
            // returns the snapshot taken at construction.
            return new Metadata((Dictionary<string, Table>)dbBox.GetTables().Dump(storageArea));
        }

        public void CreateTable(string tableName, Table table)
        {
            dbBox.GetTables().CreateTable(storageArea, tableName, table);
            area.MetadataChanged = true;
        }

        public void DropTable(string tableName)
        {
            dbBox.GetTables().DropTable(storageArea, tableName);
            area.MetadataChanged = true;
        }

        private void AddIncrement(IncrementInfo increment)
        {
            if (increments == null)
            {
                increments = new List<IncrementInfo>();
            }
            increments.Add(increment);
        }

        /// <summary>
        /// Returns the cached index table, or builds one for this session with the metadata's
        /// creator. An unknown name gives null and is not cached, so a later call asks the creator
        /// again.
        /// </summary>
        public IndexTable GetIndexTable(string indexName)
        {
            if (indexTableEntries == null)
            {
                indexTableEntries = new Dictionary<string, IndexTable>();
            }
            IndexTable cached;
            if (indexTableEntries.TryGetValue(indexName, out cached))
            {
                return cached;
            }
            IndexCreator<StorageArea.Session, IndexTable> creator = metadata.GetIndexCreator(indexName);
            if (creator == null)
            {
                return null;
            }
            IndexTable index = creator.Invoke(storageArea);
            indexTableEntries.Add(indexName, index);
            return index;
        }

        /// <summary>
        /// Runs inside storageArea.Commit as its validator, and the order of checks matters. A
        /// metadata change fails the commit before any increment is applied. The first index whose
        /// Check fails stops validation, writes its name and conflicting key into the area, and its
        /// result becomes the commit's result.
        /// </summary>
        private EResultCode Validate()
        {
            if (MetadataChanged())
            {
                return EResultCode.Failed;
            }
            if (increments != null)
            {
                foreach (IncrementInfo increment in increments)
                {
                    AutoIncrementUpdater.Apply(storageArea.IncrementTable, increment.Position, increment.Count);
                }
            }
            if (indexTableEntries != null)
            {
                foreach (IndexTable index in indexTableEntries.Values)
                {
                    EResultCode result = index.Check();
                    if (result != EResultCode.Successful)
                    {
                        area.ErrorMessage = index.GetName() + ": " + ObjectStringHelper.ToObjectString<object>(index.GetConflictKey());
                        return result;
                    }
                }
            }
            return EResultCode.Successful;
        }

        /// <summary>
        /// Called before each read, so any index table that reports it needs a reset is reset
        /// before a lookup or query runs.
        /// </summary>
        private void ResetIndexes()
        {
            if (indexTableEntries != null)
            {
                foreach (IndexTable index in indexTableEntries.Values)
                {
                    if (index.NeedsReset())
                    {
                        updateCount++;
                        index.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Called only when Commit receives a callback; it prepares every opened index before the
        /// storage commit.
        /// </summary>
        private void PrepareIndexes()
        {
            if (indexTableEntries != null)
            {
                foreach (IndexTable index in indexTableEntries.Values)
                {
                    updateCount++;
                    index.Prepare();
                }
            }
        }

        /// <summary>
        /// Ends the session. BeginWrite runs first, so a non-host session throws before the closed
        /// check. A session whose earlier write threw is disposed and returns Failed. Otherwise the
        /// session is marked closed, the storage commit runs with Validate, and the session is
        /// disposed whatever the outcome, so each session commits at most once.
        /// </summary>
        public EResultCode Commit(Callback callback)
        {
            BeginWrite();
            if (Closed)
            {
                Logger.CommitTwice.Throw();
            }
            if (!noConflict)
            {
                Dispose();
                return EResultCode.Failed;
            }
            Closed = true;
            try
            {
                if (callback != null)
                {
                    PrepareIndexes();
                }
                return storageArea.Commit(area, new StorageArea.Validator(Validate), callback);
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// Resets any stale indexes, runs the plan through QueryRunner, and wraps the resulting
        /// items together with this session and the plan.
        /// </summary>
        public IBEnumerable<V> Select<V>(QueryPlan<V> plan, bool useIndex, bool reverse) where V : class, new()
        {
            ResetIndexes();
            IEnumerable<V> items = QueryRunner.Execute<V>(this, plan, useIndex, reverse);
            return new CubeEnumerable<V>(this, items, plan);
        }

        /// <summary>
        /// Looks the key up in the table's primary index; on a hit the value is read from the
        /// record, as a copy when copy is set. A missing key sets value to default and returns
        /// false, and an unknown table throws TableNotFound.
        /// </summary>
        public bool TryGet<K, V>(string tableName, bool copy, K key, ref V value) where K : class where V : class, new()
        {
            Table table;
            if (metadata.TryGetValue(tableName, out table))
            {
                ResetIndexes();
                string indexName = table.PrimaryIndex().Name;
                IndexTable index = GetIndexTable(indexName);
                Record record = index.Find<K>(key);
                if (record != null)
                {
                    value = record.GetValue<V>(index, copy);
                    return true;
                }
                value = default(V);
                return false;
            }
            return Logger.TableNotFound.Throw<bool>(new object[] { tableName.ToString() });
        }

        private void BeginWrite()
        {
            updateCount++;
            if (!isHost)
            {
                Logger.NotHost.Throw();
            }
        }

        /// <summary>
        /// Stores a value and returns its locator: a new record when existing is null, otherwise an
        /// update at the existing locator, which may come back as a different locator. A table with
        /// an auto-increment column gets an IncrementInfo. If its Count is above zero after the
        /// write, the stored position is recorded so Validate can apply the counter at commit.
        /// </summary>
        private Locator WriteValue<VN>(Table table, VN value, Record existing, int length) where VN : class
        {
            IncrementInfo increment = null;
            if (table.AutoIncrement != null)
            {
                increment = new IncrementInfo(table.AutoIncrement);
            }
            Serializer<VN> serializer = SerializerFactory.Get<VN>();
            Locator locator = existing == null
                ? storageArea.Store.Insert<VN>(value, serializer, increment, length)
                : storageArea.Store.Update<VN>(existing.GetLocator(), value, serializer, increment);
            if (increment != null && increment.Count > 0)
            {
                storageArea.IncrementChanged = true;
                increment.Position = storageArea.Store.GetPosition(locator);
                AddIncrement(increment);
            }
            return locator;
        }

        /// <summary>
        /// Replaces the value stored under key and returns a record with the new locator and the
        /// old key, or null when the key is absent. Writes to virtual tables are ignored and return
        /// null. The old bytes are read before the write so that old index keys can be taken from
        /// the previous value.
        /// </summary>
        public Record Update<K, VN>(string tableName, K key, VN value) where K : class where VN : class
        {
            BeginWrite();
            if (Metadata.IsVirtual(tableName))
            {
                return null;
            }
            Table table;
            if (metadata.TryGetValue(tableName, out table))
            {
                try
                {
                    TableIndex primary = table.PrimaryIndex();
                    IndexTable index = GetIndexTable(primary.Name);
                    Record record = index.Find<K>(key);
                    if (record != null)
                    {
                        byte[] oldBytes = record.GetBytes(index);
                        Locator locator = WriteValue<VN>(table, value, record, 0);
                        UpdateIndexes<VN>(table, record, oldBytes, value, locator);
                        return Record.Create(locator, record.GetKey());
                    }
                    return null;
                }
                catch (Exception e)
                {
                    // Marks the session so that its Commit returns Failed, then rethrows.
                    noConflict = false;
                    throw e;
                }
            }
            return Logger.TableNotFound.Throw<Record>(new object[] { tableName.ToString() });
        }

        public Record Insert<V>(string tableName, V value, int length) where V : class
        {
            BeginWrite();
            Table table;
            if (metadata.TryGetValue(tableName, out table))
            {
                try
                {
                    // A virtual table stores nothing and gets Locator.Skip, but its indexes are
                    // still filled.
                    Locator locator = Metadata.IsVirtual(tableName) ? Locator.Skip : WriteValue<V>(table, value, null, length);
                    object key = InsertIndexes<V>(table, locator, value);
                    return Record.Create(locator, key);
                }
                catch (Exception e)
                {
                    noConflict = false;
                    throw e;
                }
            }
            return Logger.TableNotFound.Throw<Record>(new object[] { tableName.ToString() });
        }

        /// <summary>
        /// Removes the record with the given key and returns a record whose locator carries the
        /// negated length; for example, position 40 with length 12 comes back with length -12.
        /// Returns null when the key is absent.
        /// </summary>
        public Record Delete<K>(string tableName, K key) where K : class
        {
            BeginWrite();
            Table table;
            if (metadata.TryGetValue(tableName, out table))
            {
                try
                {
                    TableIndex primary = table.PrimaryIndex();
                    IndexTable index = GetIndexTable(primary.Name);
                    Record record = index.Find<K>(key);
                    if (record != null)
                    {
                        Locator locator = record.GetLocator();
                        // A key-only primary index has no stored value, so only index entries are
                        // removed and nothing is deleted from the store.
                        if (index.KeyOnly)
                        {
                            RemoveIndexes(table, record, null);
                        }
                        else
                        {
                            RemoveIndexes(table, record, record.GetBytes(index));
                            storageArea.Store.Delete(locator);
                        }
                        return Record.Create(Locator.Create(locator.Position, -locator.Length), record.GetKey());
                    }
                    return null;
                }
                catch (Exception e)
                {
                    noConflict = false;
                    throw e;
                }
            }
            return Logger.TableNotFound.Throw<Record>(new object[] { tableName.ToString() });
        }

        /// <summary>
        /// Adds the value to every index of the table and returns the primary index's key, or
        /// FNone.Value if no index is primary. A byte[] value is decoded once into a dictionary,
        /// and every index reads its key from that dictionary.
        /// </summary>
        private object InsertIndexes<V>(Table table, Locator locator, V value) where V : class
        {
            object key = FNone.Value;
            bool isBytes = typeof(V) == typeof(byte[]);
            Dictionary<string, object> dict = isBytes ? ByteTool.Convert<Dictionary<string, object>>(value as byte[], 0) : null;
            foreach (TableIndex tableIndex in table.Indexes())
            {
                IndexTable index = GetIndexTable(tableIndex.Name);
                object indexKey;
                if (isBytes)
                {
                    indexKey = index.Insert<Dictionary<string, object>>(dict, locator);
                }
                else
                {
                    indexKey = index.Insert<V>(value, locator);
                }
                if (tableIndex.IsPrimary())
                {
                    key = indexKey;
                }
            }
            return key;
        }

        private void RemoveIndexes(Table table, Record record, byte[] bytes)
        {
            Locator locator = record.GetLocator();
            TableIndex[] indexes = table.Indexes();
            // With a single index the record's own key is enough, so the bytes are not decoded and
            // may be null here. With more indexes the bytes are decoded and each index finds its
            // key in the dictionary.
            if (indexes.Length == 1)
            {
                GetIndexTable(indexes[0].Name).Delete<object>(record.GetKey(), locator);
                return;
            }
            Dictionary<string, object> dict = ByteTool.Convert<Dictionary<string, object>>(bytes, 0);
            for (int i = 0; i < indexes.Length; i++)
            {
                GetIndexTable(indexes[i].Name).Delete<Dictionary<string, object>>(dict, locator);
            }
        }

        /// <summary>
        /// If the value moved to a new locator, every index entry is removed and added again.
        /// Otherwise each index compares its old key, taken from the record or from the decoded old
        /// bytes, with the new key, and updates only when they differ or the index asks to be
        /// updated always. For example, changing a column that no index uses leaves all keys equal,
        /// so no index is touched.
        /// </summary>
        private void UpdateIndexes<VN>(Table table, Record record, byte[] oldBytes, VN value, Locator locator) where VN : class
        {
            if (!locator.Equals(record.GetLocator()))
            {
                RemoveIndexes(table, record, oldBytes);
                InsertIndexes<VN>(table, locator, value);
                return;
            }
            Dictionary<string, object> oldDict = null;
            Dictionary<string, object> newDict = null;
            // Only byte[] values are decoded; values of other types give their keys to GetKey
            // directly.
            if (typeof(VN) == typeof(byte[]))
            {
                newDict = ByteTool.Convert<Dictionary<string, object>>(value as byte[], 0);
            }
            TableIndex[] indexes = table.Indexes();
            foreach (TableIndex tableIndex in indexes)
            {
                IndexTable index = GetIndexTable(tableIndex.Name);
                object oldKey;
                if (indexes.Length == 1)
                {
                    oldKey = record.GetKey();
                }
                else
                {
                    if (oldDict == null)
                    {
                        oldDict = ByteTool.Convert<Dictionary<string, object>>(oldBytes, 0);
                    }
                    oldKey = index.GetKey<Dictionary<string, object>>(oldDict);
                }
                object newKey;
                if (newDict == null)
                {
                    newKey = index.GetKey<VN>(value);
                }
                else
                {
                    newKey = index.GetKey<Dictionary<string, object>>(newDict);
                }
                if (tableIndex.AlwaysUpdate() || !ObjectComparer.AreEqual(oldKey, newKey))
                {
                    index.Update(oldKey, newKey, locator);
                }
            }
        }

        private sealed partial class CubeEnumerable<V> : IEnumerable<V>, IBEnumerable<V>, IEnumerable where V : class
        {
            private readonly CubeEntry owner;
            private readonly IEnumerable<V> items;
            private readonly QueryPlan<V> plan;

            public CubeEnumerable(CubeEntry owner, IEnumerable<V> items, QueryPlan<V> plan)
            {
                this.owner = owner;
                this.items = items;
                this.plan = plan;
            }

            /// <summary>
            /// Each enumeration creates a new Enumerator over the same items, session and plan.
            /// </summary>
            public IEnumerator<V> GetEnumerator()
            {
                return new Enumerator(owner, items, plan);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
