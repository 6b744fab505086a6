using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace lanlaNix.ByteCodes
{



internal sealed class C268 : IDisposable
{
    internal StoreFile f660;
    internal IReadSource[] f661;
    internal RecordCache f662;
    internal readonly bool f663;
    internal readonly C269 f664;
    internal volatile CubeArea[] f665 = new CubeArea[0];
    internal volatile byte f666 = 0;
    internal C268(StoreFile p1, Int64 p2, bool p3)
    {
        f663 = p3;
        f660 = p1;
        f661 = p1.GetReaders();
        f664 = new C269(p2, "DatabaseConfig.CacheLength");
        f662 = new lanlaNix.ByteCodes.RecordCache(p2);
        f664.m484(f662);
    }

    public void Dispose()
    {
        f660 = DisposeTool.Dispose<StoreFile>(f660);
        f661 = null;
        f662 = null;
        f665 = null;
    }

    internal CubeArea[] m477()
    {
        return f665;
    }

    internal StoreFile m478()
    {
        return f660;
    }

    private RecordEntry m479(Locator p1)
    {
        // A negative length marks an invalid record id and raises an internal error rather than
        // reading.
        if (p1.Length < 0)
        {
            return ExceptionHelper.Throw<RecordEntry>();
        }
        var os = new RecordEntry(p1, (IRecordWriter)null);
        return m479(os);
    }
    private RecordEntry m479(RecordEntry p1)
    {
        var ioper = p1.GetLocator();
        var wp = f661[m480()];
        // Each reader is locked while in use, because two threads can be given the same slot.
        lock (wp)
        {
            wp.Read(ioper.Position, p1.GetBytes(), 0, ioper.Length);
        }
        p1.loadedByHost = f663;
        return p1;
    }

    private int m480()
    {
        // Incrementing a byte wraps from 255 to 0, so the reader index cycles through f661. For
        // example, with 3 readers the values 1, 2, 3, 4 map to slots 1, 2, 0, 1.
        var a = (byte)(++f666);
        return a % f661.Length;
    }

    internal void m481(CubeArea p1, List<Pair<Locator, RecordEntry>> p2, C270.C275 p3)
    {
        // The capacity has one slot more than the number of records, so a map of Count entries
        // never needs to grow.
        var s = new Dictionary<Locator, RecordEntry>(p2.Count + 1);
        lock (f662)
        {
            foreach (var x in p2)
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
                    a = m483(x.Key);
                }
                a.state = RecordState.Superseded;
                s.Add(x.Key, a);
            }
            // The old values are pushed into the snapshot chain before the cache is overwritten,
            // so a concurrent reader sees either the old snapshot value or the new cached one, and
            // never a gap.
            p3.m500(s);
            // The Pin here and the Unpin(p1.Length) in m482 form a pair: each commit adds one Pin,
            // and each flushed batch releases one through Unpin.
            f662.Pin();
            f665 = ArrayTool.Append<CubeArea>(f665, new CubeArea[] { p1 });
            foreach (var x in p2)
            {
                f662.Put(x.Key, x.Value);
            }
        }
    }

    internal void m482(CubeArea[] p1)
    {
        for (int i = 0; i < p1.Length; i++)    //check first
        {
            // Every batch being released must be the same object, in the same position, as the
            // head of the queue; any mismatch means the queue order has broken and raises an
            // internal error.
            if (p1[i] != f665[i])
            {
                ExceptionHelper.Throw();
            }
        }
        lock (f662)
        {
            f665 = ArrayTool.RemoveFirst<CubeArea>(f665, p1.Length);
            f662.Unpin(p1.Length);
        }
    }
    internal RecordEntry m483(Locator p1)
    {

        RecordEntry c;
        lock (f662)
        {
            // On a cache miss the lock is dropped while storage is read, so other keys are not
            // held up. GetOrAdd then sees any entry that another thread inserted in the meantime and
            // keeps whichever one was stored first.
            c = f662.Get(p1);
            if (c != null) { return c; }
            // Pin and the Unpin(1) below form a pair that holds the cache entry from being evicted
            // during the unlocked read.
            f662.Pin();
        }
        c = m479(p1);
        lock (f662)
        {
            c.state = RecordState.Loaded;
            c = f662.GetOrAdd(p1, c);
            f662.Unpin(1);
            return c;
        }
    }

    internal sealed class C269
    {
        private Int64 f667;//CacheLength
        private String f668;//DatabaseConfig.CacheLength
        public C269(Int64 p1, String p2)
        {
            f667 = p1;
            f668 = p2;
        }

        public void m484(IPerformanceSource p1)
        {
            PerformanceWatch.Watch(p1, f668, f667, null);
        }
    }

}
internal sealed class C270 : IDisposable
{

