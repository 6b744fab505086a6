/*
 * Keeps track of where records sit in the store file, caches them and writes batches of them back.
 * A Locator names a place as position and length; RecordEntry and its subclasses hold what belongs
 * at a place, either bytes, a payload or a deletion. RecordCache holds entries between flushes,
 * and CubeArea collects a transaction's entries by Locator; CubeAreas.Merge joins batches before
 * StoreFile.WriteBatch writes them in position order under the stream lock. FlushGate serializes
 * flushes and stops them once disposed, and RecordSize sets how much space a record is given.
 */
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

        /// <summary>
        /// Orders by position, then by length where positions match; WriteBatch sorts with this.
        /// </summary>
        internal static readonly Comparison<Locator> Compare = (a, b) => a.Position != b.Position ? a.Position.CompareTo(b.Position) : a.Length.CompareTo(b.Length);

        /// <summary>
        /// Position 0 never holds a record, so (0, 0) can mean no place; IsEmpty tests for exactly
        /// this pair.
        /// </summary>
        public static readonly Locator Empty = new Locator(0, 0);

        /// <summary>
        /// A place beyond any real file position.
        /// </summary>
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
            // Combines both parts used by Equals, so locators that are Equal hash alike.
            return Position.GetHashCode() ^ Length;
        }
    }

    /// <summary>
    /// One record in the cache or in a pending batch: its place, its payload and its state.
    /// </summary>
    internal class RecordEntry : IWriteTarget, IRecordWriter
    {
        private readonly Locator locator;
        private IPayload payload;
        private IRecordWriter writer;
        private byte[] bytes;
        internal bool written;
        internal bool loadedByHost;
        internal RecordState state;

        public RecordEntry(Locator locator, IRecordWriter writer)
        {
            this.locator = locator;
            this.writer = writer;
        }

        public RecordEntry(Locator locator, IPayload payload)
        {
            this.locator = locator;
            this.payload = payload;
        }

        public Locator GetLocator()
        {
            return locator;
        }

        public byte[] GetBytes()
        {
            if (bytes == null)
            {
                var c = payload as RawStore.BytesPayload;
                // Built once and cached until SetPayload. A BytesPayload supplies its own bytes;
                // otherwise a zero-filled array the size of the place is used, with a negative
                // length treated as 0.
                bytes = c != null ? c.GetBytes() : new byte[Math.Max(0, locator.Length)];
            }
            return bytes;
        }

        public void SetPayload(IPayload next)
        {
            // Clearing the writer and cached bytes makes later reads and writes use the new
            // payload.
            payload = next;
            writer = null;
            bytes = null;
        }

        public virtual IPayload GetPayload(IPayloadLoader loader)
        {
            // Loads from the file only when no payload is held.
            return payload ?? loader.Load(this);
        }

        public virtual IRecordWriter GetWriter(ByteBuffer buffer)
        {
            if (payload != null)
            {
                // A fresh writer is created on each call, so it reflects the current payload; with
                // no payload, the writer from the constructor or this entry itself is used.
                writer = payload.CreateWriter(this, buffer);
            }
            return writer ?? this;
        }

        public virtual void WriteTo(IWriteTarget target)
        {
            var b = GetBytes();
            // Never writes past the reserved length, even if the bytes are longer.
            target.Write(locator.Position, b, 0, Math.Min(b.Length, locator.Length));
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            // Target offsets are file positions, so they are shifted into this entry's bytes: for
            // a record at 4096, a write at 4112 lands at index 16.
            Buffer.BlockCopy(buffer, offset, GetBytes(), (int)(position - locator.Position), count);
        }
    }

    /// <summary>
    /// A deleted record: its space is cleared when written, and reading it is an error.
    /// </summary>
    internal sealed class DeletedRecord : RecordEntry
    {
        public DeletedRecord(Locator locator) : base(locator, (IRecordWriter)null)
        {
        }

        public override IPayload GetPayload(IPayloadLoader loader)
        {
            return ExceptionHelper.Throw<IPayload>("Deleted " + GetLocator().Position);
        }

        public override IRecordWriter GetWriter(ByteBuffer buffer)
        {
            return this;
        }

        public override void WriteTo(IWriteTarget target)
        {
            // Overwrites the whole place with zeros.
            target.Write(GetLocator().Position, new byte[GetLocator().Length], 0, GetLocator().Length);
        }
    }

    /// <summary>
    /// What an older snapshot sees at a place that was allocated after it began: nothing.
    /// </summary>
    internal sealed class AbsentRecord : RecordEntry
    {
        public AbsentRecord(Locator locator) : base(locator, (IRecordWriter)null)
        {
        }
    }

    internal class RecordState
    {
        /// <summary>
        /// States are compared by reference; Allocated, Reused and Appended share the
        /// AllocatedState subclass so a type test finds all three.
        /// </summary>
        internal static readonly RecordState Loaded = new RecordState();
        internal static readonly RecordState Superseded = new RecordState();
        internal static readonly RecordState Deleted = new RecordState();
        internal static readonly RecordState Updated = new RecordState();
        internal static readonly RecordState Allocated = new AllocatedState();
        internal static readonly RecordState Reused = new AllocatedState();
        internal static readonly RecordState Appended = new AllocatedState();
    }

    /// <summary>
    /// States of records allocated by the transaction itself.
    /// </summary>
    internal sealed class AllocatedState : RecordState
    {
    }

    internal sealed class EmptyPayload
    {
        /// <summary>
        /// One shared zero-length payload.
        /// </summary>
        internal static readonly IPayload Instance = new RawStore.BytesPayload(new byte[0]);
    }

    /// <summary>
    /// The record cache. Pinned while batches wait for their flush; once unpinned and over its
    /// capacity it is emptied.
    /// </summary>
    internal sealed class RecordCache : IPerformanceSource
    {
        private readonly long capacity;
        private readonly Dictionary<Locator, RecordEntry> map = new Dictionary<Locator, RecordEntry>();
        private readonly List<PerformanceHandler> handlers = new List<PerformanceHandler>();
        /// <summary>
        /// Sum of the lengths of cached places, counted once per Locator.
        /// </summary>
        private long size;
        private int pins;

        public RecordCache(long capacity)
        {
            this.capacity = capacity;
        }

        public void Pin()
        {
            pins++;
        }

        public void Unpin(int count)
        {
            // The cache is only emptied when no pins remain and size exceeds capacity. Handlers
            // get the entry count and size as they were before clearing.
            pins -= count;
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

        public RecordEntry Get(Locator locator)
        {
            RecordEntry c;
            map.TryGetValue(locator, out c);
            return c;
        }

        public RecordEntry GetOrAdd(Locator locator, RecordEntry record)
        {
            RecordEntry c;
            if (map.TryGetValue(locator, out c))
            {
                return c;
            }
            // Only a new entry adds its length; when an entry exists it is returned and the given
            // record is dropped, so callers share one entry per place.
            map.Add(locator, record);
            size += locator.Length;
            return record;
        }

        public void Put(Locator locator, RecordEntry record)
        {
            // Replacing an entry keeps size unchanged, since the place was counted when first
            // added.
            if (!map.ContainsKey(locator))
            {
                size += locator.Length;
            }
            map[locator] = record;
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
        internal readonly Dictionary<Locator, RecordEntry> Records = new Dictionary<Locator, RecordEntry>();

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
            // Needs at least one area and takes its socket. Flushed, ErrorMessage and the cache
            // fields start empty in the result.
            var merged = new CubeArea(areas[0].Socket);
            foreach (var b in areas)
            {
                foreach (var kv in b.Records)
                {
                    merged.Records[kv.Key] = kv.Value;
                }
                // The merge counts as metadata-changing if any input batch was.
                merged.MetadataChanged |= b.MetadataChanged;
            }
            return merged;
        }
    }

    /// <summary>
    /// The open file: read slots for the cache and the batch writer.
    /// </summary>
    internal class StoreFile : IDisposable, IWriteTarget, IReadSource
    {
        protected IBStream stream;
        private readonly int readers;

        protected StoreFile(IBStream stream, int readerCount)
        {
            this.stream = stream;
            // At least one reader slot, even for zero or negative counts.
            readers = Math.Max(1, readerCount);
        }

        public IReadSource[] GetReaders()
        {
            // Every slot is this same object, and Read locks the stream, so reads through
            // different slots still run one at a time.
            var a = new IReadSource[readers];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = this;
            }
            return a;
        }

        public int Read(long position, byte[] buffer, int offset, int count)
        {
            lock (stream)
            {
                return stream.Read(position, buffer, offset, count);
            }
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            // Takes no lock itself; WriteBatch calls it while already holding the stream lock.
            stream.Write(position, buffer, offset, count);
        }

        public void WriteBatch(CubeArea batch)
        {
            var list = new List<RecordEntry>(batch.Records.Values);
            // Writes go out in file order.
            list.Sort((a, b) => Locator.Compare(a.GetLocator(), b.GetLocator()));
            int max = 0;
            foreach (var c in list)
            {
                max = Math.Max(max, c.GetLocator().Length);
            }
            lock (stream)
            {
                // Opens the write with the batch socket's source address and the largest record
                // length; EndWrite in the finally closes it even if a record fails to write.
                stream.BeginWrite(batch.Socket.SourceAddress, max);
                try
                {
                    foreach (var c in list)
                    {
                        c.GetWriter(null).WriteTo(this);
                    }
                }
                finally
                {
                    stream.EndWrite();
                }
            }
        }

        public bool Reserve(Locator locator)
        {
            lock (stream)
            {
                // Only extends the stream to cover the place, never shortens it; the result is
                // true in every case.
                if (locator.Position + locator.Length > stream.Length)
                {
                    stream.SetLength(locator.Position + locator.Length);
                }
            }
            return true;
        }

        public void Dispose()
        {
            stream = DisposeTool.Dispose(stream);
        }
    }

    internal sealed class StartupConfiguration : StoreFile
    {
        /// <summary>
        /// An empty file counts as new, as a truncated side file does.
        /// </summary>
        public readonly bool IsFirstLaunch;

        private StartupConfiguration(IBStream stream, int readers) : base(stream, readers)
        {
            // Decided from the stream length when opened: a stream with length 0 counts as new.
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
                // Locking this instance runs guarded flushes one at a time and makes Dispose wait
                // for a running flush; once closed the wrapper returns null without calling flush.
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
            // count must not exceed array.Length; the result holds the remaining elements in
            // order.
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
            // Rounds up to a multiple of 16 with a minimum of 16: 0 gives 16, 17 gives 32.
            return Math.Max(16, (length + 15) & ~15);
        }

        /// <summary>
        /// Room to grow: a quarter more, so small updates stay in place.
        /// </summary>
        public static int WithRoom(int length)
        {
            // Adds a quarter plus 8 bytes before aligning: 100 becomes 133, then 144.
            return Align(length + length / 4 + 8);
        }
    }

    /// <summary>
    /// Same numbers as Codec's tag constants, one member per tag.
    /// </summary>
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
