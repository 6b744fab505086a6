/*
 * Stores a database file's header, counters, table list and per-table primary key indexes, and
 * lets each transaction read and change keys in isolation. HeaderSystem keeps the header at
 * position 0. IncrementSystem hands out file space from a running tail and keeps numbered
 * counters. TableSystem finds the table list and each index blob through fixed 16-byte pointer
 * records, and stages table changes per transaction until Publish. IndexTable gives a transaction
 * the committed keys plus its own staged changes. At commit, Check merges those changes into the
 * latest committed keys and writes the new blob, and the shared in-memory index is switched only
 * through Session.OnValidated, after every check has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// Builds the index view a session works through; StorageMetadata.GetIndexCreator returns one
    /// per table.
    /// </summary>
    internal delegate I IndexCreator<S, I>(S session);

    /// <summary>
    /// Pairs a stored location with the key it was found under; the constructor is protected, so
    /// instances come only from subclasses.
    /// </summary>
    internal class UpdateRecord
    {
        protected readonly Locator locator;
        protected readonly object key;

        protected UpdateRecord(Locator locator, object key)
        {
            this.locator = locator;
            this.key = key;
        }

        public Locator GetLocation()
        {
            return locator;
        }

        public object GetKey()
        {
            return key;
        }
    }

    /// <summary>
    /// Instances come only from Create; GetLocator returns the same locator as GetLocation.
    /// </summary>
    internal sealed class Record : UpdateRecord
    {
        private Record(Locator locator, object key) : base(locator, key)
        {
        }

        public static Record Create(Locator locator, object key)
        {
            return new Record(locator, key);
        }

        public Locator GetLocator()
        {
            return locator;
        }

        /// <summary>
        /// Deserializes the value at the locator with the serializer for V. When the value is an
        /// LLocal, its entity is stamped with the index's name and this record's key, so it carries
        /// where it came from.
        /// </summary>
        public V GetValue<V>(IndexTable index, bool copy) where V : class, new()
        {
            V value = index.Store.Read<V>(locator);
            var local = value as LLocal;
            if (local != null)
            {
                local.Entity.TableName = index.GetName();
                local.Entity.Key = key;
            }
            return value;
        }

        /// <summary>
        /// Returns the stored bytes at the locator as they are, without deserializing.
        /// </summary>
        public byte[] GetBytes(IndexTable index)
        {
            return index.Store.Bytes(locator);
        }
    }

    /// <summary>
    /// Keyed by table name, so Put replaces any table that already has the same name.
    /// </summary>
    internal class Metadata : Dictionary<string, Table>
    {
        public Metadata()
        {
        }

        public Metadata(IDictionary<string, Table> tables) : base(tables)
        {
        }

        public void Put(Table table)
        {
            this[table.Name] = table;
        }

        /// <summary>
        /// A '$' name holds keys only: its rows have no stored value.
        /// </summary>
        public static bool IsVirtual(string tableName)
        {
            // The length test keeps an empty name from being indexed; "$tags" is virtual, "tags"
            // is not.
            return tableName.Length > 0 && tableName[0] == '$';
        }
    }

    /// <summary>
    /// Ties a metadata snapshot to its TableSystem so that index views can reach the shared
    /// per-table index state.
    /// </summary>
    internal sealed class StorageMetadata : Metadata
    {
        private readonly TableSystem owner;

        public StorageMetadata(TableSystem owner, IDictionary<string, Table> tables) : base(tables)
        {
            this.owner = owner;
        }

        /// <summary>
        /// A table's primary index carries the table's name.
        /// </summary>
        public IndexCreator<StorageArea.Session, IndexTable> GetIndexCreator(string indexName)
        {
            // An unknown name yields null rather than an exception, so callers must test the
            // result.
            Table table;
            if (!TryGetValue(indexName, out table))
            {
                return null;
            }
            // The lambda keeps the Table found in this snapshot, even if a later Publish replaces
            // the metadata.
            return session => new IndexTable(owner, table, session);
        }
    }

    /// <summary>
    /// Describes a table by its key field names and a parallel array of key type tags; only a
    /// primary index exists.
    /// </summary>
    internal class Table : IEquatable<Table>
    {
        public readonly string Name;
        public readonly string[] Keys;
        public readonly byte[] KeyTypes;
        public object AutoIncrement;
        /// <summary>
        /// Locates the pointer record of this table's index blob; it is set by
        /// TableSystem.CreateTable or when the table list is read back.
        /// </summary>
        internal Locator IndexRoot = Locator.Empty;
        private readonly TableIndex primary;

        public Table(string name, string[] keys, byte[] keyTypes)
        {
            Name = name;
            Keys = keys;
            KeyTypes = keyTypes;
            primary = new TableIndex(name, true);
        }

        public TableIndex PrimaryIndex()
        {
            return primary;
        }

        public TableIndex[] Indexes()
        {
            // Builds a new one-element array on every call.
            return new TableIndex[] { primary };
        }

        /// <summary>
        /// Equal when name, key fields and key types agree; where the index is stored does not count.
        /// </summary>
        public bool Equals(Table other)
        {
            // AutoIncrement and IndexRoot are ignored, and both key arrays must be non-null for
            // SequenceEqual. Hashing on Name alone stays consistent with this, because equal
            // tables share a name.
            return other != null && Name == other.Name && Keys.SequenceEqual(other.Keys) && KeyTypes.SequenceEqual(other.KeyTypes);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Table);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    internal sealed class TableIndex
    {
        public readonly string Name;
        private readonly bool primary;

        public TableIndex(string name, bool primary)
        {
            Name = name;
            this.primary = primary;
        }

        public bool IsPrimary()
        {
            return primary;
        }

        public bool AlwaysUpdate()
        {
            // Only a non-primary index reports that it always updates.
            return !primary;
        }
    }

    /// <summary>
    /// Owns the storage engine and opens a Session over one engine transaction for each Begin.
    /// </summary>
    internal sealed class StorageArea : IDisposable
    {
        public delegate EResultCode Validator();

        private StorageEngine engine;
        private readonly Database db;

        public StorageArea(StartupConfiguration startup, Database db)
        {
            this.db = db;
            engine = new StorageEngine(startup, db);
        }

        public Session Begin(Socket socket)
        {
            return new Session(engine.Begin(socket), db);
        }

        public void Dispose()
        {
            engine = DisposeTool.Dispose(engine);
        }

        /// <summary>
        /// Wraps a single engine transaction; Store reads and writes through that transaction's raw
        /// store.
        /// </summary>
        internal sealed class Session : IDisposable
        {
            internal StorageEngine.Transaction transaction;
            private readonly Database db;
            public readonly Store Store;
            /// <summary>
            /// Created on first registration and stays null when nothing registers.
            /// </summary>
            private List<Action> validated;

            public Session(StorageEngine.Transaction transaction, Database db)
            {
                this.transaction = transaction;
                this.db = db;
                Store = new Store(transaction.store);
            }

            public Socket Socket
            {
                get { return transaction.socket; }
            }

            public IncrementSystem IncrementTable
            {
                get { return db.GetIncrements(); }
            }

            public bool IncrementChanged
            {
                // Write-only; the value goes straight to the transaction's incrementChanged flag.
                set { transaction.incrementChanged = value; }
            }

            public CubeArea CreateArea()
            {
                return transaction.CreateArea();
            }

            /// <summary>
            /// Runs after every check of a commit has passed, still inside the engine's commit lock.
            /// </summary>
            internal void OnValidated(Action action)
            {
                if (validated == null)
                {
                    validated = new List<Action>();
                }
                validated.Add(action);
            }

            public EResultCode Commit(CubeArea area, Validator validator, Callback callback)
            {
                // With a validator, the wrapper runs the registered actions only when the
                // validator returns Successful, and then returns its code unchanged. Without a
                // validator no wrapper is built, so this method runs none of the registered
                // actions.
                Validator check = null;
                if (validator != null)
                {
                    check = delegate()
                    {
                        EResultCode code = validator();
                        if (code == EResultCode.Successful && validated != null)
                        {
                            foreach (var action in validated)
                            {
                                action();
                            }
                        }
                        return code;
                    };
                }
                return transaction.Commit(area, check, callback);
            }

            public void Dispose()
            {
                transaction = DisposeTool.Dispose(transaction);
            }
        }
    }

    /// <summary>
    /// A thin layer over RawStore; typed reads pick their serializer from SerializerFactory.
    /// </summary>
    internal sealed class Store
    {
        internal readonly RawStore Raw;

        public Store(RawStore raw)
        {
            Raw = raw;
        }

        public Locator Insert<V>(V value, Serializer<V> serializer, IncrementInfo increment, int length) where V : class
        {
            return Raw.Insert<V>(value, serializer, increment, length);
        }

        public Locator Update<V>(Locator locator, V value, Serializer<V> serializer, IncrementInfo increment) where V : class
        {
            return Raw.Update<V>(locator, value, serializer, increment);
        }

        public void Delete(Locator locator)
        {
            Raw.Delete(locator);
        }

        /// <summary>
        /// Reads the locator itself and does not touch the store.
        /// </summary>
        public long GetPosition(Locator locator)
        {
            return locator.Position;
        }

        internal V Read<V>(Locator locator) where V : class
        {
            return Raw.Read<V>(locator, SerializerFactory.Get<V>());
        }

        internal byte[] Bytes(Locator locator)
        {
            return Raw.GetBytes(locator);
        }
    }

    /// <summary>
    /// The file header at position 0: roots of the counters and the table list, and the creator.
    /// Also keeps the freed places for reuse while the file is open.
    /// </summary>
    internal sealed class HeaderSystem : IDisposable
    {
        /// <summary>
        /// The header is a fixed 128-byte record, and IncrementSystem.Reset starts its tail here,
        /// so the first allocation comes right after the header.
        /// </summary>
        public const int Length = 128;
        /// <summary>
        /// Written first by Save and checked first by Load.
        /// </summary>
        private const int Magic = 0x31584E4C;
        /// <summary>
        /// The header's own location: position 0, Length bytes.
        /// </summary>
        private static readonly Locator At = new Locator(0, Length);
        private Header header;
        /// <summary>
        /// Freed places are matched only on exact length, and this list is emptied by Dispose.
        /// </summary>
        private readonly List<Locator> free = new List<Locator>();

        internal sealed class Header
        {
            /// <summary>
            /// Starts true so that a newly created header is written at the next commit; Load
            /// clears it.
            /// </summary>
            internal bool dirty = true;
            public readonly string Creator;
            private Locator incrementRoot = Locator.Empty;
            private Locator tableRoot = Locator.Empty;
            private Locator reserved = Locator.Empty;

            public Header(string creator)
            {
                Creator = creator;
            }

            /// <summary>
            /// Each setter marks the header dirty so the next committing Save writes it.
            /// </summary>
            public Locator IncrementRoot
            {
                get { return incrementRoot; }
                set { incrementRoot = value; dirty = true; }
            }

            public Locator TableRoot
            {
                get { return tableRoot; }
                set { tableRoot = value; dirty = true; }
            }

            public Locator Reserved
            {
                get { return reserved; }
                set { reserved = value; dirty = true; }
            }
        }

        /// <summary>
        /// Builds the header in memory only; nothing reaches the file until a committing Save.
        /// </summary>
        public Header Create(StorageArea.Session session, string creator)
        {
            header = new Header(creator);
            return header;
        }

        public Header Load(StorageArea.Session session)
        {
            // Reads the layout Save writes: an int magic value, the length-prefixed creator, then
            // three 12-byte locators.
            var r = new BinaryReader(new MemoryStream(session.Store.Bytes(At)));
            if (r.ReadInt32() != Magic)
            {
                // A file that does not start with the magic value is rejected through
                // WrongDatabaseType.
                LogMessage.WrongDatabaseType.Throw(GlobalDatabaseConfig.C.lanlaNix, session.Socket.SourceAddress);
            }
            var h = new Header(r.ReadString());
            h.IncrementRoot = ReadLocator(r);
            h.TableRoot = ReadLocator(r);
            h.Reserved = ReadLocator(r);
            // The property setters marked the header dirty, so the flag is cleared to show it
            // matches the file.
            h.dirty = false;
            header = h;
            return h;
        }

        internal static Locator ReadLocator(BinaryReader r)
        {
            // Each locator is 12 bytes, an 8-byte position followed by a 4-byte length, in the
            // order WriteLocator uses.
            long position = r.ReadInt64();
            return Locator.Create(position, r.ReadInt32());
        }

        internal static void WriteLocator(BinaryWriter w, Locator l)
        {
            w.Write(l.Position);
            w.Write(l.Length);
        }

        /// <summary>
        /// Called while a commit writes its batch: a changed header joins the batch.
        /// </summary>
        public void Save(StorageEngine.Transaction transaction, bool commit, Dictionary<Locator, RecordEntry> records)
        {
            // Does nothing outside a commit, before any Create or Load, or when no field changed
            // since the last write or load.
            if (!commit || header == null || !header.dirty)
            {
                return;
            }
            // Cleared before writing, so a setter running after this point marks the header dirty
            // again for a later commit.
            header.dirty = false;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Magic);
            w.Write(header.Creator);
            WriteLocator(w, header.IncrementRoot);
            WriteLocator(w, header.TableRoot);
            WriteLocator(w, header.Reserved);
            w.Flush();
            byte[] bytes = ms.ToArray();
            RecordEntry pending;
            // When the batch already holds an entry for the header's location, its payload is
            // replaced so the batch keeps one write for it.
            if (records.TryGetValue(At, out pending))
            {
                pending.SetPayload(new RawStore.BytesPayload(bytes));
                return;
            }
            transaction.store.UpdateBytes(At, bytes, 0, bytes.Length);
        }

        public Locator TakeFree(int length)
        {
            // Takes the first freed place of exactly the requested length. For example, with free
            // lengths 16 and 64, a request for 32 returns Locator.Empty and a request for 64
            // removes and returns that place.
            lock (free)
            {
                int i = free.FindIndex(c => c.Length == length);
                if (i < 0)
                {
                    return Locator.Empty;
                }
                var c72 = free[i];
                free.RemoveAt(i);
                return c72;
            }
        }

        public void AddFree(List<Locator> freed)
        {
            // Appends as given; duplicates are not filtered.
            lock (free)
            {
                free.AddRange(freed);
            }
        }

        public void Dispose()
        {
            header = null;
            free.Clear();
        }
    }

    /// <summary>
    /// Counters kept in one fixed record: the end of the used file, and numbered slots (255 is the
    /// commit revision).
    /// </summary>
    internal sealed class IncrementSystem
    {
        public const int AutoSlot = 0;
        private const int Slots = 256;
        /// <summary>
        /// 8 + 256 * 8 = 2056 bytes: the tail first, then the slots in order.
        /// </summary>
        private const int Length = 8 + Slots * 8;
        private long tail;
        private readonly long[] slots = new long[Slots];
        private Locator root;
        private bool dirty;

        public void Reset()
        {
            // Restarts the tail just after the header and zeroes every slot, as for a new file,
            // and marks the counters dirty.
            lock (slots)
            {
                tail = HeaderSystem.Length;
                Array.Clear(slots, 0, Slots);
                dirty = true;
            }
        }

        public Locator Create(StorageArea.Session session)
        {
            // Reserves the counters' own record from the tail; after Reset this is position 128,
            // length 2056, leaving the tail at 2184. The bytes are written by Save.
            root = Allocate(Length);
            return root;
        }

        public long Load(StorageArea.Session session, Locator locator)
        {
            root = locator;
            byte[] bytes = session.Store.Bytes(locator);
            lock (slots)
            {
                // Reads the same layout Save writes: the tail at offset 0, then slot i at offset 8
                // + i * 8.
                tail = BitConverter.ToInt64(bytes, 0);
                for (int i = 0; i < Slots; i++)
                {
                    slots[i] = BitConverter.ToInt64(bytes, 8 + i * 8);
                }
                dirty = false;
                // Returns slot 255, the commit revision.
                return slots[255];
            }
        }

        public long Add(int slot, int delta)
        {
            lock (slots)
            {
                dirty = true;
                // Returns the new value: slot 0 at 5 with delta 1 becomes 6. A slot outside 0 to
                // 255 throws IndexOutOfRangeException.
                return slots[slot] += delta;
            }
        }

        /// <summary>
        /// Takes length bytes from the end of the used file.
        /// </summary>
        public Locator Allocate(int length)
        {
            lock (slots)
            {
                // Space is only ever taken from the end: with the tail at 2184, Allocate(16)
                // returns (2184, 16) and moves the tail to 2200. Freed places are not reused here.
                var at = new Locator(tail, length);
                tail += length;
                dirty = true;
                return at;
            }
        }

        /// <summary>
        /// Adds the counters to the committing batch when they changed.
        /// </summary>
        public void Save(StorageEngine.Transaction transaction)
        {
            byte[] bytes;
            lock (slots)
            {
                // Nothing is written when nothing changed or before Create or Load has set root.
                if (!dirty || root == null)
                {
                    return;
                }
                dirty = false;
                // The bytes are built inside the lock as a consistent snapshot and written outside
                // it. A change after the snapshot sets dirty again for the next Save.
                bytes = new byte[Length];
                BitConverter.GetBytes(tail).CopyTo(bytes, 0);
                for (int i = 0; i < Slots; i++)
                {
                    BitConverter.GetBytes(slots[i]).CopyTo(bytes, 8 + i * 8);
                }
            }
            transaction.store.UpdateBytes(root, bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// The table list and each table's key index. The header points at a fixed pointer record,
    /// which points at the list; each table has a pointer record to its index. Table changes are
    /// staged per transaction and published after its commit.
    /// </summary>
    internal sealed class TableSystem
    {
        /// <summary>
        /// A pointer record holds an 8-byte position and a 4-byte length in its first 12 bytes; the
        /// rest stays zero.
        /// </summary>
        private const int PointerLength = 16;
        /// <summary>
        /// The published snapshot, which each transaction copies on its first table change.
        /// </summary>
        private StorageMetadata metadata;
        private Locator root;
        /// <summary>
        /// Where the table list blob is, as of the last Load or Publish.
        /// </summary>
        private Locator listAt = Locator.Empty;
        /// <summary>
        /// Each transaction's private copy of the tables, held until Publish removes it.
        /// </summary>
        private readonly Dictionary<StorageEngine.Transaction, Stage> staged = new Dictionary<StorageEngine.Transaction, Stage>();
        /// <summary>
        /// Loaded indexes by table name, shared by all sessions; Publish empties it.
        /// </summary>
        private readonly Dictionary<string, IndexState> indexes = new Dictionary<string, IndexState>();

        private sealed class Stage
        {
            public Metadata Tables;
            public Locator ListAt;
        }

        internal sealed class IndexState
        {
            public SortedDictionary<object, Locator> Current;
            public Locator Blob;
            public Locator Pointer;
        }

        public void Init()
        {
            // For a new file: an empty snapshot, with no reads or writes.
            metadata = new StorageMetadata(this, new Metadata());
        }

        public Locator Create(StorageArea.Session session)
        {
            // Inserts a zeroed pointer record for the table list; SaveTables later points it at
            // the list.
            root = session.Store.Raw.InsertBytes(PointerLength, new byte[PointerLength], 0, PointerLength);
            return root;
        }

        public void Load(StorageArea.Session session, Locator locator)
        {
            root = locator;
            // Follows the root pointer record to the list blob, then reads the tables from it.
            listAt = ReadPointer(session, root);
            metadata = new StorageMetadata(this, ReadTables(session, listAt));
        }

        public StorageMetadata GetMetadata()
        {
            return metadata;
        }

        public object Dump(StorageArea.Session session)
        {
            // Reads through the root pointer on every call, so it shows what is stored, not the
            // published snapshot.
            return ReadTables(session, ReadPointer(session, root));
        }

        public void CreateTable(StorageArea.Session session, string tableName, Table table)
        {
            Stage stage = StageOf(session);
            // The stored copy takes tableName as its name, whatever table.Name holds, and gets its
            // own zeroed pointer record for its index.
            var stored = new Table(tableName, table.Keys, table.KeyTypes);
            stored.IndexRoot = session.Store.Raw.InsertBytes(PointerLength, new byte[PointerLength], 0, PointerLength);
            // A table already staged under this name is replaced, and the whole list is rewritten.
            stage.Tables[tableName] = stored;
            SaveTables(session, stage);
        }

        public void DropTable(StorageArea.Session session, string tableName)
        {
            Stage stage = StageOf(session);
            Table table;
            // Only a table present in this transaction's stage is dropped; an unknown name changes
            // nothing.
            if (stage.Tables.TryGetValue(tableName, out table))
            {
                Locator pointer = table.IndexRoot;
                Locator blob = ReadPointer(session, pointer);
                // The index blob is deleted only when one was saved; the pointer record is always
                // deleted.
                if (!blob.IsEmpty())
                {
                    session.Store.Raw.Delete(blob);
                }
                session.Store.Raw.Delete(pointer);
                stage.Tables.Remove(tableName);
                SaveTables(session, stage);
            }
        }

        /// <summary>
        /// Publishes the tables staged by the committed transaction.
        /// </summary>
        public void Publish(StorageEngine.Transaction transaction)
        {
            Stage stage;
            lock (staged)
            {
                if (!staged.TryGetValue(transaction, out stage))
                {
                    return;
                }
                // The stage is taken out under the lock, so a transaction is published at most
                // once.
                staged.Remove(transaction);
            }
            lock (indexes)
            {
                // Cached index states are discarded because tables may now point elsewhere;
                // IndexOf reloads them. Index views built earlier keep the state they already
                // hold.
                indexes.Clear();
            }
            listAt = stage.ListAt;
            metadata = new StorageMetadata(this, stage.Tables);
        }

        private Stage StageOf(StorageArea.Session session)
        {
            lock (staged)
            {
                Stage stage;
                if (!staged.TryGetValue(session.transaction, out stage))
                {
                    // The first change in a transaction copies the published tables and list
                    // location. The dictionary is new, but the Table objects in it are shared.
                    stage = new Stage { Tables = new Metadata(metadata), ListAt = listAt };
                    staged.Add(session.transaction, stage);
                }
                return stage;
            }
        }

        private void SaveTables(StorageArea.Session session, Stage stage)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Layout: table count, then for each table its name, key count, each key name with its
            // type byte, and the 12-byte index pointer locator. KeyTypes must be at least as long
            // as Keys.
            w.Write(stage.Tables.Count);
            foreach (var t in stage.Tables.Values)
            {
                w.Write(t.Name);
                w.Write(t.Keys.Length);
                for (int i = 0; i < t.Keys.Length; i++)
                {
                    w.Write(t.Keys[i]);
                    w.Write(t.KeyTypes[i]);
                }
                HeaderSystem.WriteLocator(w, t.IndexRoot);
            }
            w.Flush();
            // When the list moves, SaveBlob repoints the root record, and the new location is kept
            // in the stage until Publish.
            stage.ListAt = SaveBlob(session, root, stage.ListAt, ms.ToArray());
        }

        private static Metadata ReadTables(StorageArea.Session session, Locator at)
        {
            var tables = new Metadata();
            // An empty location stands for a file with no table list yet.
            if (at.IsEmpty())
            {
                return tables;
            }
            var r = new BinaryReader(new MemoryStream(session.Store.Bytes(at)));
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = r.ReadString();
                var keys = new string[r.ReadInt32()];
                var types = new byte[keys.Length];
                for (int k = 0; k < keys.Length; k++)
                {
                    keys[k] = r.ReadString();
                    types[k] = r.ReadByte();
                }
                var t = new Table(name, keys, types);
                t.IndexRoot = HeaderSystem.ReadLocator(r);
                tables.Put(t);
            }
            return tables;
        }

        internal static Locator ReadPointer(StorageArea.Session session, Locator pointer)
        {
            byte[] b = session.Store.Bytes(pointer);
            // Decodes the first 12 bytes of a pointer record in the layout SaveBlob writes.
            return Locator.Create(BitConverter.ToInt64(b, 0), BitConverter.ToInt32(b, 8));
        }

        /// <summary>
        /// Writes bytes in place when they fit, else at a new place, and points the pointer there.
        /// </summary>
        internal static Locator SaveBlob(StorageArea.Session session, Locator pointer, Locator old, byte[] bytes)
        {
            RawStore raw = session.Store.Raw;
            // Bytes that fit are written in place and the pointer is left alone. For example, 30
            // bytes into a 40-byte place keep the 40-byte locator; the readers here stop at their
            // stored count, so the leftover bytes are not read.
            if (!old.IsEmpty() && bytes.Length <= old.Length)
            {
                raw.UpdateBytes(old, bytes, 0, bytes.Length);
                return old;
            }
            if (!old.IsEmpty())
            {
                raw.Delete(old);
            }
            // Bytes that do not fit get a new place sized by RecordSize.WithRoom after the old
            // place is deleted. The pointer record is then rewritten to that place.
            Locator at = raw.InsertBytes(RecordSize.WithRoom(bytes.Length), bytes, 0, bytes.Length);
            var p = new byte[PointerLength];
            BitConverter.GetBytes(at.Position).CopyTo(p, 0);
            BitConverter.GetBytes(at.Length).CopyTo(p, 8);
            raw.UpdateBytes(pointer, p, 0, p.Length);
            return at;
        }

        internal IndexState IndexOf(Table table, StorageArea.Session session)
        {
            lock (indexes)
            {
                IndexState state;
                // Each table's index is loaded once and shared until Publish clears the cache.
                if (!indexes.TryGetValue(table.Name, out state))
                {
                    state = new IndexState { Pointer = table.IndexRoot };
                    state.Blob = ReadPointer(session, state.Pointer);
                    // Keys are ordered by KeyComparer, which keeps the stored order and Nodes'
                    // order the same.
                    state.Current = new SortedDictionary<object, Locator>(KeyComparer.Instance);
                    if (!state.Blob.IsEmpty())
                    {
                        var r = new BinaryReader(new MemoryStream(session.Store.Bytes(state.Blob)));
                        // Layout: key count, then each key through Codec followed by its 12-byte
                        // locator. A repeated key makes Add throw.
                        int count = r.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            object key = Codec.ReadValue(r);
                            state.Current.Add(key, HeaderSystem.ReadLocator(r));
                        }
                    }
                    indexes.Add(table.Name, state);
                }
                return state;
            }
        }
    }

    /// <summary>
    /// A table's primary key index as one transaction sees it: the committed keys it started from
    /// plus its own changes. Check merges the changes into the latest committed keys at commit.
    /// </summary>
    internal sealed class IndexTable
    {
        /// <summary>
        /// Holds one transaction's view of a table's primary key index.
        /// </summary>
        private readonly Table table;
        private readonly StorageArea.Session session;
        private readonly TableSystem.IndexState state;
        /// <summary>
        /// The committed keys this transaction reads; it changes only through Reset.
        /// </summary>
        private SortedDictionary<object, Locator> basis;
        /// <summary>
        /// Keys this transaction changed; a null locator marks a key as deleted.
        /// </summary>
        private readonly Dictionary<object, Locator> staged = new Dictionary<object, Locator>(KeyComparer.Instance);
        /// <summary>
        /// The locator each changed key had in basis when it was first changed. Check compares
        /// these against the latest committed keys.
        /// </summary>
        private readonly Dictionary<object, Locator> expected = new Dictionary<object, Locator>(KeyComparer.Instance);
        /// <summary>
        /// A merge done ahead of time by Prepare, and the committed keys it was merged from.
        /// </summary>
        private SortedDictionary<object, Locator> prepared;
        private SortedDictionary<object, Locator> preparedFrom;
        private object conflictKey;
        /// <summary>
        /// The first Duplicate found by Insert or Update; Check returns it before anything else.
        /// </summary>
        private EResultCode conflict = EResultCode.Successful;

        public IndexTable(TableSystem tables, Table table, StorageArea.Session session)
        {
            this.table = table;
            this.session = session;
            state = tables.IndexOf(table, session);
            basis = state.Current;
        }

        public bool KeyOnly
        {
            get { return Metadata.IsVirtual(table.Name); }
        }

        public Store Store
        {
            get { return session.Store; }
        }

        public string GetName()
        {
            return table.PrimaryIndex().Name;
        }

        public object GetConflictKey()
        {
            return conflictKey;
        }

        public bool NeedsReset()
        {
            // True only when nothing is staged yet and another commit has replaced the shared
            // keys, so Reset can adopt them without losing changes.
            return staged.Count == 0 && !ReferenceEquals(basis, state.Current);
        }

        public void Reset()
        {
            // Adopts the latest committed keys. Staged and expected entries are left as they are.
            basis = state.Current;
        }

        public void Prepare()
        {
            // Check reuses this merge only if no commit has changed the shared keys since it was
            // made.
            preparedFrom = state.Current;
            prepared = Merge(preparedFrom);
        }

        public EResultCode Check()
        {
            if (conflict != EResultCode.Successful)
            {
                return conflict;
            }
            var current = state.Current;
            // When another commit replaced the keys after this view began, each changed key must
            // still map to the locator it had then. For example, a key inserted here was expected
            // absent; if another commit added it, the result is Failed and that key becomes the
            // conflict key.
            if (!ReferenceEquals(current, basis))
            {
                foreach (var kv in expected)
                {
                    Locator now;
                    current.TryGetValue(kv.Key, out now);
                    if (!Equals(now, kv.Value))
                    {
                        conflictKey = kv.Key;
                        return EResultCode.Failed;
                    }
                }
            }
            // A transaction that changed no keys writes no blob.
            if (staged.Count == 0)
            {
                return EResultCode.Successful;
            }
            var merged = ReferenceEquals(preparedFrom, current) ? prepared : Merge(current);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(merged.Count);
            foreach (var kv in merged)
            {
                Codec.WriteValue(w, kv.Key);
                HeaderSystem.WriteLocator(w, kv.Value);
            }
            w.Flush();
            // The merged blob is written before the shared state changes. The shared state
            // switches only through OnValidated, once every check of the commit has passed.
            Locator blob = TableSystem.SaveBlob(session, state.Pointer, state.Blob, ms.ToArray());
            session.OnValidated(() =>
            {
                state.Current = merged;
                state.Blob = blob;
            });
            return EResultCode.Successful;
        }

        private SortedDictionary<object, Locator> Merge(SortedDictionary<object, Locator> from)
        {
            // Copies the given keys, then applies staged changes: a null locator removes the key,
            // any other sets it.
            var merged = new SortedDictionary<object, Locator>(from, KeyComparer.Instance);
            foreach (var kv in staged)
            {
                if (kv.Value == null)
                {
                    merged.Remove(kv.Key);
                }
                else
                {
                    merged[kv.Key] = kv.Value;
                }
            }
            return merged;
        }

        private Locator Lookup(object key)
        {
            Locator at;
            // Staged entries win, including a null for a deleted key, so a key deleted here reads
            // as absent even though basis still holds it.
            if (staged.TryGetValue(key, out at))
            {
                return at;
            }
            basis.TryGetValue(key, out at);
            return at;
        }

        private void Stage(object key, Locator at)
        {
            // Only the first change to a key records what basis held, so repeated changes are
            // judged against the starting value.
            if (!expected.ContainsKey(key))
            {
                Locator old;
                basis.TryGetValue(key, out old);
                expected[key] = old;
            }
            staged[key] = at;
        }

        public Record Find<K>(K key)
        {
            object k = KeyOf(key);
            Locator at = Lookup(k);
            // The key is normalized first; null means no record, staged or committed.
            return at == null ? null : Record.Create(at, k);
        }

        /// <summary>
        /// A key already present is not an error here: the commit fails with Duplicate.
        /// </summary>
        public object Insert<V>(V value, Locator locator)
        {
            object k = GetKey(value);
            // The conflict is recorded and the key is not staged, so the insert has no effect and
            // Check returns Duplicate.
            if (Lookup(k) != null)
            {
                conflict = EResultCode.Duplicate;
                conflictKey = k;
                return k;
            }
            Stage(k, locator);
            return k;
        }

        public void Delete<V>(V value, Locator locator)
        {
            // The key comes from the value; the locator argument is not used.
            Stage(KeyOf(value), null);
        }

        public void Update(object oldKey, object newKey, Locator locator)
        {
            // When the key changes, the old key is deleted before the new one is checked. The same
            // key is only repointed to the new locator.
            if (!ObjectComparer.AreEqual(oldKey, newKey))
            {
                Stage(oldKey, null);
                if (Lookup(newKey) != null)
                {
                    conflict = EResultCode.Duplicate;
                    conflictKey = newKey;
                    return;
                }
            }
            Stage(newKey, locator);
        }

        public IEnumerable<T> SelectAll<T>(bool ascending)
        {
            foreach (var node in Nodes(!ascending))
            {
                // For BEntity, each node's bytes are decoded as a byte array and wrapped with the
                // table name, key and length. Any other T receives the node's document.
                if (typeof(T) == typeof(BEntity))
                {
                    byte[] bytes = (byte[])Codec.Decode(typeof(byte[]), node.Bytes(), 0);
                    yield return (T)(object)new BEntity { TableName = table.Name, Key = node.KeyValue, Value = bytes, Length = node.Length() };
                }
                else
                {
                    yield return (T)(object)node.Document();
                }
            }
        }

        public IEnumerable<Node> Nodes(bool reverse)
        {
            // Without staged changes the committed keys are walked directly; otherwise a fresh
            // merge is built on each call. Reverse buffers the view before yielding.
            IEnumerable<KeyValuePair<object, Locator>> view = staged.Count == 0 ? basis : Merge(basis);
            if (reverse)
            {
                view = view.Reverse();
            }
            foreach (var kv in view)
            {
                yield return new Node(this, kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// The key of a value: read from its dictionary entries or public fields, never getters.
        /// </summary>
        public object GetKey<V>(V value)
        {
            // A missing dictionary entry, or a missing or static field, gives a null key part.
            var parts = new object[table.Keys.Length];
            var dict = (object)value as IDictionary<string, object>;
            for (int i = 0; i < parts.Length; i++)
            {
                object v = null;
                if (dict != null)
                {
                    dict.TryGetValue(table.Keys[i], out v);
                }
                else
                {
                    var field = value.GetType().GetField(table.Keys[i]);
                    if (field != null && !field.IsStatic)
                    {
                        v = field.GetValue(value);
                    }
                }
                parts[i] = v;
            }
            // A single-field key is the part itself; several fields form an object array. Either
            // form is then converted to the declared key types.
            return Normalize(parts.Length == 1 ? parts[0] : parts);
        }

        private object KeyOf(object key)
        {
            // Values that already are keys (null, scalars, enums, strings, arrays) are normalized
            // directly; any other object is treated as an entity and its key is read.
            if (key == null || key is string || key is object[] || key is decimal || key is DateTime || key is Guid
                || key.GetType().IsPrimitive || key.GetType().IsEnum)
            {
                return Normalize(key);
            }
            return GetKey(key);
        }

        /// <summary>
        /// Converts a key to the declared key types when no value is lost (1 to 1L), else raises
        /// IndexTypeNotMatch.
        /// </summary>
        private object Normalize(object key)
        {
            var a = key as object[];
            if (table.Keys.Length == 1)
            {
                // A single-key table also accepts a one-element array, unwrapping it.
                return ConvertKey(a != null && a.Length == 1 ? a[0] : key, table.KeyTypes[0]);
            }
            // A compound key must be an array with exactly one part per key field. With keys (a,
            // b), {1, "x"} is accepted but a plain 5 raises IndexTypeNotMatch.
            if (a == null || a.Length != table.Keys.Length)
            {
                return LogMessage.IndexTypeNotMatch.Throw<object>(ObjectStringHelper.ToObjectString(key));
            }
            var parts = new object[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                parts[i] = ConvertKey(a[i], table.KeyTypes[i]);
            }
            return parts;
        }

        private static object ConvertKey(object v, byte tag)
        {
            // A null part stays null.
            if (v == null)
            {
                return null;
            }
            if (v.GetType().IsEnum)
            {
                // An enum is converted to its underlying integer type before matching.
                v = Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()));
            }
            Type type = Codec.TypeOf(tag);
            if (v.GetType() == type)
            {
                return v;
            }
            // A number is converted only when the tag is numeric, and accepted only if it compares
            // equal to the original. An int 1 for a long key becomes 1L; a converted value that
            // compares unequal, or an overflow, raises IndexTypeNotMatch.
            object r = KeyComparer.IsNumber(v) && Codec.IsNumeric(tag) ? ToNumber(v, type) : null;
            if (r != null && KeyComparer.Instance.Compare(r, v) == 0)
            {
                return r;
            }
            return LogMessage.IndexTypeNotMatch.Throw<object>(v + " " + type.Name);
        }

        private static object ToNumber(object v, Type type)
        {
            // An overflow turns into null, so ConvertKey reports it as a type mismatch instead of
            // letting the exception escape.
            try
            {
                return ObjectConverter.Convert(v, type);
            }
            catch (OverflowException)
            {
                return null;
            }
        }
    }
}