    internal volatile C275 f669;
    private Database f670;
    private C272 f671;

    internal C268 f672;
    private FlushGate f673 = new FlushGate();

    internal int f677 = 0;
    internal volatile Exception f678 = null;
    private object f674 = new object();
    internal object f675 = new object();
    private object f676 = new object();

    public C270(StoreFile p1, Database p2)
    {
        f670 = p2;
        f672 = new C268(p1, p2.GetConfig().CacheLength, p2.isHost);
        lock (f676)
        {
            f669 = new C275(null, this);
            f669.m496();
        }
    }

    public void Dispose()
    {
        lock (f674)
        {
            // Any later commit attempt will throw this shutdown exception, unless an earlier
            // commit failure has already been stored.
            if (f678 == null)
            {
                f678 = new lanlaNix.E.DatabaseShutdownException("CD");
            }
            f672 = DisposeTool.Dispose<C268>(f672);
            lock (f676)
            {
                f669.m497();
            }
            f673 = DisposeTool.Dispose<FlushGate>(f673);
            f669 = null;
            f670 = null;
            f675 = null;
            f674 = null;
            f676 = null;
        }
    }


    private void m485()
    {
        lock (f676)
        {
            var a = f669;
            // The new generation is referenced before the old one is released, so there is always
            // a current snapshot that has a nonzero count.
            f669 = new C275(f669, this);
            f669.m496();
            a.m497();
        }
    }

    public C272 m486(lanlaNix.LocalServer.Replication.Socket p1)
    {
        return new C272(this, p1);
    }

    private static void Invoke(Func<CubeArea> act)
    {
        if (act != null)
        {
            act.Invoke();
        }
    }

    internal sealed class C272 : IDisposable
    {
        private ByteBuffer f679 = null;
        internal Int64 f680 = 0;
        internal bool f681 = false;
        internal RawStore f682;
        private List<Locator> f683 = null;
        private Dictionary<Locator, RecordEntry> f684 = new Dictionary<Locator, RecordEntry>();
        private C275 f685;
        private C270 f686;

        internal readonly lanlaNix.LocalServer.Replication.Socket f687;
        private bool f688 = false;

        internal C272(C270 p1, lanlaNix.LocalServer.Replication.Socket p2)
        {
            f686 = p1;
            f687 = p2;
            lock (p1.f676)
            {
                f685 = p1.f669;
                // Each transaction pins the snapshot that was current when it started, and
                // releases it in Dispose.
                f685.m496();
            }
            Interlocked.Add(ref p1.f677, 1);
            f682 = new RawStore(this);
        }

        internal void m487(Locator p1)
        {
            if (f683 == null)
            {
                f683 = new List<Locator>();
            }
            f683.Add(p1);
        }

        internal ByteBuffer m488()
        {
            if (f679 == null)
            {
                f679 = SwapMemoryBuffer.Create(f686.f670.GetConfig().SwapMemoryBuffer);
            }
            return f679;
        }

        ~C272()
        {
            // The finalizer only logs when a transaction was never disposed; it checks first
            // whether the engine had already shut down.
            var m = f686 != null && f686.f678 != null;
            Dispose(false);
            LogMessage.WarningCallDispose.Log(f687.ID + " " + (m ? " CD " : ""));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool inuser)
        {
            // After shutdown, or once the snapshot is released, only the counters and references
            // are cleared; no rollback is attempted.
            if (f685 != null && f686.f678 == null)
            {
                if (!f688) { m491(); }
                if (f685 != null)
                {
                    lock (f686.f676)
                    {
                        f685.m497();
                        f685 = null;
                    }
                }
                if (inuser) { System.GC.SuppressFinalize(this); }
            }
            if (f686 != null) { Interlocked.Add(ref f686.f677, -1); }
            f686 = null;
            f685 = null;
            f684 = null;
            f679 = null;
            f682 = null;
        }

