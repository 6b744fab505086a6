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
    internal class C263 : IWriteTarget, IRecordWriter
    {
        private readonly Locator f;
        private IPayload payload;
        private IRecordWriter writer;
        private byte[] bytes;
        internal bool f645;
        internal bool f646;
        internal C266 f647;

        public C263(Locator p1, IRecordWriter p2)
        {
            f = p1;
            writer = p2;
        }

        public C263(Locator p1, IPayload p2)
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

        public void m472(IPayload p1)
        {
            payload = p1;
            writer = null;
            bytes = null;
        }

        public virtual IPayload m473(IPayloadLoader p1)
        {
            return payload ?? p1.Load(this);
        }

        public virtual IRecordWriter m474(ByteBuffer p1)
        {
            if (payload != null)
            {
                writer = payload.CreateWriter(this, p1);
            }
            return writer ?? this;
        }

        public virtual void WriteTo(IWriteTarget target)
        {
            var b = m28();
            target.Write(f.Position, b, 0, Math.Min(b.Length, f.Length));
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            Buffer.BlockCopy(buffer, offset, m28(), (int)(position - f.Position), count);
        }
    }

    /// <summary>
    /// A deleted record: its space is cleared when written, and reading it is an error.
    /// </summary>
    internal sealed class C264 : C263
    {
        public C264(Locator p1) : base(p1, (IRecordWriter)null)
        {
        }

        public override IPayload m473(IPayloadLoader p1)
        {
            return ExceptionHelper.Throw<IPayload>("Deleted " + m81().Position);
        }

        public override IRecordWriter m474(ByteBuffer p1)
        {
            return this;
        }

        public override void WriteTo(IWriteTarget target)
        {
            target.Write(m81().Position, new byte[m81().Length], 0, m81().Length);
        }
    }

    /// <summary>
    /// What an older snapshot sees at a place that was allocated after it began: nothing.
    /// </summary>
    internal sealed class C265 : C263
    {
        public C265(Locator p1) : base(p1, (IRecordWriter)null)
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

    internal sealed class EmptyPayload
    {
        internal static readonly IPayload Instance = new C276.C277(new byte[0]);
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

    internal sealed class CubeAreas
    {
        /// <summary>
        /// Later batches win where two write the same place.
        /// </summary>
        public static CubeArea Merge(CubeArea[] areas)
        {
            var merged = new CubeArea(areas[0].Socket);
            foreach (var b in areas)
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
    internal class C256 : IDisposable, IWriteTarget, IReadSource
    {
        protected IBStream f;
        private readonly int readers;

        protected C256(IBStream p1, int p2)
        {
            f = p1;
            readers = Math.Max(1, p2);
        }

        public IReadSource[] m464()
        {
            var a = new IReadSource[readers];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = this;
            }
            return a;
        }

        public int Read(long position, byte[] buffer, int offset, int count)
        {
            lock (f)
            {
                return f.Read(position, buffer, offset, count);
            }
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            f.Write(position, buffer, offset, count);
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
                        c.m474(null).WriteTo(this);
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
    internal sealed class FlushGate : IDisposable
    {
        private bool closed;

        public Func<CubeArea> Guard(Func<CubeArea> flush)
        {
            return delegate()
            {
                lock (this)
                {
                    return closed ? null : flush();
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

    internal sealed class ArrayTool
    {
        public static T[] Append<T>(T[] first, T[] second)
        {
            var a = new T[first.Length + second.Length];
            Array.Copy(first, a, first.Length);
            Array.Copy(second, 0, a, first.Length, second.Length);
            return a;
        }

        public static T[] RemoveFirst<T>(T[] array, int count)
        {
            var a = new T[array.Length - count];
            Array.Copy(array, count, a, 0, a.Length);
            return a;
        }
    }

    internal sealed class RecordSize
    {
        /// <summary>
        /// Space is handed out in 16-byte steps.
        /// </summary>
        public static int Align(int length)
        {
            return Math.Max(16, (length + 15) & ~15);
        }

        /// <summary>
        /// Room to grow: a quarter more, so small updates stay in place.
        /// </summary>
        public static int WithRoom(int length)
        {
            return Align(length + length / 4 + 8);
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
