/*
 * Keeps a multi-version record store. Transactions collect inserts, updates and deletes per
 * Locator in a pending map. At commit they check read and changed keys against their snapshot for
 * newer values, then build a CubeArea batch under commitLock. Publishing a batch puts its records
 * into FileCache and preserves the values they replace into the current Snapshot and older ones,
 * so earlier readers keep seeing them. The returned flush delegate writes all queued batches to
 * the StoreFile under flushLock, removes them from the queue and moves to a new Snapshot. Any
 * exception during commit or flush is stored in failure, and later commits and flushes throw it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace lanlaNix.ByteCodes
{



/// <summary>
/// Shares one record cache over a StoreFile among all transactions of an engine. It also keeps the
/// readers used on cache misses and the queue of published batches that are not yet flushed.
/// </summary>
internal sealed class FileCache : IDisposable
{
    internal StoreFile file;
    /// <summary>
    /// Read sources from the store, chosen round-robin by NextReader; each one is locked for the
    /// length of a single read.
    /// </summary>
    internal IReadSource[] readers;
    internal RecordCache cache;
    internal readonly bool isHost;
    internal readonly CacheWatch watch;
    /// <summary>
    /// Batches in publish order: Publish appends one under the cache lock, and Release removes the
    /// same number from the front.
    /// </summary>
    internal volatile CubeArea[] queue = new CubeArea[0];
    internal volatile byte readCount = 0;
    /// <summary>
    /// The watch gets the same cacheLength as the cache and is attached to it, so the cache reports
    /// under the given label.
    /// </summary>
    internal FileCache(StoreFile store, Int64 cacheLength, bool host)
    {
        isHost = host;
        file = store;
        readers = store.GetReaders();
        watch = new CacheWatch(cacheLength, "DatabaseConfig.CacheLength");
        cache = new RecordCache(cacheLength);
        watch.Attach(cache);
    }

    /// <summary>
    /// Only the StoreFile is disposed here; the readers, cache and queue references are just
    /// cleared.
    /// </summary>
    public void Dispose()
    {
        file = DisposeTool.Dispose<StoreFile>(file);
        readers = null;
        cache = null;
        queue = null;
    }

    /// <summary>
    /// The flush delegate passes this same array back to Release, which checks that it is still the
    /// front of the queue.
    /// </summary>
    internal CubeArea[] GetQueue()
    {
        return queue;
    }

    internal StoreFile GetFile()
    {
        return file;
    }

    /// <summary>
    /// A negative length throws UnexpectedException through ExceptionHelper. Otherwise an empty
    /// record with no writer is made and filled by the overload below.
    /// </summary>
    private RecordEntry Read(Locator locator)
    {
        if (locator.Length < 0)
        {
            return ExceptionHelper.Throw<RecordEntry>();
        }
        var record = new RecordEntry(locator, (IRecordWriter)null);
        return Read(record);
    }
    /// <summary>
    /// Fills the record's byte array with locator.Length bytes from locator.Position. The reader is
    /// locked so two threads that get the same slot do not read through it at once.
    /// </summary>
    private RecordEntry Read(RecordEntry record)
    {
        var locator = record.GetLocator();
        var reader = readers[NextReader()];
        lock (reader)
        {
            reader.Read(locator.Position, record.GetBytes(), 0, locator.Length);
        }
        record.loadedByHost = isHost;
        return record;
    }

    private int NextReader()
    {
        // Incrementing a byte wraps from 255 to 0, so the reader index cycles through readers. For
        // example, with 3 readers the values 1, 2, 3, 4 map to slots 1, 2, 0, 1.
        var a = (byte)(++readCount);
        return a % readers.Length;
    }

    /// <summary>
    /// Called from PublishBatch under snapshotLock, with records sorted by Locator. The old value
    /// of each key is fetched before Put overwrites it, and that order is what lets older snapshots
    /// keep the previous version. The cache lock is reentrant, so the nested lock in Get does not
    /// block here, but a miss in Get reads storage while this lock is still held.
    /// </summary>
    internal void Publish(CubeArea batch, List<Pair<Locator, RecordEntry>> records, StorageEngine.Snapshot snapshot)
    {
        var s = new Dictionary<Locator, RecordEntry>(records.Count + 1);
        lock (cache)
        {
            foreach (var x in records)
            {
                RecordEntry a;
                // For an AllocatedState record a fresh AbsentRecord is placed in the snapshot.
                // Every other record keeps the value cached before this commit, so that older
                // snapshots can still read the previous version.
                if (x.Value.state is AllocatedState)
                {
                    a = new AbsentRecord(x.Key);
                }
                else
                {
                    a = Get(x.Key);
                }
                // Marks the preserved copy as an old version, not the live one.
                a.state = RecordState.Superseded;
                s.Add(x.Key, a);
            }
            snapshot.Preserve(s);
            // The Pin here and the Unpin(batches.Length) in Release form a pair: each commit adds
            // one Pin, and each flushed batch releases one through Unpin.
            cache.Pin();
            queue = ArrayTool.Append<CubeArea>(queue, new CubeArea[] { batch });
            foreach (var x in records)
            {
                cache.Put(x.Key, x.Value);
            }
        }
    }

    /// <summary>
    /// The given batches must match the front of the queue one for one, in order. On a mismatch it
    /// throws before the queue or the pins change. Example: queue [A,B,C] and batches [A,B] leaves
    /// [C] and unpins 2.
    /// </summary>
    internal void Release(CubeArea[] batches)
    {
        for (int i = 0; i < batches.Length; i++)    //check first
        {
            if (batches[i] != queue[i])
            {
                ExceptionHelper.Throw();
            }
        }
        lock (cache)
        {
            queue = ArrayTool.RemoveFirst<CubeArea>(queue, batches.Length);
            cache.Unpin(batches.Length);
        }
    }
    /// <summary>
    /// Returns the cached entry for the locator. On a miss it reads the entry from storage and
    /// caches it with state Loaded.
    /// </summary>
    internal RecordEntry Get(Locator locator)
    {

        RecordEntry c;
        lock (cache)
        {
            // On a cache miss the lock is dropped while storage is read, so other keys are not held
            // up. GetOrAdd then sees any entry that another thread inserted in the meantime and
            // keeps whichever one was stored first.
            c = cache.Get(locator);
            if (c != null) { return c; }
            // Pin and the Unpin(1) below form a pair that holds the cache entry from being evicted
            // during the unlocked read.
            cache.Pin();
        }
        c = Read(locator);
        lock (cache)
        {
            // If another thread cached the key first, GetOrAdd returns that thread's entry and
            // this freshly read one is dropped.
            c.state = RecordState.Loaded;
            c = cache.GetOrAdd(locator, c);
            cache.Unpin(1);
            return c;
        }
    }

    /// <summary>
    /// Stores the length and label that are passed to PerformanceWatch.Watch when a source is
    /// attached.
    /// </summary>
    internal sealed class CacheWatch
    {
        private Int64 cacheLength;//CacheLength
        private String name;//DatabaseConfig.CacheLength
        public CacheWatch(Int64 length, String label)
        {
            cacheLength = length;
            name = label;
        }

        public void Attach(IPerformanceSource source)
        {
            PerformanceWatch.Watch(source, name, cacheLength, null);
        }
    }

}
/// <summary>
/// Owns the FileCache, the current Snapshot and three locks. PublishBatch takes snapshotLock and
/// then the cache lock while commitLock is held. The flush delegate holds flushLock while it takes
/// the cache lock (in Release) and then snapshotLock (in NextSnapshot).
/// </summary>
internal sealed class StorageEngine : IDisposable
{

    /// <summary>
    /// The newest snapshot. The engine holds one pin on it, and it is replaced only under
    /// snapshotLock.
    /// </summary>
    internal volatile Snapshot current;
    private Database database;
    /// <summary>
    /// Set to the transaction whose callback or batch is running under commitLock. While set, that
    /// transaction's Get reads the file cache instead of its snapshot.
    /// </summary>
    private Transaction committing;

    internal FileCache fileCache;
    private FlushGate flushGate = new FlushGate();

    /// <summary>
    /// Count of live transactions, changed with Interlocked by the Transaction constructor and
    /// Dispose.
    /// </summary>
    internal int transactionCount = 0;
    /// <summary>
    /// First error from a commit, rollback or flush, or the shutdown exception set by Dispose. Once
    /// set, Commit, Rollback with pending changes and the flush delegate throw it.
    /// </summary>
    internal volatile Exception failure = null;
    private object flushLock = new object();
    internal object commitLock = new object();
    private object snapshotLock = new object();

    /// <summary>
    /// The first snapshot has no older one. Its single pin belongs to the engine and is dropped by
    /// NextSnapshot or Dispose.
    /// </summary>
    public StorageEngine(StoreFile store, Database db)
    {
        database = db;
        fileCache = new FileCache(store, db.GetConfig().CacheLength, db.isHost);
        lock (snapshotLock)
        {
            current = new Snapshot(null, this);
            current.Pin();
        }
    }

    /// <summary>
    /// Holding flushLock means no flush delegate is writing while the file cache is disposed.
    /// Setting failure first makes later commits and flushes throw instead of going on.
    /// </summary>
    public void Dispose()
    {
        lock (flushLock)
        {
            if (failure == null)
            {
                failure = new lanlaNix.E.DatabaseShutdownException("CD");
            }
            fileCache = DisposeTool.Dispose<FileCache>(fileCache);
            lock (snapshotLock)
            {
                current.Release();
            }
            flushGate = DisposeTool.Dispose<FlushGate>(flushGate);
            current = null;
            database = null;
            commitLock = null;
            flushLock = null;
            snapshotLock = null;
        }
    }


    /// <summary>
    /// The new snapshot links to the old one and takes over the engine's pin. If no transaction
    /// still pins the old one, its release runs the new snapshot's SkipOlder at once. Example: the
    /// engine and one transaction pin S1; NextSnapshot drops S1 to 1 pin, and the transaction's
    /// Dispose later drops it to 0.
    /// </summary>
    private void NextSnapshot()
    {
        lock (snapshotLock)
        {
            var a = current;
            current = new Snapshot(current, this);
            current.Pin();
            a.Release();
        }
    }

    public Transaction Begin(lanlaNix.LocalServer.Replication.Socket socket)
    {
        return new Transaction(this, socket);
    }

    /// <summary>
    /// Runs a flush delegate if one was built; the batch it returns is not used.
    /// </summary>
    private static void Invoke(Func<CubeArea> act)
    {
        if (act != null)
        {
            act.Invoke();
        }
    }

    /// <summary>
    /// A unit of work: changes stay in pending until Commit or Rollback. Reads check pending first
    /// and then the snapshot pinned when the transaction began. Commit and Rollback set pending to
    /// null, so a transaction cannot be committed twice.
    /// </summary>
    internal sealed class Transaction : IDisposable
    {
        /// <summary>
        /// Created on first use with the size from the config's SwapMemoryBuffer. Serialization in
        /// RawStore and the record writers reuse it.
        /// </summary>
        private ByteBuffer buffer = null;
        internal Int64 revision = 0;
        internal bool incrementChanged = false;
        internal RawStore store;
        /// <summary>
        /// Keys registered through TrackRead; each is checked with HasNewer at commit. Duplicates
        /// are kept.
        /// </summary>
        private List<Locator> readKeys = null;
        private Dictionary<Locator, RecordEntry> pending = new Dictionary<Locator, RecordEntry>();
        private Snapshot snapshot;
        private StorageEngine engine;

        internal readonly lanlaNix.LocalServer.Replication.Socket socket;
        private bool finished = false;

        /// <summary>
        /// The snapshot is read and pinned under snapshotLock. NextSnapshot releases under the same
        /// lock, so the snapshot cannot drop to zero pins between the read and the Pin.
        /// </summary>
        internal Transaction(StorageEngine owner, lanlaNix.LocalServer.Replication.Socket clientSocket)
        {
            engine = owner;
            socket = clientSocket;
            lock (owner.snapshotLock)
            {
                snapshot = owner.current;
                snapshot.Pin();
            }
            Interlocked.Add(ref owner.transactionCount, 1);
            store = new RawStore(this);
        }

        internal void TrackRead(Locator locator)
        {
            if (readKeys == null)
            {
                readKeys = new List<Locator>();
            }
            readKeys.Add(locator);
        }

        /// <summary>
        /// Every caller shares the same buffer, so a value serialized into it must be copied out
        /// before the next use.
        /// </summary>
        internal ByteBuffer GetBuffer()
        {
            if (buffer == null)
            {
                buffer = SwapMemoryBuffer.Create(engine.database.GetConfig().SwapMemoryBuffer);
            }
            return buffer;
        }

        /// <summary>
        /// shutDown is computed before Dispose(false) because Dispose clears engine. The warning
        /// names the transaction's socket ID and adds CD when the engine has failed or shut down.
        /// </summary>
        ~Transaction()
        {
            var shutDown = engine != null && engine.failure != null;
            Dispose(false);
            LogMessage.WarningCallDispose.Log(socket.ID + " " + (shutDown ? " CD " : ""));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// With a healthy engine and a held snapshot, this rolls back an unfinished transaction,
        /// drops the snapshot pin and suppresses finalization. After a failure only the count is
        /// lowered and the fields are cleared. A second call finds snapshot and engine null and
        /// changes nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (snapshot != null && engine.failure == null)
            {
                if (!finished) { Rollback(); }
                if (snapshot != null)
                {
                    lock (engine.snapshotLock)
                    {
                        snapshot.Release();
                        snapshot = null;
                    }
                }
                if (disposing) { System.GC.SuppressFinalize(this); }
            }
            if (engine != null) { Interlocked.Add(ref engine.transactionCount, -1); }
            engine = null;
            snapshot = null;
            pending = null;
            buffer = null;
            store = null;
        }

        internal StorageEngine GetEngine()
        {
            return engine;
        }

        internal CubeArea CreateArea()
        {
            return new CubeArea(socket);
        }

        /// <summary>
        /// On a host with pending changes this builds a non-commit batch under commitLock and then
        /// flushes it. flush stays null when nothing is pending or the batch is empty, so Invoke
        /// does nothing.
        /// </summary>
        internal void Rollback()
        {
            finished = true;
            // Rollback does nothing when isHost is off.
            if (!engine.database.isHost)
            {
                return;
            }
            Func<CubeArea> flush = null;
            if (pending.Count() > 0)
            {
                lock (engine.commitLock)
                {
                    if (engine.failure != null) { throw engine.failure; }
                    engine.committing = this;
                    try
                    {
                        // A rollback writes only the coordinator records (AllocatedState) as freed.
                        var s = CreateArea(); flush = BuildBatch(false, s);
                    }
                    catch (Exception e)
                    {
                        // A failure while building the rollback batch poisons the engine the same
                        // way a failed commit does.
                        engine.failure = e; throw;
                    }
                    finally
                    {
                        engine.committing = null;
                    }
                }
            }
            Invoke(flush);
            pending = null;// to throw exception
        }
        //the caller can't catch Exception
        public EResultCode Commit(CubeArea area, StorageArea.Validator validator, Callback callback)
        {
            // When isHost is off, commit is rejected with Rejected and nothing is written.
            if (!engine.database.isHost)
            {
                return EResultCode.Rejected;
            }
            finished = true;
            Func<CubeArea> flush = null;
            lock (engine.commitLock)
            {
                if (engine.failure != null) { throw engine.failure; }
                try
                {

                    if (readKeys != null)
                    {
                        foreach (var x in readKeys)
                        {
                            // Conflict check: a key this transaction read or touched counts as a
                            // conflict if the snapshot chain from its start already holds a newer
                            // committed record for it; on a conflict the transaction is rolled
                            // back and Failed is returned.
                            if (snapshot.HasNewer(x))
                            {
                                Rollback();
                                return EResultCode.Failed;
                            }
                        }
                    }
                    if (pending.Count() > 0)
                    {
                        foreach (var x in pending)
                        {
                            // Records of kind AllocatedState are left out of the conflict check;
                            // only the other changed records are compared against the snapshot.
                            if (!(x.Value.state is AllocatedState))
                            {
                                if (snapshot.HasNewer(x.Key))
                                {
                                    Rollback();
                                    return EResultCode.Failed;
                                }
                            }
                        }
                    }
                    if (incrementChanged)
                    {
                        // The id is taken only when incrementChanged is set and all conflict checks
                        // have passed.
                        revision = GetEngine().database.GetIncrements().Add(255, 1);
                    }
                    engine.committing = this;
                    // The callback runs with committing set, so Get inside it sees the latest
                    // published values, not the snapshot.
                    if (callback != null)
                    {
                        try
                        {
                            callback.Invoke();
                            callback = null;
                        }
                        catch (Exception e)
                        {
                            // The callback's exception is not rethrown: its message is stored on
                            // the batch, the transaction is rolled back and Rejected is returned.
                            area.ErrorMessage = e.Message;//for unity
                            Rollback();
                            return EResultCode.Rejected;
                        }
                    }
                    // After a Successful result each pending record gets its writer from the
                    // shared buffer before the batch is built.
                    if (validator != null)
                    {
                        try
                        {
                            var result = validator.Invoke();
                            validator = null;
                            // Any result other than Successful from the callback aborts the commit;
                            // the transaction is rolled back and that result is passed back to the
                            // caller.
                            if (result != EResultCode.Successful)
                            {
                                Rollback();
                                return result;
                            }
                            foreach (var v in pending)
                            {
                                v.Value.GetWriter(GetBuffer());
                            }
                        }
                        catch (lanlaNix.E.OverLimitedException e) //continue,Coordinator
                        {
                            area.ErrorMessage = e.Message;
                            Rollback();
                            return EResultCode.OverLimited;
                        }
                    }
                    flush = BuildBatch(true, area);
                }
                catch (Exception e)
                {
                    // Any exception escaping the commit is stored in failure before it is rethrown,
                    // which blocks all further commits and flushes.
                    engine.failure = e; throw;
                }
                finally
                {
                    engine.committing = null;
                }
            }
            Invoke(flush);
            pending = null;// to throw exception
            return EResultCode.Successful;
        }
        /// <summary>
        /// For a commit every pending record goes into the batch. A rollback adds none at first;
        /// only records that Headers.Save adds while writing end up in it. Example: pending {A};
        /// the first pass writes A and Save adds B; the second pass writes B and adds nothing; the
        /// loop ends and B is added to the batch.
        /// </summary>
        private Func<CubeArea> BuildBatch(bool commit, CubeArea batch)
        {
            if (commit && pending.Count() > 0)
            {
                foreach (var x in pending)
                {
                    batch.Records.Add(x.Key, x.Value);
                }
            }

            // Keys whose space is given back: deleted records on commit, AllocatedState records on
            // rollback.
            var freed = new List<Locator>();
            // The pending set is copied and then cleared, so the writer called below can add fresh
            // entries to pending without changing the collection being enumerated.
            var toWrite = new Dictionary<Locator, RecordEntry>(pending);
            pending.Clear();

            // Writing a batch can add more records to pending while it runs, so the loop repeats
            // until a pass leaves no unwritten entry (written still false); a pass that adds
            // nothing ends the loop.
            while (toWrite.Count() > 0)
            {
                foreach (var x in toWrite)
                {
                    x.Value.written = true;
                    if (commit)
                    {
                        if (x.Value is DeletedRecord)
                        {
                            //auto load by database config
                            freed.Add(x.Key);
                        }
                    }
                    else
                    {
                        if (x.Value.state is AllocatedState)
                        {
                            //coordinator
                            freed.Add(x.Key);
                        }
                    }
                }
                engine.database.GetHeaders().Save(this, commit, toWrite);
                // From the second pass on, records are always written as a full commit, whatever
                // commit was on entry.
                commit = true;//call write again
                if (pending.Count() > 0)
                {
                    foreach (var x in toWrite)
                    {
                        RecordEntry later;
                        // A record marked Allocated in this pass passes that mark on to a record of
                        // the same key that was added later with state Reused, so the later one is
                        // handled like the earlier one.
                        if (x.Value.state == RecordState.Allocated
                            && pending.TryGetValue(x.Key, out later)
                            && RecordState.Reused == later.state
                            )
                        {
                            later.state = RecordState.Allocated;
                        }
                    }
                }
                toWrite.Clear();
                if (pending.Count() > 0)
                {
                    foreach (var v in pending)
                    {
                        if (!v.Value.written)
                        {
                            toWrite.Add(v.Key, v.Value);
                        }
                    }
                }
            }

            // Freed keys go to this transaction's own snapshot, not the current one. SkipOlder
            // passes them on to older snapshots, and they reach the header free list only when the
            // oldest snapshot holding them is released.
            snapshot.AddFreed(freed);
            freed = null;
            // Increment counters are saved after all record passes, so this transaction's revision
            // reaches storage with it.
            engine.database.GetIncrements().Save(this);
            if (pending.Count() > 0)
            {
                foreach (var v in pending)
                {
                    batch.Records.Add(v.Key, v.Value);
                }
            }
            // When isHost is off, any pending records at this point mean the internal state is
            // inconsistent.
            if (!engine.database.isHost && batch.Records.Count() > 0)
            {
                ExceptionHelper.Throw("!EMST");
            }
            return PublishBatch(batch);
        }
        /// <summary>
        /// On a host each record gets its writer from the shared buffer. Otherwise each record
        /// copies the overlapping bytes of its cached version and writes itself. Records are sorted
        /// by Locator before they are published. An empty batch yields no flush delegate.
        /// </summary>
        private Func<CubeArea> PublishBatch(CubeArea batch)
        {
            bool loadBuffer = engine.database.isHost;
            bool copyFromCache = !loadBuffer;
            pending.Clear();
            var sorted = new List<Pair<Locator, RecordEntry>>(64);
            if (batch.Records.Count() > 0)
            {
                foreach (var x in batch.Records)
                {
                    if (loadBuffer)
                    {
                        x.Value.GetWriter(GetBuffer());
                    }
                    sorted.Add(Pair.Of<Locator, RecordEntry>(x));
                }
            }
            sorted.Sort((a, b) => Locator.Compare(a.Key, b.Key));
            if (copyFromCache)
            {
                foreach (var x in sorted)
                {
                    RecordEntry cached = engine.fileCache.Get(x.Key);
                    // Copies only the overlap: a cached 48-byte record and a new 32-byte one share
                    // 32 bytes.
                    int min = Math.Min(cached.GetBytes().Length, x.Value.GetBytes().Length);
                    Buffer.BlockCopy(cached.GetBytes(), 0, x.Value.GetBytes(), 0, min);
                    x.Value.GetWriter(null).WriteTo(x.Value);
                }
            }
            if (batch.Records.Count() > 0)
            {
                // snapshotLock keeps NextSnapshot from swapping current while the old values are
                // preserved into it.
                lock (engine.snapshotLock)
                {
                    var current = engine.current;
                    engine.fileCache.Publish(batch, sorted, current);
                }
                if (batch.MetadataChanged)
                {
                    engine.database.GetTables().Publish(this);
                }
            }
            if (batch.Records.Count() == 0)
            {
                return null;
            }
            // The flush delegate writes every queued batch under flushLock. A batch already flushed
            // by an earlier call (Flushed true) returns right away, so running the delegate twice
            // is harmless.
            Func<CubeArea> flush = delegate()
            {
                lock (engine.flushLock)
                {
                    if (batch.Flushed)
                    {
                        return batch;
                    }
                    if (engine.failure != null)
                    {
                        throw engine.failure;
                    }
                    try
                    {
                        // The delegate writes every queued batch, not just its own. If another
                        // commit's delegate takes flushLock first, it flushes this batch too, and
                        // this delegate then returns at the Flushed check.
                        var queued = engine.fileCache.GetQueue();
                        var run = new List<CubeArea>();
                        // Consecutive ordinary batches with the same DestAddress are merged into
                        // one write. Example: queue [A(d1), B(d1), C(tagged), D(d2)] writes
                        // Merge(A,B), then C, then Merge(D) after the loop.
                        foreach (var v in queued)
                        {
                            // A batch that is flagged MetadataChanged, has DestAddress equal to
                            // Int64.MaxValue, or carries a Tag is written on its own. Any run of
                            // batches collected before it is written first, so the original order
                            // is kept.
                            if (v.MetadataChanged || v.Socket.DestAddress.Equals(Int64.MaxValue) || v.Socket.Tag != null)
                            {
                                if (run.Count() > 0)
                                {
                                    var merged = CubeAreas.Merge(run.ToArray());
                                    engine.fileCache.GetFile().WriteBatch(merged);
                                }
                                run.Clear();
                                engine.fileCache.GetFile().WriteBatch(v);
                            }
                            else
                            {
                                //-- invoke for database
                                if (run.Count() > 0 && !v.Socket.DestAddress.Equals(run[run.Count() - 1].Socket.DestAddress))
                                {
                                    var merged = CubeAreas.Merge(run.ToArray());
                                    engine.fileCache.GetFile().WriteBatch(merged);
                                    run.Clear();
                                    run.Add(v);
                                }
                                else
                                {
                                    run.Add(v);
                                }
                            }
                        }
                        if (run.Count() > 0)
                        {
                            var merged = CubeAreas.Merge(run.ToArray());
                            engine.fileCache.GetFile().WriteBatch(merged);
                        }
                        // Release checks that queued is still the front of the queue, since
                        // Publish may have appended newer batches after GetQueue.
                        engine.fileCache.Release(queued);
                        // Transactions begun after this point pin a fresh snapshot with no
                        // preserved values, so they read the flushed records from the cache.
                        engine.NextSnapshot();
                        foreach (var f in queued)
                        {
                            f.Flushed = true;
                        }
                        return batch;
                    }
                    catch (Exception e)
                    {
                        engine.failure = e; throw;
                    }
                }
            };
            // The delegate is wrapped by flushGate before it goes back to Commit or Rollback.
            return engine.flushGate.Guard(flush);
        }
        /// <summary>
        /// The length is aligned first, and reused space from the header free list is tried before
        /// new space. The new record goes into pending under its locator; Dictionary.Add throws if
        /// that locator is already pending.
        /// </summary>
        internal RecordEntry Allocate(int length, IPayload payload)
        {
            length = RecordSize.Align(length);
            RecordState state = RecordState.Reused;
            Locator locator = engine.database.GetHeaders().TakeFree(length);
            // For this kind of id a fresh one is drawn repeatedly until the storage layer accepts
            // it, and the record is marked Appended rather than Reused.
            if (locator.IsEmpty())
            {
                state = RecordState.Appended;
                do
                {
                    locator = engine.database.GetIncrements().Allocate(length);
                }
                while (!engine.fileCache.GetFile().Reserve(locator));
            }
            var a = new RecordEntry(locator, payload);
            a.state = state;
            pending.Add(locator, a);
            return a;
        }

        /// <summary>
        /// Deleting a key twice in one transaction throws. A key already pending passes its state
        /// on to the DeletedRecord, for example Appended for space allocated in this transaction;
        /// other keys get Deleted.
        /// </summary>
        internal void Delete(Locator locator)
        {
            var s = RecordState.Deleted;
            RecordEntry a;
            if (pending.TryGetValue(locator, out a))
            {
                if (a is DeletedRecord)
                {
                    ExceptionHelper.Throw();
                }
                s = a.state;
            }
            var b = new DeletedRecord(locator);
            b.state = s;
            pending[locator] = b;
        }
        /// <summary>
        /// A key already pending keeps its entry and state and only takes the new payload;
        /// otherwise a new entry with state Updated is added.
        /// </summary>
        internal void Update(Locator locator, IPayload payload)
        {
            RecordEntry existing;
            if (pending.TryGetValue(locator, out existing))
            {
                existing.SetPayload(payload);
            }
            else
            {
                var v = new RecordEntry(locator, payload);
                v.state = RecordState.Updated;
                pending.Add(locator, v);
            }
        }

        /// <summary>
        /// Pending changes come first. During this transaction's own commit, reads go to the file
        /// cache; at other times they go to the pinned snapshot.
        /// </summary>
        internal RecordEntry Get(Locator locator)
        {
            RecordEntry c;
            if (pending.Count() > 0 && pending.TryGetValue(locator, out c))
            {
                return c;
            }
            return engine.committing == this ? engine.fileCache.Get(locator) : snapshot.Get(locator);
        }
    }
    /// <summary>
    /// A point-in-time view. A Snapshot is pinned by the engine while it is current and by each
    /// transaction begun on it. It keeps the values that commits replaced, so Get can return them
    /// instead of the cache's newer ones.
    /// </summary>
    internal sealed class Snapshot
    {
        /// <summary>
        /// Preserve builds a new dictionary and assigns it, so readers on other threads see either
        /// the old map or the complete new one.
        /// </summary>
        private volatile Dictionary<Locator, RecordEntry> preserved;
        private Snapshot older;
        private StorageEngine engine;
        private List<Locator> freed = null;
        private int pins;
        /// <summary>
        /// Set by the next newer snapshot to its SkipOlder, so releasing this snapshot unlinks it
        /// from that newer one.
        /// </summary>
        internal Callback onReleased;
        public Snapshot(Snapshot prior, StorageEngine owner)
        {
            older = prior;
            engine = owner;
            if (prior != null)
            {//2nd < 1st
                prior.onReleased = SkipOlder;
            }
        }

        internal int Pin()
        {
            int count = Interlocked.Add(ref pins, 1);
            return count;
        }
        /// <summary>
        /// Every call site holds snapshotLock, so the chain edits made by onReleased are
        /// serialized. Going below zero pins throws; at zero the callback runs and the references
        /// are cleared.
        /// </summary>
        internal int Release()
        {
            int count = Interlocked.Add(ref pins, -1);
            if (count < 0)
            {
                ExceptionHelper.Throw();
            }
            if (count == 0)
            {
                if (onReleased != null) { onReleased.Invoke(); }
                onReleased = null;
                engine = null;
                older = null;
                preserved = null;
                freed = null;
            }
            return count;
        }

        /// <summary>
        /// Example: chain S3 -&gt; S2 -&gt; S1. When S2 is released, S3.older becomes S1, S1 now
        /// calls S3 when released, and S2's freed keys move to S1. If S2 had no older snapshot, its
        /// freed keys go to the header free list.
        /// </summary>
        private void SkipOlder()
        {
            Snapshot released = older;
            older = released.older;
            if (older != null)
            {
                older.onReleased = SkipOlder;
                older.AddFreed(released.freed);
            }
            else
            {
                if (released.freed != null)
                {
                    engine.database.GetHeaders().AddFree(released.freed);
                }
            }
        }
        /// <summary>
        /// Locks on the snapshot because commits of different transactions may add to the same one;
        /// a null or empty list is ignored.
        /// </summary>
        internal void AddFreed(List<Locator> keys)
        {
            lock (this) {
                if (keys != null && keys.Count() > 0)
                {
                    if (freed == null)
                    {
                        freed = new List<Locator>();
                    }
                    freed.AddRange(keys);
                }
            }
        }

        /// <summary>
        /// The file cache is read first, and a preserved old value for the key replaces it.
        /// </summary>
        internal RecordEntry Get(Locator locator)
        {
            RecordEntry record = engine.fileCache.Get(locator);
            RecordEntry old;
            if (preserved != null && preserved.TryGetValue(locator, out old))
            {
                record = old;
            }
            return record;
        }

        /// <summary>
        /// Keys already preserved keep their earlier value, so each snapshot holds the value from
        /// its own time. Only newly added keys go on to the older snapshot. Example: preserved
        /// {A:a1} and incoming {A:a2, B:b1} gives {A:a1, B:b1}, and only {B:b1} is passed on.
        /// </summary>
        internal void Preserve(Dictionary<Locator, RecordEntry> records)
        {
            if (records != null && records.Count() > 0)
            {
                var n = new Dictionary<Locator, RecordEntry>(
                        ((preserved == null ? records.Count() : records.Count() + preserved.Count()) * 2)
                    );
                if (preserved != null)
                {
                    foreach (var item in preserved)
                    {
                        n.Add(item.Key, item.Value);
                    }
                }
                var incoming = records;
                records = new Dictionary<Locator, RecordEntry>(records.Count());
                foreach (var item in incoming)
                {
                    if (!n.ContainsKey(item.Key))
                    {
                        n.Add(item.Key, item.Value);
                        records.Add(item.Key, item.Value);
                    }
                }
                preserved = n;
                if (older != null)
                {
                    older.Preserve(records);
                }
            }
        }

        /// <summary>
        /// A key counts as newer when a replaced value for it has been preserved into this
        /// snapshot.
        /// </summary>
        internal bool HasNewer(Locator locator)
        {
            if (preserved == null)
            {
                return false;
            }
            return preserved.ContainsKey(locator);
        }
    }
}

/// <summary>
/// Byte-level access for a transaction. Values are serialized into the shared buffer, copied into a
/// BytesPayload, and then allocated or updated through the transaction.
/// </summary>
internal sealed class RawStore
{
    internal readonly StorageEngine.Transaction transaction;
    /// <summary>
    /// The bytes are copied into a new array, so the writer does not depend on later contents of
    /// the shared buffer.
    /// </summary>
    internal static IRecordWriter CreateWriter(RecordEntry record, ByteBuffer buffer)
    {
        var bytes = new byte[buffer.Length];
        Buffer.BlockCopy(buffer.GetBuffer(), 0, bytes, 0, bytes.Length);
        var payload = new BytesPayload(bytes);
        return payload.CreateWriter(record, null);
    }
    public RawStore(StorageEngine.Transaction owner)
    {
        transaction = owner;
    }

    /// <summary>
    /// count may not exceed the reserved length. Example: length 64 and count 40 reserve 64 and
    /// store 40 bytes. A null buffer allocates the space with EmptyPayload and ignores offset and
    /// count.
    /// </summary>
    public Locator InsertBytes(int length, byte[] buffer, int offset, int count)
    {
        if (count > length)
        {
            ExceptionHelper.Throw();
        }
        if (buffer == null)
        {
            return transaction.Allocate(length, EmptyPayload.Instance).GetLocator();
        }
        var bytes = new byte[count];
        Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
        var payload = new BytesPayload(bytes);
        return transaction.Allocate(length, payload).GetLocator();
    }
    public void UpdateBytes(Locator locator, byte[] buffer, int offset, int count)
    {
        if (count > locator.Length)
        {
            //buffer can't just resize
            ExceptionHelper.Throw();
        }
        // The slice is copied so the caller's array can be reused after this call.
        var bytes = new byte[count];
        Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
        var payload = new BytesPayload(bytes);
        transaction.Update(locator, payload);
    }

    public void Delete(Locator locator)
    {
        transaction.Delete(locator);
    }
    /// <summary>
    /// Loads through BytesPayload.Loader and casts the result to BytesPayload.
    /// </summary>
    public BytesPayload GetPayload(Locator locator)
    {
        return (BytesPayload)transaction.Get(locator).GetPayload(BytesPayload.Loader.Instance);
    }
    public byte[] GetBytes(Locator locator)
    {
        return GetPayload(locator).GetBytes();
    }

    internal V Read<V>(Locator locator, Serializer<V> serializer) where V : class
    {
        var s = new ByteBuffer(GetBytes(locator));
        return (V)serializer.Deserialize(s);
    }

    /// <summary>
    /// Example: a 40-byte value with minLength 100 reserves 100; with minLength 0 it reserves
    /// RecordSize.WithRoom(40).
    /// </summary>
    public Locator Insert<V>(V value, Serializer<V> serializer, IncrementInfo increment, int minLength) where V : class
    {
        var b = transaction.GetBuffer();
        b.Position = 0;
        var s = b;
        serializer.Serialize(s, value, increment);
        var length = s.Length;
        // A positive minLength sets the minimum length to reserve. Otherwise the length is rounded
        // up by RecordSize.WithRoom.
        if (minLength > 0)
        {
            if (minLength > length)
            {
                length = minLength;
            }
        }
        else
        {
            length = RecordSize.WithRoom(length);
        }
        return InsertBytes(length, s.GetBuffer(), 0, s.Length);
    }
    //update
    internal Locator Update<V>(Locator locator, V value, Serializer<V> serializer, IncrementInfo increment) where V : class
    {
        if (locator.IsEmpty())
        {
            return ExceptionHelper.Throw<Locator>();
        }
        var b = transaction.GetBuffer();
        b.Position = 0;
        var s = b;
        serializer.Serialize(s, value, increment);
        if (s.Length <= locator.Length)
        {
            UpdateBytes(locator, s.GetBuffer(), 0, s.Length);
            return locator;
        }
        else
        {
            Delete(locator);
            var length = RecordSize.WithRoom(s.Length);
            return InsertBytes(length, s.GetBuffer(), 0, s.Length);
        }
    }
    internal sealed class BytesPayload : IPayload
    {
        private byte[] bytes;
        public bool f699 = false;
        public object[] f701 = null;
        public BytesPayload(byte[] data)
        {
            bytes = data;
        }

        public byte[] GetBytes()
        {
            return bytes;
        }

        /// <summary>
        /// The buffer argument is not used; the writer writes the payload's own bytes.
        /// </summary>
        public IRecordWriter CreateWriter(RecordEntry record, ByteBuffer buffer)
        {
            return new Writer(this, record.GetLocator());
        }

        private sealed class Writer : IRecordWriter
        {
            private BytesPayload payload;
            private Locator locator;
            public Writer(BytesPayload source, Locator at)
            {
                payload = source;
                locator = at;
            }

            /// <summary>
            /// Writes no more than the reserved length: a 70-byte payload at a 64-byte locator
            /// writes 64 bytes.
            /// </summary>
            public void WriteTo(IWriteTarget target)
            {
                int min = Math.Min(payload.bytes.Length, locator.Length);
                target.Write(locator.Position, payload.bytes, 0, min);
            }
        }
        public sealed class Loader : IPayloadLoader
        {
            internal static readonly Loader Instance = new Loader();
            /// <summary>
            /// Wraps the record's byte array without copying it.
            /// </summary>
            public IPayload Load(RecordEntry record)
            {
                return new BytesPayload(record.GetBytes());
            }
        }

    }
}
}
namespace lanlaNix.E
{
public class BoxException : Exception
{
    internal BoxException(string message)
        : base(message)
    { }

    internal BoxException(string message, Exception inner)
        : base(message, inner)
    { }
}
/// <summary>
/// Commit catches this from a validator and returns OverLimited.
/// </summary>
public sealed class OverLimitedException : BoxException
{
    internal OverLimitedException(string message)
        : base(message)
    { }
}

public class BoxDBVersionException : BoxException
{
    internal BoxDBVersionException(string message)
        : base(message)
    { }

}


public class UnexpectedException : BoxException
{
    internal UnexpectedException(string message, Exception inner)
        : base(message, inner)
    { }
}


public class CommitException : BoxException
{
    internal CommitException(string message)
        : base(message)
    { }
}


/// <summary>
/// Engine Dispose sets this as failure when no earlier error was stored.
/// </summary>
public class DatabaseShutdownException : BoxException
{
    internal DatabaseShutdownException(string message)
        : base(message)
    { }
}
//for update slave please use commit
public class UpdateException : BoxException
{
    public LocalServer.IDatabase Database;
    public UpdateException(LocalServer.IDatabase _database, string msg) :
        base(msg + ". try catch this UpdateException or GetInstance again use the previous setting")
    {
        Database = _database;
    }
}
}
namespace lanlaNix.ByteCodes
{
/// <summary>
/// A message template: Format fills it through BoxSystem.MessageFormat, Throw raises
/// UnexpectedException with the formatted text, and Log prints only when performance output is on.
/// </summary>
internal class LogMessage
{
    internal static LogMessage Create(String text)
    {
        return new LogMessage(text);
    }
    internal readonly String Text;
    public LogMessage(String text)
    {
        Text = text;
    }
    /// <summary>
    /// Does not return normally, because ExceptionHelper throws on every call.
    /// </summary>
    public void Throw(params object[] args)
    {
        Throw<object>(args);
    }
    public T Throw<T>(params object[] args)
    {
        return ExceptionHelper.Throw<T>(Format(args));
    }
    public String Format(params object[] args)
    {
        return LocalServer.BoxSystem.MessageFormat(Text, args);
    }
    public void Log(params object[] args)
    {
        Print(Text, args);
    }
    /// <summary>
    /// With no args the message is printed as it is, without MessageFormat. Any exception from
    /// printing is swallowed, so logging cannot break the caller.
    /// </summary>
    public static void Print(String message, params object[] args)
    {
        if (LocalServer.BoxSystem.Performance.Enable)
        {
            try
            {
                if (args == null || args.Length < 1)
                {
                    LocalServer.BoxSystem.Performance.Print(message);
                }
                else
                {
                    LocalServer.BoxSystem.Performance.Print(
                        LocalServer.BoxSystem.MessageFormat(message, args));
                }
            }
            catch
            { }
        }
    }

    public override string ToString()
    {
        return Text;
    }
    internal static readonly LogMessage Copyright = Create("Copyright(c) John Sample. All rights reserved.");
    internal static readonly LogMessage QuerySyntax = Create(@"' {0} '  #from <table> where <condition> order by <field1> desc,<field2> limit <0, 1>  #Condition  == != < <= > >= & | , #IFunction=[F1,F2,F3]");
    internal static LogMessage StreamQueueFileFormatError = Create("StreamQueueFileFormatError {0}");
    internal static readonly LogMessage WarningCallDispose = Create("Warning Call Dispose {0}");
    internal static readonly LogMessage WrongDatabaseType = Create("This is < {0} Type > Database , if you want to change , please backup and delete all < {1} >");
    internal static readonly LogMessage TryingRepair = Create("TryingRepair {0}");
    internal static readonly LogMessage NotSafetyCloseBefore = Create("NotSafetyCloseBefore");
    internal static readonly LogMessage SwapFileIsBroken = Create("SwapFileIsBroken {0}");
    internal static readonly LogMessage OverAllocatedSpace = Create("Over AllocatedSpace,  defined {0} {1}");
    internal static readonly LogMessage IndexTypeNotMatch = Create("IndexTypeNotMatch {0}");
    internal static readonly LogMessage NotField = Create("NotField '{0}'");
    internal static readonly LogMessage CannotFindField = Create("CannotFindField '{0}',  Fields: {1}");
    internal static readonly LogMessage SessionIsClosed = Create("SessionIsClosed");
    internal static readonly LogMessage UpdateIncrementContract = Create("UpdateIncrementContract {0}");
    internal static readonly LogMessage KeyOnlyTable = Create("KeyOnlyTable {0}");
    internal static readonly LogMessage CannotFindTable = Create("CannotFindTable {0}");
    internal static readonly LogMessage CantFindBinaryExpressionExecutor = Create("CantFindBinaryExpressionExecutor {0} {1} {2}");
    internal static readonly LogMessage UnexpectedExpressionFlow = Create("UnexpectedExpressionFlow Expect {0} Got {1}");
    internal static readonly LogMessage RollbackOrCommitCalled = Create("Rollback or Commit is Called");
    internal static readonly LogMessage UpdateInsideSelecting = Create("UpdateInsideSelecting ( use DB.ToList() or ToArray()  Copy Data First)");
    internal static readonly LogMessage ThisNotMasterDB = Create("ThisNotMasterDB ( masterId over zero is Maser, under is Slave )");
    internal static LogMessage DatabaseClosed = Create("DatabaseClosed");
    internal static readonly LogMessage PerformanceReport = Create("{0}  Def ( {1} , {2} ), Used {3} , {4} ");
    internal static readonly LogMessage NameNotLetterOrDigit = Create("Table,Index,Field Name Must (IsLetterOrDigit) {0} ");
    internal static readonly LogMessage NotPrimitiveType = Create("NotPrimitiveType {0}");
    internal static readonly LogMessage TableIndexExisted = Create("TableIndexExisted {0}");
    internal static readonly LogMessage FieldTypeInvalid = Create("FieldTypeInvalid {0}:{1}");
    internal static readonly LogMessage TableNotFound = Create("TableNotFound {0}");
    /// <summary>
    /// Built from the config limit when LogMessage's static fields are initialized.
    /// </summary>
    internal static readonly LogMessage TableNameMaxLength = Create("TableNameMaxLength " + LocalServer.GlobalDatabaseConfig.C.MaxTableNameLength);
    internal static LogMessage IndexingMessage = Create("IndexingMessage {0}");
    internal static readonly LogMessage OverLimitedLength = Create(
        "OverLimitedLength, EnsureTableOrIndex(ColumnName(Size)) StringID default is 32. {0},{1}");
    internal static readonly LogMessage NotSupportedType = Create("NotSupportedType {0}");
    internal static readonly LogMessage ColumnSizeLessThanOne = Create("ColumnSizeLessThenOne");
    internal static LogMessage TraceEnabled = Create("TraceEnabled, Set 'BoxSystem.Performance.Print=null' can disable it");

}
/// <summary>
/// Every throw becomes UnexpectedException with a DB: prefix. The generic form lets a throw stand
/// in a return expression, as in FileCache.Read.
/// </summary>
internal abstract class ExceptionHelper
{
    internal static void Throw(String message = null, Exception inner = null)
    {
        Throw<object>(message, inner);
    }

    internal static T Throw<T>(String message = null, Exception inner = null)
    {
        throw new lanlaNix.E.UnexpectedException("DB:" + (message), inner);
    }
}
}
namespace lanlaNix.ByteCodes
{
/// <summary>
/// Used for commit callbacks and for Snapshot.onReleased.
/// </summary>
internal delegate void Callback();
internal delegate void PerformanceHandler(IPerformanceSource self, PerformanceData args, string msg);

internal enum E105 : int
{
    f256 = 0,
    f257 = 0b10000001,
    f258 = 0b10000010,
    f259 = 0b10000011,
    f260 = 0b10000100,
    f261 = 0b10000101,
    f262 = 0b10000110,
    f263 = 0b10000111,
    f264 = 0b10001000,
    f265 = 0b10001001,
    f266 = 0b10001010,
    f267 = 0b10001011,
    f268 = 0b10001100,
    f269 = 0b10001101,
    f270 = 0b10001110,
    f271 = 0b10001111,
    f272 = 0b10010101,
    f273 = 0b10010110,
    f274 = 0b10010111,
    f275 = 0b10011000,
    f276 = 0b10011001,
    f277 = 0b10011010,
    f278 = 0b10011011,
    f279 = 0b10011100,
    f280 = 0b10011101,
    f281 = 0b10011110,
    f282 = 0b10011111,
    f283 = 0b10100000,
    f284 = 0b10100001,
    f285 = 0b10100010,
    f286 = 0b10100011,
    f287 = 0b10101001,
    f288 = 0b10101010,
    f289 = 0b10101011,
    f290 = 0b10101100,
    f291 = 0b10101101,
    f292 = 0b10101110,
    f293 = 0b10101111,
    f294 = 0b10110000,
    f295 = 0b10110001,
    f296 = 0b10110010,
    f297 = 0b10110011,
    f298 = 0b10110100,
    f299 = 0b10110101,
    f300 = 0b10110110,
    f301 = 0b10110111,
    f302 = 0b10111101,
    f303 = 0b10111110,
    f304 = 0b10111111,
    f305 = 0b11000000,
    f306 = 0b11000001,
    f307 = 0b11000010,
    f308 = 0b11000100,
    f309 = 0b11000101,
    f310 = 0b11000110,
}
/// <summary>
/// The engine's commit answers Failed, Successful, Rejected or OverLimited; Duplicate comes from an
/// index.
/// </summary>
internal enum EResultCode : int
{
    Failed = 0,
    Successful = 0b1,
    Rejected = 0b10,
    OverLimited = 0b11,
    Duplicate = 0b100,
}

internal enum E195 : int
{
    f454 = 0b0,
    f455 = 0b1,
    f456 = 0b10,
    f457 = 0b11,
    f458 = 0b100,
    f459 = 0b101,
    f460 = 0b110,
    f461 = 0b111,
    f462 = 0b1000,
    f463 = 0b1001,
    f464 = 0b1010,
    f465 = 0b1011,
    f466 = 0b1100,
    f467 = 0b1101,
    f468 = 0b1110,
    f469 = 0b1111,
    f470 = 0b10000,
    f471 = 0b10001,
    f472 = 0b10010,
    f473 = 0b10011,
    f474 = 0b10100,
    f475 = 0b10101,
    f476 = 0b10110,
    f477 = 0b10111,
    f478 = 0b11000,
    f479 = 0b11001,
    f480 = 0b11010,
    f481 = 0b11011,
}


internal enum E197 : int
{
    f482 = 0b0,
    f483 = 0b010010,
    f484 = 0b010011,
    f485 = 0b010100,
    f486 = 0b010101,
    f487 = 0b010110,
    f488 = 0b010111,
    f489 = 0b011000,
    f490 = 0b011001,
    f491 = 0b011010,
    f492 = 0b011011,
}

//IWrite
internal interface IWrite : IDisposable
{
    int Position { get; set; }
}

/// <summary>
/// BytesPayload.Writer writes through this, and PublishBatch passes a RecordEntry to WriteTo as the
/// target.
/// </summary>
internal interface IWriteTarget
{
    void Write(Int64 position, byte[] buffer, int offset, int count);
}
/// <summary>
/// FileCache reads records through these, one lock per reader.
/// </summary>
internal interface IReadSource
{
    int Read(Int64 position, byte[] buffer, int offset, int count);
}

internal interface IPayload
{
    IRecordWriter CreateWriter(RecordEntry record, ByteBuffer buffer);
}
internal interface IRecordWriter
{
    void WriteTo(IWriteTarget target);
}
/// <summary>
/// RawStore.GetPayload uses BytesPayload.Loader to turn a record's bytes into a payload.
/// </summary>
internal interface IPayloadLoader
{
    IPayload Load(RecordEntry record);
}

//for print message
internal interface IPerformanceSource
{
    /// <summary>
    /// RecordCache is one of these; CacheWatch attaches it to PerformanceWatch.
    /// </summary>
    void AddHandler(PerformanceHandler handler);
}

}