        internal C270 m489()
        {
            return f686;
        }

        internal CubeArea m490()
        {
            return new CubeArea(f687);
        }

        internal void m491()
        {
            f688 = true;
            // Rollback does nothing when isHost is off.
            if (!f686.f670.isHost)
            {
                return;
            }
            Func<CubeArea> ts = null;
            if (f684.Count() > 0)
            {
                lock (f686.f675)
                {
                    if (f686.f678 != null) { throw f686.f678; }
                    f686.f671 = this;
                    try
                    {
                        // A rollback writes only the coordinator records (AllocatedState) as freed.
                        var s = m490(); ts = m492(false, s);
                    }
                    catch (Exception e)
                    {
                        f686.f678 = e; throw;
                    }
                    finally
                    {
                        f686.f671 = null;
                    }
                }
            }
            Invoke(ts);
            f684 = null;// to throw exception
        }
        //the caller can't catch Exception
        public EResultCode m101(CubeArea p1, StorageArea.Validator p2, Callback p3)
        {
            // When isHost is off, commit is rejected with Rejected and nothing is written.
            if (!f686.f670.isHost)
            {
                return EResultCode.Rejected;
            }
            f688 = true;
            Func<CubeArea> ts = null;
            lock (f686.f675)
            {
                // Once any commit has failed, the stored exception is thrown again for every later
                // commit, so the engine stops accepting writes after its first failure.
                if (f686.f678 != null) { throw f686.f678; }
                try
                {

                    if (f683 != null)
                    {
                        foreach (var x in f683)
                        {
                            // Conflict check: a key this transaction read or touched counts as a
                            // conflict if the snapshot chain from its start already holds a newer
                            // committed record for it; on a conflict the transaction is rolled
                            // back and Failed is returned.
                            if (f685.m501(x))
                            {
                                m491();
                                return EResultCode.Failed;
                            }
                        }
                    }
                    if (f684.Count() > 0)
                    {
                        foreach (var x in f684)
                        {
                            // Records of kind AllocatedState are left out of the conflict check; only the
                            // other changed records are compared against the snapshot.
                            if (!(x.Value.state is AllocatedState))
                            {
                                if (f685.m501(x.Key))
                                {
                                    m491();
                                    return EResultCode.Failed;
                                }
                            }
                        }
                    }
                    if (f681)
                    {
                        // The id is taken only when f681 is set and all conflict checks have
                        // passed.
                        f680 = m489().f670.GetIncrements().Add(255, 1);
                    }
                    f686.f671 = this;
                    if (p3 != null)
                    {
                        try
                        {
                            p3.Invoke();
                            p3 = null;
                        }
                        catch (Exception e)
                        {
                            // The callback's exception is not rethrown: its message is stored on
                            // the batch, the transaction is rolled back and Rejected is returned.
                            p1.ErrorMessage = e.Message;//for unity
                            m491();
                            return EResultCode.Rejected;
                        }
                    }
                    if (p2 != null)
                    {
                        try
                        {
                            var rt = p2.Invoke();
                            p2 = null;
                            // Any result other than Successful from the callback aborts the commit; the
                            // transaction is rolled back and that result is passed back to the
                            // caller.
                            if (rt != EResultCode.Successful)
                            {
                                m491();
                                return rt;
                            }
                            foreach (var v in f684)
                            {
                                v.Value.GetWriter(m488());
                            }
                        }
                        catch (lanlaNix.E.OverLimitedException e) //continue,Coordinator
                        {
                            p1.ErrorMessage = e.Message;
                            m491();
                            return EResultCode.OverLimited;
                        }
                    }
                    ts = m492(true, p1);
                }
                catch (Exception e)
                {
                    // Any exception escaping the commit is stored in f678 before it is rethrown,
                    // which blocks all further commits and flushes.
                    f686.f678 = e; throw;
                }
                finally
                {
                    f686.f671 = null;
                }
            }
            // The flush delegate is invoked outside the commit lock, so storage I/O does not hold
            // up other transactions that are starting a commit.
            Invoke(ts);
            // Setting the pending map to null makes any later use of this transaction fail with an
            // exception instead of silently writing again.
            f684 = null;// to throw exception
            return EResultCode.Successful;
        }
        private Func<CubeArea> m492(bool p1, CubeArea p2)
        {
            if (p1 && f684.Count() > 0)
            {
                foreach (var x in f684)
                {
                    p2.Records.Add(x.Key, x.Value);
                }
            }

            var fdecl = new List<Locator>();
            // The pending set is copied and then cleared, so the writer called below can add fresh
            // entries to f684 without changing the collection being enumerated.
            var tempTry = new Dictionary<Locator, RecordEntry>(f684);
            f684.Clear();

            // Writing a batch can add more records to f684 while it runs, so the loop repeats
            // until a pass leaves no unwritten entry (written still false); a pass that adds nothing
            // ends the loop.
            while (tempTry.Count() > 0)
            {
                foreach (var x in tempTry)
                {
                    x.Value.written = true;
                    if (p1)
                    {
                        if (x.Value is DeletedRecord)
                        {
                            //auto load by database config
                            fdecl.Add(x.Key);
                        }
                    }
                    else
                    {
                        if (x.Value.state is AllocatedState)
                        {
                            //coordinator
                            fdecl.Add(x.Key);
                        }
                    }
                }
                f686.f670.GetHeaders().Save(this, p1, tempTry);
                // From the second pass on, records are always written as a full commit, whatever
                // p1 was on entry.
                p1 = true;//call write again
                if (f684.Count() > 0)
                {
                    foreach (var x in tempTry)
                    {
                        RecordEntry oif;
                        // A record marked Allocated in this pass passes that mark on to a record of the
                        // same key that was added later with state Reused, so the later one is
                        // handled like the earlier one.
                        if (x.Value.state == RecordState.Allocated
                            && f684.TryGetValue(x.Key, out oif)
                            && RecordState.Reused == oif.state
                            )
                        {
                            oif.state = RecordState.Allocated;
                        }
                    }
                }
                tempTry.Clear();
                if (f684.Count() > 0)
                {
                    foreach (var v in f684)
                    {
                        if (!v.Value.written)
                        {
                            tempTry.Add(v.Key, v.Value);
                        }
                    }
                }
            }

            // Keys that were freed or deleted are recorded in the transaction's starting snapshot.
            // They are handed on to the storage layer only when every snapshot that might still
            // read them has been released.
            f685.m499(fdecl);
            fdecl = null;
            f686.f670.GetIncrements().Save(this);
            if (f684.Count() > 0)
            {
                foreach (var v in f684)
                {
                    p2.Records.Add(v.Key, v.Value);
                }
            }
            // When isHost is off, any pending records at this point mean the internal state is
            // inconsistent.
            if (!f686.f670.isHost && p2.Records.Count() > 0)
            {
                ExceptionHelper.Throw("!EMST");
            }
            return m493(p2);
        }
        private Func<CubeArea> m493(CubeArea p1)
        {
            bool loadBuffer = f686.f670.isHost;
            bool copyFromCache = !loadBuffer;
            f684.Clear();
            var sorted = new List<Pair<Locator, RecordEntry>>(64);
            if (p1.Records.Count() > 0)
            {
                foreach (var x in p1.Records)
                {
                    if (loadBuffer)
                    {
                        x.Value.GetWriter(m488());
                    }
                    sorted.Add(Pair.Of<Locator, RecordEntry>(x));
                }
            }
            // Records are sorted by key so every commit reaches the cache and storage in the same
            // key order, whatever order the dictionary enumerated them in.
            sorted.Sort((a, b) => Locator.Compare(a.Key, b.Key));
            if (copyFromCache)
            {
                foreach (var x in sorted)
                {
                    RecordEntry cached = f686.f672.m483(x.Key);
                    int min = Math.Min(cached.GetBytes().Length, x.Value.GetBytes().Length);
                    // Only the shorter of the two lengths is copied, so a cached record longer
                    // than the new buffer can never overrun it.
                    Buffer.BlockCopy(cached.GetBytes(), 0, x.Value.GetBytes(), 0, min);
                    x.Value.GetWriter(null).WriteTo(x.Value);
                }
            }
            if (p1.Records.Count() > 0)
            {
                lock (f686.f676)
                {
                    var current = f686.f669;
                    f686.f672.m481(p1, sorted, current);
                }
                if (p1.MetadataChanged)
                {
                    f686.f670.GetTables().Publish(this);
                }
            }
            if (p1.Records.Count() == 0)
            {
                return null;
            }
            // The flush delegate writes every queued batch under f674. A batch already flushed by
            // an earlier call (Flushed true) returns right away, so running the delegate twice is
            // harmless.
            Func<CubeArea> ia = delegate()
            {
                lock (f686.f674)
                {
                    if (p1.Flushed)
                    {
                        return p1;
                    }
                    if (f686.f678 != null)
                    {
                        throw f686.f678;
                    }
                    try
                    {
                        var os = f686.f672.m477();
                        var srTodoia = new List<CubeArea>();
                        foreach (var v in os)
                        {
                            // A batch that is flagged MetadataChanged, has DestAddress equal to
                            // Int64.MaxValue, or carries a Tag is written on its own. Any run of
                            // batches collected before it is written first, so the original order
                            // is kept.
                            if (v.MetadataChanged || v.Socket.DestAddress.Equals(Int64.MaxValue) || v.Socket.Tag != null)
                            {
                                if (srTodoia.Count() > 0)
                                {
                                    var fo = CubeAreas.Merge(srTodoia.ToArray());
                                    f686.f672.m478().WriteBatch(fo);
                                }
                                srTodoia.Clear();
                                f686.f672.m478().WriteBatch(v);
                            }
                            else
                            {
                                //-- invoke for database
                                if (srTodoia.Count() > 0 && !v.Socket.DestAddress.Equals(srTodoia[srTodoia.Count() - 1].Socket.DestAddress))
                                {
                                    var fo = CubeAreas.Merge(srTodoia.ToArray());
                                    f686.f672.m478().WriteBatch(fo);
                                    srTodoia.Clear();
                                    srTodoia.Add(v);
                                }
                                else
                                {
                                    srTodoia.Add(v);
                                }
                            }
                        }
                        if (srTodoia.Count() > 0)
                        {
                            var fo = CubeAreas.Merge(srTodoia.ToArray());
                            f686.f672.m478().WriteBatch(fo);
                        }
                        // The flushed prefix is removed from the queue only after all of it has
                        // been written. A new snapshot generation is then started so that readers
                        // stop holding the older one.
                        f686.f672.m482(os);
                        f686.m485();
                        foreach (var f in os)
                        {
                            f.Flushed = true;
                        }
                        return p1;
                    }
                    catch (Exception e)
                    {
                        f686.f678 = e; throw;
                    }
                }
            };
            return f686.f673.Guard(ia);
        }
        internal RecordEntry m176(int p1, IPayload p2)
        {
            p1 = RecordSize.Align(p1);
            RecordState es = RecordState.Reused;
            Locator ioper = f686.f670.GetHeaders().TakeFree(p1);
            // For this kind of id a fresh one is drawn repeatedly until the storage layer accepts
            // it, and the record is marked Appended rather than Reused.
            if (ioper.IsEmpty())
            {
                es = RecordState.Appended;
                do
                {
                    ioper = f686.f670.GetIncrements().Allocate(p1);
                }
                while (!f686.f672.m478().Reserve(ioper));
            }
            var a = new RecordEntry(ioper, p2);
            a.state = es;
            f684.Add(ioper, a);
            return a;
        }

