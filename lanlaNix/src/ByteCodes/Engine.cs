using System;
using System.Collections.Generic;
using System.Threading;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// A record's place in the file. Position 0 holds the header, so no record starts there.
    /// </summary>
    internal class Locator : IEquatable<Locator>
    {
        public readonly long Position;
        public readonly int Length;

        internal Locator(long position, int length)
        {
            Position = position;
            Length = length;
        }

        public long Address
        {
            get { return Position; }
        }

        internal bool IsEmpty()
        {
            return Position == 0 && Length == 0;
        }

        internal static readonly Comparison<Locator> Compare = (a, b) => a.Position != b.Position ? a.Position.CompareTo(b.Position) : a.Length.CompareTo(b.Length);

        public static readonly Locator Empty = new Locator(0, 0);

        public static readonly Locator Skip = new Locator(long.MaxValue, 0);

        public static Locator Create(long position, int length)
        {
            return new Locator(position, length);
        }

        public bool Equals(Locator other)
        {
            return (object)other != null && other.Position == Position && other.Length == Length;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Locator);
        }

        public override int GetHashCode()
        {
            return Position.GetHashCode() ^ Length;
        }
    }

    /// <summary>
    /// One record in the cache or in a pending batch: its place, its payload and its state.
    /// </summary>
    internal class C263 : I253, I259
    {
        private readonly Locator f;
        private I258 payload;
        private I259 writer;
        private byte[] bytes;
        internal bool f645;
        internal bool f646;
        internal C266 f647;

        public C263(Locator p1, I259 p2)
        {
            f = p1;
            writer = p2;
        }

        public C263(Locator p1, I258 p2)
        {
            f = p1;
            payload = p2;
        }

        public Locator m81()
        {
            return f;
        }

        public byte[] m28()
        {
            if (bytes == null)
            {
                var c = payload as C276.C277;
                bytes = c != null ? c.m28() : new byte[Math.Max(0, f.Length)];
            }
            return bytes;
        }

        public void m472(I258 p1)
        {
            payload = p1;
            writer = null;
            bytes = null;
        }

        public virtual I258 m473(I260 p1)
        {
            return payload ?? p1.m168(this);
        }

        public virtual I259 m474(C174 p1)
        {
            if (payload != null)
            {
                writer = payload.m174(this, p1);
            }
            return writer ?? this;
        }

        public virtual void m72(I253 p1)
        {
            var b = m28();
            p1.m80(f.Position, b, 0, Math.Min(b.Length, f.Length));
        }

        public void m80(long p1, byte[] p2, int p3, int p4)
        {
            Buffer.BlockCopy(p2, p3, m28(), (int)(p1 - f.Position), p4);
        }
    }

    /// <summary>
    /// A deleted record: its space is cleared when written, and reading it is an error.
    /// </summary>
    internal sealed class C264 : C263
    {
        public C264(Locator p1) : base(p1, (I259)null)
        {
        }

        public override I258 m473(I260 p1)
        {
            return ExceptionHelper.Throw<I258>("Deleted " + m81().Position);
        }

        public override I259 m474(C174 p1)
        {
            return this;
        }

        public override void m72(I253 p1)
        {
            p1.m80(m81().Position, new byte[m81().Length], 0, m81().Length);
        }
    }

    /// <summary>
    /// What an older snapshot sees at a place that was allocated after it began: nothing.
    /// </summary>
    internal sealed class C265 : C263
    {
        public C265(Locator p1) : base(p1, (I259)null)
        {
        }
    }

    internal class C266
    {
        internal static readonly C266 f652 = new C266();
        internal static readonly C266 f653 = new C266();
        internal static readonly C266 f654 = new C266();
        internal static readonly C266 f655 = new C266();
        internal static readonly C266 f656 = new C267();
        internal static readonly C266 f657 = new C267();
        internal static readonly C266 f658 = new C267();
    }

    /// <summary>
    /// States of records allocated by the transaction itself.
    /// </summary>
    internal sealed class C267 : C266
    {
    }

    internal sealed class C261
    {
        internal static readonly I258 f642 = new C276.C277(new byte[0]);
    }

    /// <summary>
    /// The record cache. Pinned while batches wait for their flush; once unpinned and over its
    /// capacity it is emptied.
    /// </summary>
    internal sealed class C181 : IPerformanceSource
    {
        private readonly long capacity;
        private readonly Dictionary<Locator, C263> map = new Dictionary<Locator, C263>();
        private readonly List<PerformanceHandler> handlers = new List<PerformanceHandler>();
        private long size;
        private int pins;

        public C181(long p1)
        {
            capacity = p1;
        }

        public void m4()
        {
            pins++;
        }

        public void m5(int p1)
        {
            pins -= p1;
            if (pins <= 0 && size > capacity)
            {
                var data = new PerformanceData { Count = map.Count, Size = size };
                map.Clear();
                size = 0;
                foreach (var h in handlers)
                {
                    h(this, data, "Clear");
                }
            }
        }

        public C263 m37(Locator p1)
        {
            C263 c;
            map.TryGetValue(p1, out c);
            return c;
        }

        public C263 m350(Locator p1, C263 p2)
        {
            C263 c;
            if (map.TryGetValue(p1, out c))
            {
                return c;
            }
            map.Add(p1, p2);
            size += p1.Length;
            return p2;
        }

        public void m351(Locator p1, C263 p2)
        {
            if (!map.ContainsKey(p1))
            {
                size += p1.Length;
            }
            map[p1] = p2;
        }

        public void AddHandler(PerformanceHandler handler)
        {
            handlers.Add(handler);
        }
    }

    /// <summary>
    /// A transaction's batch: the records it writes, by place.
    /// </summary>
    internal class CubeArea
    {
        public bool MetadataChanged;
        public string ErrorMessage;
        public object LocalCache;
        public object KeyCache;
        public object Snapshot;
        internal readonly Socket Socket;
        internal bool Flushed;
        internal readonly Dictionary<Locator, C263> Records = new Dictionary<Locator, C263>();

        public CubeArea(Socket socket)
        {
            Socket = socket;
        }
    }

    internal sealed class C23
    {
        /// <summary>
        /// Later batches win where two write the same place.
        /// </summary>
        public static CubeArea m76(CubeArea[] p1)
        {
            var merged = new CubeArea(p1[0].Socket);
            foreach (var b in p1)
            {
                foreach (var kv in b.Records)
                {
                    merged.Records[kv.Key] = kv.Value;
                }
                merged.MetadataChanged |= b.MetadataChanged;
            }
            return merged;
        }
    }

    /// <summary>
    /// The open file: read slots for the cache and the batch writer.
    /// </summary>
    internal class C256 : IDisposable, I253, I254
    {
        protected IBStream f;
        private readonly int readers;

        protected C256(IBStream p1, int p2)
        {
            f = p1;
            readers = Math.Max(1, p2);
        }

        public I254[] m464()
        {
            var a = new I254[readers];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = this;
            }
            return a;
        }

        public int m294(long p1, byte[] p2, int p3, int p4)
        {
            lock (f)
            {
                return f.Read(p1, p2, p3, p4);
            }
        }

        public void m80(long p1, byte[] p2, int p3, int p4)
        {
            f.Write(p1, p2, p3, p4);
        }

        public void m466(CubeArea p1)
        {
            var list = new List<C263>(p1.Records.Values);
            list.Sort((a, b) => Locator.Compare(a.m81(), b.m81()));
            int max = 0;
            foreach (var c in list)
            {
                max = Math.Max(max, c.m81().Length);
            }
            lock (f)
            {
                f.BeginWrite(p1.Socket.SourceAddress, max);
                try
                {
                    foreach (var c in list)
                    {
                        c.m474(null).m72(this);
                    }
                }
                finally
                {
                    f.EndWrite();
                }
            }
        }

        public bool m463(Locator p1)
        {
            lock (f)
            {
                if (p1.Position + p1.Length > f.Length)
                {
                    f.SetLength(p1.Position + p1.Length);
                }
            }
            return true;
        }

        public void Dispose()
        {
            f = DisposeTool.Dispose(f);
        }
    }

    internal sealed class StartupConfiguration : C256
    {
        /// <summary>
        /// An empty file counts as new, as a truncated side file does.
        /// </summary>
        public readonly bool IsFirstLaunch;

        private StartupConfiguration(IBStream stream, int readers) : base(stream, readers)
        {
            IsFirstLaunch = stream.Length == 0;
        }

        public static StartupConfiguration Load(DatabaseConfig config, string name, IBoxRecycler recycler)
        {
            return new StartupConfiguration(config.CreateStream(name, StreamAccess.ReadWrite), config.ReadStreamCount);
        }
    }

    /// <summary>
    /// Runs flushes one at a time; after Dispose nothing more is flushed.
    /// </summary>
    internal sealed class C158 : IDisposable
    {
        private bool closed;

        public Func<CubeArea> m55(Func<CubeArea> p1)
        {
            return delegate()
            {
                lock (this)
                {
                    return closed ? null : p1();
                }
            };
        }

        public void Dispose()
        {
            lock (this)
            {
                closed = true;
            }
        }
    }

    internal sealed class C177
    {
        public static T[] m347<T>(T[] p1, T[] p2)
        {
            var a = new T[p1.Length + p2.Length];
            Array.Copy(p1, a, p1.Length);
            Array.Copy(p2, 0, a, p1.Length, p2.Length);
            return a;
        }

        public static T[] m346<T>(T[] p1, int p2)
        {
            var a = new T[p1.Length - p2];
            Array.Copy(p1, p2, a, 0, a.Length);
            return a;
        }
    }

    internal sealed class C62
    {
        /// <summary>
        /// Space is handed out in 16-byte steps.
        /// </summary>
        public static int m172(int p1)
        {
            return Math.Max(16, (p1 + 15) & ~15);
        }

        /// <summary>
        /// Room to grow: a quarter more, so small updates stay in place.
        /// </summary>
        public static int m173(int p1)
        {
            return m172(p1 + p1 / 4 + 8);
        }
    }

    internal enum NType
    {
        Null = 0,
        Bool = 1,
        Byte = 2,
        Short = 3,
        Int = 4,
        Long = 5,
        Float = 6,
        Double = 7,
        String = 8,
        DateTime = 9,
        Guid = 10,
        Bytes = 11,
        Char = 12,
        Decimal = 13,
        Array = 14,
    }
}
