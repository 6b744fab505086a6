/*
 * Connects the byte-code layer to the local storage server. Reflect wraps one CubeEntry: it
 * forwards selects and writes to it, maps the storage result codes onto CommitState, and keeps any
 * commit error in a BoxLog that it creates on first use. DatabaseFile owns a Database, and each
 * Open call hands out a new Reflect over a cube for one socket. EnsuredTable builds a table
 * definition from the key fields of a class, and DatabaseConfigTables moves these definitions into
 * and out of a DatabaseConfig. The remaining classes are small helpers: file-name suffixes,
 * value-equal address keys, loose value conversion, and aliases for log messages.
 */
using System;
using System.Collections.Generic;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    internal delegate void CommitCallback();

    /// <summary>
    /// The explicit numbers fix each state's integer value. Reflect.ToState is the only place shown
    /// that chooses among them.
    /// </summary>
    internal enum CommitState
    {
        Conflict = 0,
        OK = 1,
        Duplicate = 2,
        IndexConstraint = 3,
    }

    internal sealed class CommitReply
    {
        /// <summary>
        /// Maps the code through Reflect.ToState first, so CommitResults.From only ever sees one of
        /// the four CommitState values.
        /// </summary>
        public static CommitResult Get(EResultCode code)
        {
            return CommitResults.From(Reflect.ToState(code));
        }
    }

    /// <summary>
    /// The box's view of one CubeEntry: the public Box calls arrive here under their own names.
    /// </summary>
    internal sealed class Reflect : IDisposable
    {
        /// <summary>
        /// Owned by this wrapper and released in Dispose. After that, every forwarding method works
        /// on whatever DisposeTool.Dispose returned.
        /// </summary>
        private CubeEntry entry;
        /// <summary>
        /// Copied once in the constructor, so IsMaster keeps reporting the flag as it was when this
        /// Reflect was made.
        /// </summary>
        private readonly bool isHost;
        /// <summary>
        /// Stays null until Log() is first called. Reading the field directly can therefore see
        /// null where Log() would not.
        /// </summary>
        private BoxLog log;

        public Reflect(CubeEntry entry)
        {
            this.entry = entry;
            isHost = entry.dbBox.isHost;
            Context = entry.storageArea;
        }

        public readonly StorageArea.Session Context;

        /// <summary>
        /// Creates the BoxLog on the first call and returns that same instance on every later call,
        /// so messages and appended changes build up in one place.
        /// </summary>
        public BoxLog Log()
        {
            if (log == null)
            {
                log = new BoxLog();
            }
            return log;
        }

        /// <summary>
        /// Two codes can share a state, and any code not listed falls to Conflict. For example,
        /// both Rejected and OverLimited give IndexConstraint.
        /// </summary>
        public static CommitState ToState(EResultCode code)
        {
            switch (code)
            {
                case EResultCode.Successful:
                    return CommitState.OK;
                case EResultCode.Duplicate:
                    return CommitState.Duplicate;
                case EResultCode.Rejected:
                case EResultCode.OverLimited:
                    return CommitState.IndexConstraint;
                default:
                    return CommitState.Conflict;
            }
        }

        public CommitState Commit(CommitCallback callback)
        {
            // The area is fetched before the commit runs, and its ErrorMessage is read after it.
            CubeArea area = entry.GetArea();
            // A null callback is passed on as null instead of being wrapped in a Callback.
            EResultCode code = entry.Commit(callback == null ? null : new Callback(callback));
            // The message is only overwritten when the area reports one, so after a clean commit
            // the message from an earlier failed commit is still in the log.
            if (area.ErrorMessage != null)
            {
                Log().Message = area.ErrorMessage;
            }
            return ToState(code);
        }

        public IBEnumerable<V> Select<V>(QueryBinding<V> query, bool limit, bool yield) where V : class, new()
        {
            return entry.Select<V>(query, limit, yield);
        }

        /// <summary>
        /// Returns TryGet's found flag. The record itself comes back through the ref value.
        /// </summary>
        public bool SelectKey<K, V>(string tableName, bool keep, K key, ref V value) where K : class where V : class, new()
        {
            return entry.TryGet<K, V>(tableName, keep, key, ref value);
        }

        public bool IsMaster()
        {
            return isHost;
        }

        public UpdateRecord Insert<V>(string tableName, V value, int length) where V : class
        {
            return entry.Insert<V>(tableName, value, length);
        }

        public UpdateRecord Delete<K>(string tableName, K key) where K : class
        {
            return entry.Delete<K>(tableName, key);
        }

        public UpdateRecord Update<K, V>(string tableName, K key, V value) where K : class where V : class
        {
            return entry.Update<K, V>(tableName, key, value);
        }

        /// <summary>
        /// Stores back DisposeTool.Dispose's return value in place of the entry.
        /// </summary>
        public void Dispose()
        {
            entry = DisposeTool.Dispose(entry);
        }
    }

    /// <summary>
    /// The box's change log: each write the master makes, and the last commit message.
    /// </summary>
    internal sealed class BoxLog
    {
        public string Message;
        /// <summary>
        /// One entry per AppendBLog call, in call order. Each entry holds the table, action, key
        /// and stored length, but not the value.
        /// </summary>
        public readonly List<VEntity<object, object>> BLog = new List<VEntity<object, object>>();

        /// <summary>
        /// Takes the key and the location from the record. It logs a line shaped like
        /// "&lt;action&gt; &lt;table&gt; &lt;address&gt;,&lt;length&gt;", while the list entry
        /// keeps only the length.
        /// </summary>
        public void AppendBLog(string tableName, ActionType action, UpdateRecord record)
        {
            Locator at = record.GetLocation();
            BLog.Add(new VEntity<object, object> { TableName = tableName, ActionType = action, Key = record.GetKey(), Length = at.Length });
            Logger.Info(action + " " + tableName + " " + at.Address + "," + at.Length);
        }
    }

    internal sealed class Runtime
    {
        /// <summary>
        /// A shared object used only for its identity.
        /// </summary>
        public static readonly object Marker = new object();

        public static readonly LogMessage Error = LogMessage.NotSupportedType;

        public static class Startup
        {
            /// <summary>
            /// The args are not used. The only effect is Loader.Init.
            /// </summary>
            public static void Run(object[] args)
            {
                Loader.Init();
            }
        }
    }

    internal sealed class Disposer
    {
        public static T Release<T>(T obj) where T : class, IDisposable
        {
            return DisposeTool.Dispose(obj);
        }
    }

    /// <summary>
    /// The file side of a Database: one per address, opened by the server.
    /// </summary>
    internal sealed class DatabaseFile : IDisposable
    {
        internal Database Db;

        /// <summary>
        /// NeedsUpgrade is worked out once here, from whether config.ShareConf() holds at least one
        /// entry. It does not follow later changes to the config.
        /// </summary>
        public DatabaseFile(long address, string name, DatabaseConfig config, IBoxRecycler recycler)
        {
            Db = new Database(address, name, config, recycler);
            NeedsUpgrade = config.ShareConf().Count > 0;
        }

        public readonly bool NeedsUpgrade;

        /// <summary>
        /// Reads the id from the Database it wraps, not from the address passed to the constructor.
        /// </summary>
        public long Address
        {
            get { return Db.DBID; }
        }

        /// <summary>
        /// Each call builds a new Reflect, and so a new cube. The caller owns it and must dispose
        /// it.
        /// </summary>
        public Reflect Open(Socket socket)
        {
            return new Reflect(Db.Cube(socket));
        }

        public void Dispose()
        {
            Db = DisposeTool.Dispose(Db);
        }
    }

    internal sealed class VersionTool
    {
        /// <summary>
        /// For example, "shop" gives "shop.ts". SwapTool.GetName gives "shop.swp" the same way.
        /// </summary>
        public static string TimestampName(string dbName)
        {
            return dbName + ".ts";
        }

        /// <summary>
        /// Brings the stored tables in line with the ensured ones; a non-null reason stops the open.
        /// </summary>
        public static string Detect(DatabaseFile file)
        {
            return CheckingMetadata.Exec(file.Db);
        }
    }

    internal sealed class SwapTool
    {
        public static string GetName(string dbName)
        {
            return dbName + ".swp";
        }
    }

    internal sealed class EnsuredTables : Dictionary<string, Table>
    {
        /// <summary>
        /// Uses the indexer, so ensuring a second table with the same name replaces the first
        /// instead of throwing.
        /// </summary>
        public void Ensure(EnsuredTable table)
        {
            this[table.Name] = table;
        }
    }

    internal sealed class EnsuredTable : Table
    {
        private EnsuredTable(string name, string[] keys, byte[] types) : base(name, keys, types)
        {
        }

        public static EnsuredTable Create<T>(string tableName, string[] keys) where T : class
        {
            // The name length is checked before any field lookup.
            if (tableName.Length > GlobalDatabaseConfig.C.MaxTableNameLength)
            {
                LogMessage.TableNameMaxLength.Throw(tableName);
            }
            var types = new byte[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                // GetField(string) finds only public fields. It can also return a static field,
                // which the next test rejects.
                var field = typeof(T).GetField(keys[i]);
                if (field == null || field.IsStatic)
                {
                    // The error lists every field name from MTable.GetFields, joined with commas,
                    // so the caller can see which names would have worked.
                    var names = new List<string>();
                    foreach (var f in MTable.GetFields(typeof(T)))
                    {
                        names.Add(f.Name);
                    }
                    LogMessage.CannotFindField.Throw(keys[i], string.Join(",", names));
                }
                // One type tag per key, in the same order as keys. For keys {"Id","Name"},
                // types[0] is the tag for Id's field type.
                types[i] = Codec.TagOf(field.FieldType);
            }
            return new EnsuredTable(tableName, keys, types);
        }
    }

    internal static class DatabaseConfigTables
    {
        /// <summary>
        /// Wraps the config's current table set in a new Metadata.
        /// </summary>
        public static Metadata DumpMetadata(this DatabaseConfig config)
        {
            return new Metadata(config.ShareConf());
        }

        /// <summary>
        /// Copies each whitelist entry into a new EnsuredTables and hands that to SetConf as a
        /// whole.
        /// </summary>
        public static void PutWhitelist(this DatabaseConfig config, Metadata whitelist)
        {
            var tables = new EnsuredTables();
            foreach (var kv in whitelist)
            {
                tables[kv.Key] = kv.Value;
            }
            config.SetConf(tables);
        }
    }

    /// <summary>
    /// Compares by address value, so two keys made separately for the same address are equal, and
    /// their hash codes match for use in dictionaries.
    /// </summary>
    internal sealed class AddressKey : IEquatable<AddressKey>
    {
        private readonly long address;

        private AddressKey(long address)
        {
            this.address = address;
        }

        public static AddressKey From(long address)
        {
            return new AddressKey(address);
        }

        public bool Equals(AddressKey other)
        {
            return other != null && other.address == address;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AddressKey);
        }

        public override int GetHashCode()
        {
            return address.GetHashCode();
        }
    }

    internal sealed class ObjectConverter
    {
        /// <summary>
        /// Returns the value unchanged when it is null or already fits the type. Nullable targets
        /// are converted through their underlying type, so a long 5 asked for as int? becomes the
        /// int 5.
        /// </summary>
        public static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum)
            {
                // Strings are parsed by member name, for example "Red". Anything else is taken as
                // the enum's numeric value.
                return value is string ? Enum.Parse(t, (string)value) : Enum.ToObject(t, value);
            }
            if (t == typeof(Guid))
            {
                // Guids are rebuilt from the value's string form.
                return new Guid(value.ToString());
            }
            // All other types go through ChangeType with the invariant culture, so "1.5" reads the
            // same whatever the machine's locale is.
            return System.Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Builds a value for a key without stored bytes.
    /// </summary>
    internal abstract class DataHolder
    {
        public abstract T Build<T>(object key) where T : class, new();
    }

    internal sealed class StringPool
    {
        public static string Intern(string str)
        {
            return MTable.Intern(str);
        }
    }

    internal sealed class Logger
    {
        public static readonly LogMessage TableNotFound = LogMessage.TableNotFound;
        public static readonly LogMessage DatabaseClosed = LogMessage.DatabaseClosed;
        public static readonly LogMessage CommitTwice = LogMessage.RollbackOrCommitCalled;
        public static readonly LogMessage NotHost = LogMessage.ThisNotMasterDB;
        public static readonly LogMessage Performance = LogMessage.PerformanceReport;

        /// <summary>
        /// Passes straight to LogMessage.Print.
        /// </summary>
        public static void Info(string message)
        {
            LogMessage.Print(message);
        }
    }

    internal sealed class LEC
    {
        public static readonly LogMessage CubeVersion = LogMessage.UpdateInsideSelecting;
    }
}