        internal void m177(Locator p1)
        {
            var s = RecordState.Deleted;
            RecordEntry a;
            if (f684.TryGetValue(p1, out a))
            {
                // Deleting the same key twice inside one transaction raises an internal error.
                if (a is DeletedRecord)
                {
                    ExceptionHelper.Throw();
                }
                s = a.state;
            }
            var b = new DeletedRecord(p1);
            b.state = s;
            f684[p1] = b;
        }
        internal void m108(Locator p1, IPayload p2)
        {
            RecordEntry oif;
            if (f684.TryGetValue(p1, out oif))
            {
                oif.SetPayload(p2);
            }
            else
            {
                var v = new RecordEntry(p1, p2);
                v.state = RecordState.Updated;
                f684.Add(p1, v);
            }
        }

        internal RecordEntry m37(Locator p1)
        {
            RecordEntry c;
            if (f684.Count() > 0 && f684.TryGetValue(p1, out c))
            {
                return c;
            }
            // The committing transaction reads straight from the shared cache, because its own
            // snapshot may already be out of date. Any other transaction reads through the
            // snapshot it pinned.
            return f686.f671 == this ? f686.f672.m483(p1) : f685.m37(p1);
        }
    }
    internal sealed class C275
    {
        private volatile Dictionary<Locator, RecordEntry> f691;
        private C275 f692;
        private C270 f693;
        private List<Locator> f694 = null;
        private int f695;
        internal Callback f696;
        public C275(C275 p1, C270 p2)
        {
            f692 = p1;
            f693 = p2;
            if (p1 != null)
            {//2nd < 1st
                p1.f696 = m498;
            }
        }

        internal int m496()
        {
            int af = Interlocked.Add(ref f695, 1);
            return af;
        }
        internal int m497()
        {
            int af = Interlocked.Add(ref f695, -1);
            // A negative count means a snapshot was released more times than it was taken.
            if (af < 0)
            {
                ExceptionHelper.Throw();
            }
            if (af == 0)
            {
                if (f696 != null) { f696.Invoke(); }
                f696 = null;
                f693 = null;
                f692 = null;
                f691 = null;
                f694 = null;
            }
            return af;
        }

        /// <summary>
        /// This skips the released predecessor. Its freed-key list moves down to the next older
        /// snapshot, and when there is none, to storage.
        /// </summary>
        private void m498()
        {
            C275 c275 = f692;
            f692 = c275.f692;
            if (f692 != null)
            {
                f692.f696 = m498;
                f692.m499(c275.f694);
            }
            else
            {
                if (c275.f694 != null)
                {
                    f693.f670.GetHeaders().AddFree(c275.f694);
                }
            }
        }
        internal void m499(List<Locator> p1)
        {
            lock (this) {
                if (p1 != null && p1.Count() > 0)
                {
                    if (f694 == null)
                    {
                        f694 = new List<Locator>();
                    }
                    f694.AddRange(p1);
                }
            }
        }

        internal RecordEntry m37(Locator p1)
        {
            RecordEntry c263 = f693.f672.m483(p1);
            RecordEntry is263;
            if (f691 != null && f691.TryGetValue(p1, out is263))
            {
                c263 = is263;
            }
            return c263;
        }

        internal void m500(Dictionary<Locator, RecordEntry> p1)
        {
            if (p1 != null && p1.Count() > 0)
            {
                var n = new Dictionary<Locator, RecordEntry>(
                        ((f691 == null ? p1.Count() : p1.Count() + f691.Count()) * (byte)2)
                    );
                if (f691 != null)
                {
                    foreach (var item in f691)
                    {
                        n.Add(item.Key, item.Value);
                    }
                }
                var oldp1 = p1;
                p1 = new Dictionary<Locator, RecordEntry>(p1.Count());
                foreach (var item in oldp1)
                {
                    // For each key the value already held is kept, so the snapshot always keeps
                    // the earliest pre-commit version. Only the keys newly added are passed on to
                    // older generations.
                    if (!n.ContainsKey(item.Key))
                    {
                        n.Add(item.Key, item.Value);
                        p1.Add(item.Key, item.Value);
                    }
                }
                f691 = n;
                if (f692 != null)
                {
                    f692.m500(p1);
                }
            }
        }

        internal bool m501(Locator p1)
        {
            if (f691 == null)
            {
                return false;
            }
            return f691.ContainsKey(p1);
        }
    }
}

internal sealed class RawStore
{
    internal readonly C270.C272 transaction;
    internal static IRecordWriter CreateWriter(RecordEntry record, ByteBuffer buffer)
    {
        var bytes = new byte[buffer.Length];
        Buffer.BlockCopy(buffer.GetBuffer(), 0, bytes, 0, bytes.Length);
        var payload = new BytesPayload(bytes);
        return payload.CreateWriter(record, null);
    }
    public RawStore(C270.C272 owner)
    {
        transaction = owner;
    }

    public Locator InsertBytes(int length, byte[] buffer, int offset, int count)
    {
        // The payload may not be longer than the space reserved for it.
        if (count > length)
        {
            ExceptionHelper.Throw();
        }
        if (buffer == null)
        {
            return transaction.m176(length, EmptyPayload.Instance).GetLocator();
        }
        var bytes = new byte[count];
        Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
        var payload = new BytesPayload(bytes);
        return transaction.m176(length, payload).GetLocator();
    }
    public void UpdateBytes(Locator locator, byte[] buffer, int offset, int count)
    {
        if (count > locator.Length)
        {
            //buffer can't just resize
            ExceptionHelper.Throw();
        }
        var bytes = new byte[count];
        Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
        var payload = new BytesPayload(bytes);
        transaction.m108(locator, payload);
    }

    public void Delete(Locator locator)
    {
        transaction.m177(locator);
    }
    public BytesPayload GetPayload(Locator locator)
    {
        return (BytesPayload)transaction.m37(locator).GetPayload(BytesPayload.Loader.Instance);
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

    public Locator Insert<V>(V value, Serializer<V> serializer, IncrementInfo increment, int minLength) where V : class
    {
        var b = transaction.m488();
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
        var b = transaction.m488();
        b.Position = 0;
        var s = b;
        serializer.Serialize(s, value, increment);
        // The record is overwritten in place only when its reserved length is large enough.
        // Otherwise the old record is deleted and a larger one is allocated, which gives it a new
        // id.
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
        public BytesPayload(byte[] data)
        {
            bytes = data;
        }

        public byte[] GetBytes()
        {
            return bytes;
        }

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

            public void WriteTo(IWriteTarget target)
            {
                // Writes are capped at the record's reserved length; a longer buffer is cut short.
                int min = Math.Min(payload.bytes.Length, locator.Length);
                target.Write(locator.Position, payload.bytes, 0, min);
            }
        }
        public sealed class Loader : IPayloadLoader
        {
            internal static readonly Loader Instance = new Loader();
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
    public void Throw(params object[] args)
    {
        Throw<object>(args);
    }
    public T Throw<T>(params object[] args)
    {
        return ExceptionHelper.Throw<T>(Format(args));
    }
    public T Raise<T>(params object[] args)
    {
        return Throw<T>(args);
    }
    public String Format(params object[] args)
    {
        return LocalServer.BoxSystem.MessageFormat(Text, args);
    }
    public void Log(params object[] args)
    {
        Print(Text, args);
    }
    public static void Print(String message, params object[] args)
    {
        if (LocalServer.BoxSystem.Performance.Enable)
        {
            try
            {
                // With no arguments the text is printed exactly as given, so braces in it are
                // never parsed as format placeholders.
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
    internal static readonly LogMessage TableNameMaxLength = Create("TableNameMaxLength " + LocalServer.GlobalDatabaseConfig.C.MaxTableNameLength);
    internal static LogMessage IndexingMessage = Create("IndexingMessage {0}");
    internal static readonly LogMessage OverLimitedLength = Create(
        "OverLimitedLength, EnsureTableOrIndex(ColumnName(Size)) StringID default is 32. {0},{1}");
    internal static readonly LogMessage NotSupportedType = Create("NotSupportedType {0}");
    internal static readonly LogMessage ColumnSizeLessThanOne = Create("ColumnSizeLessThenOne");
    internal static LogMessage TraceEnabled = Create("TraceEnabled, Set 'BoxSystem.Performance.Print=null' can disable it");

}
internal abstract class ExceptionHelper
{
    internal static void Throw(String message = null, Exception inner = null)
    {
        Throw<object>(message, inner);
    }

    internal static T Throw<T>(String message = null, Exception inner = null)
    {
        // All internal consistency failures surface as UnexpectedException, with the message
        // prefixed by "DB:".
        throw new lanlaNix.E.UnexpectedException("DB:" + (message), inner);
    }
}
}
namespace lanlaNix.ByteCodes
{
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

internal interface IWriteTarget
{
    void Write(Int64 position, byte[] buffer, int offset, int count);
}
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
internal interface IPayloadLoader
{
    IPayload Load(RecordEntry record);
}

//for print message
internal interface IPerformanceSource
{
    void AddHandler(PerformanceHandler handler);
}

}
