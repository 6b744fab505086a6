/*
 * Implements the entry layer of an embedded database. DB holds a configuration and opens an
 * IDatabase through a LocalDatabaseServer, which caches one DatabaseEntity per address and throws
 * UpdateException, after caching, when the file needs an upgrade. Open hands out AutoBox wrappers;
 * each of their helpers opens a fresh box through Cube, runs one operation, commits writes and
 * disposes the box. Binder pairs a box, a table name and a key so that Select, Insert and Update
 * forward to ILocalBox, with FNone.Value meaning no key. Around these sit result types (DirectRef,
 * CommitResult), configuration defaults, and file helpers that delete database files and probe
 * byte-range locks.
 */
using System;
using System.IO;
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using System.Collections.Generic;

#pragma warning disable 1591
namespace lanlaNix
{
    public sealed class lanlaNixVersion
    {
        public static int Version { get { return 5; } }
    }

    public sealed class MTable
    {
        internal static void Preload()
        {
            try
            {
                Type self = typeof(MTable);
                var loader = typeof(lanlaNix.ByteCodes.Loader);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Thin wrappers over FileStream and its byte-range locks. Lock and Unlock pass the range
        /// on unchanged, so a caller must unlock exactly the position and length it locked.
        /// </summary>
        internal static FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            return new FileStream(path, mode, access, share, bufferSize, options);
        }

        internal static FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
        {
            return new FileStream(path, mode, access, share, bufferSize);
        }

        internal static void Lock(FileStream fs, long position, long length)
        {
            fs.Lock(position, length);
        }

        internal static void Unlock(FileStream fs, long position, long length)
        {
            fs.Unlock(position, length);
        }

        internal static void Sleep(int ms)
        {
            System.Threading.Thread.Sleep(ms);
        }

        internal static string Intern(string str)
        {
            return string.Intern(str);
        }

        /// <summary>
        /// These IsDefined overloads let NotColumnAttribute and BoxReadableAttribute test a member
        /// or a type for attribute T without repeating typeof.
        /// </summary>
        internal static bool IsDefined<T>(System.Reflection.MemberInfo member) where T : Attribute
        {
            return Attribute.IsDefined(member, typeof(T));
        }

        internal static bool IsDefined<T>(Type type) where T : Attribute
        {
            return Attribute.IsDefined(type, typeof(T));
        }

        internal static bool IsValueType(Type type)
        {
            return type.IsValueType;
        }

        internal static bool IsAssignableFrom(Type type, Type other)
        {
            return type.IsAssignableFrom(other);
        }

        /// <summary>
        /// GetGetMethod and GetSetMethod without arguments return only public accessors, so a
        /// property with a non-public setter yields null from GetSetter.
        /// </summary>
        internal static System.Reflection.MethodInfo GetGetter(System.Reflection.PropertyInfo property)
        {
            return property.GetGetMethod();
        }

        internal static System.Reflection.MethodInfo GetSetter(System.Reflection.PropertyInfo property)
        {
            return property.GetSetMethod();
        }

        /// <summary>
        /// Without binding flags, GetFields and GetProperties list only public members, both
        /// instance and static.
        /// </summary>
        internal static IEnumerable<System.Reflection.FieldInfo> GetFields(Type type)
        {
            return type.GetFields();
        }

        internal static IEnumerable<System.Reflection.PropertyInfo> GetProperties(Type type)
        {
            return type.GetProperties();
        }

        internal static Type GetBaseType(Type type)
        {
            return type.BaseType;
        }
    }
}

namespace lanlaNix.ByteCodes
{
    internal sealed class Loader
    {
        private Loader()
        {
        }

        internal static void Init()
        {
            Runtime.Marker.ToString();
            if ("EmptyClass" == typeof(Loader).Name && Strict)
            {
                throw new PlatformNotSupportedException();
            }
            try
            {
                MTable.Preload();
            }
            catch
            {
            }
        }

        internal static bool Strict = true;

        public static readonly Loader Instance = new Loader();
    }
}

namespace lanlaNix.LocalServer
{
    /// <summary>
    /// Parameters of Key: Binder , Select to Get object.
    /// </summary>
    public class Binder : Binder<Object>
    {
        /// <summary>
        /// Non-generic form built by Box.Bind. The key is held as object and may be a single value,
        /// an object array of several keys, or FNone.Value when no key was given.
        /// </summary>
        public Binder(ILocalBox box, string tableName, object k) : base(box, tableName, k) { }
    }
    public class Binder<K> where K : class
    {
        /// <summary>
        /// The fields are readonly, so a Binder stays fixed to one box, one table and one key. Box
        /// builds a new Binder on every indexer access.
        /// </summary>
        public readonly ILocalBox Box;
        public readonly K Key;
        public readonly string TableName;
        public Binder(ILocalBox box, string tableName, K k)
        {
            Box = box; Key = k; TableName = tableName;
        }
        /// <summary>
        /// Reads the keyed record as Local and returns its text, or null when the key has no
        /// record, since SelectByKey returns null for a miss.
        /// </summary>
        public override string ToString()
        {
            var l = Select(false);
            if (l == null)
            {
                return null;
            }
            return l.ToString();
        }
        /// <summary>
        /// Get values from Key.
        /// </summary>
        public Local Select(Boolean keep = false)
        {
            return this.Select<Local>(keep);
        }
        /// <summary>
        /// Get values from Key as expected type.
        /// </summary>
        public V Select<V>(Boolean keep = false) where V : class, new()
        {
            // Forwards to ILocalBox.SelectByKey, which returns null when reflect.SelectKey reports
            // no match; keep is passed through unchanged.
            return Box.SelectByKey<K, V>(TableName, keep, Key);
        }
        /// <summary>
        /// Insert an objected to a table.
        /// </summary>
        /// <param name="v">The value inserted to the database.</param>
        /// <param name="fixedLength">Reserved size for this object (Can be changed).</param>
        /// <returns>DirectRef.Zero when Null, Address is not 0 when successful inserted</returns>
        public DirectRef Insert<V>(V v, int fixedLength = 0) where V : class
        {
            // The bound key plays no part here: insertion goes only by table name.
            // ILocalBox.Insert returns DirectRef.Zero for a null value.
            return Box.Insert(TableName, v, fixedLength);
        }

        /// <summary>
        /// Update an objected to a key of table.
        /// </summary>
        /// <param name="v">The value updated to the database.</param>
        /// <returns>DirectRef.Zero when Null or not exist, Address is not 0 when successful updated</returns>
        public DirectRef Update<V>(V v) where V : class
        {
            // A reference comparison with the FNone singleton detects a binder made without a key,
            // such as box[table]. In that case the value also serves as its own key.
            if ((object)Key == (object)FNone.Value)
            {
                return UpdateByValue(v);
            }
            return Box.Update<K, V>(TableName, Key, v);
        }
        private DirectRef UpdateByValue<V>(V value) where V : class
        {
            // Passes the same object as key and as value to ILocalBox.Update, which still returns
            // DirectRef.Zero for a null value.
            return this.Box.Update<V, V>(this.TableName, value, value);
        }
    }
    /// <summary>
    /// Each helper opens its own box with Cube, runs one operation, commits if it wrote, and
    /// disposes the box in a using block. Separate calls therefore never share a transaction.
    /// </summary>
    public class AutoBox
    {
        private readonly IDatabase dbase;

        /// <summary>
        /// Destination address handed to every box this wrapper creates.
        /// </summary>
        private readonly long DestAddress;

        internal AutoBox(IDatabase database, long destAddress)
        {
            dbase = database; DestAddress = destAddress;
        }

        /// <summary>
        /// Create a IBox instance, same with "GetDatabase().Cube()".
        /// </summary>
        /// <returns></returns>
        public IBox Cube()
        {
            // Passes a null tag. DatabaseEntity.Cube builds a new socket with a fresh Guid on
            // every call.
            return dbase.Cube(DestAddress, null);
        }

        /// <summary>
        /// Get lanlaNix Database.
        /// </summary>
        /// <returns></returns>
        public IDatabase GetDatabase()
        {
            return dbase;
        }

        /// <summary>
        /// Simple Insert operation, create a new DB instance for uses.
        /// </summary>
        /// <returns>False when Null or failed.</returns>
        public Boolean Insert<V>(string table, V value) where V : class
        {
            // A DirectRef without an address means a null value or a failed insert, and the box is
            // then disposed without Commit. Assert(null) turns a non-OK commit into false instead
            // of throwing.
            using (var box = Cube())
            {
                if (!box[table].Insert(value, 0).Has()) { return false; }
                return box.Commit(null).Assert(null);
            }
        }

        /// <summary>
        /// Simple Update operation, create a new DB instance for uses.
        /// </summary>
        /// <returns>False when Null or failed.</returns>
        public Boolean Update<V>(string table, Object key, V value) where V : class
        {
            using (var box = Cube())
            {
                // With a key of static type Object, the single-key indexer binds it as one key.
                // Update returns false when no record matched or the value is null, and the commit
                // is skipped.
                if (!box[table, key].Update(value).Has()) { return false; }
                return box.Commit(null).Assert(null);
            }
        }

        public Boolean Update<V>(string table, V value) where V : class
        {
            using (var box = Cube())
            {
                // Without a key the binder holds FNone.Value, so Binder.Update uses the value as
                // its own key.
                if (!box[table].Update(value).Has()) { return false; }
                return box.Commit(null).Assert(null);
            }
        }

        /// <summary>
        /// Simple SelectKey operation, create a new DB instance for uses.
        /// </summary>
        public V SelectKey<V>(string table, params Object[] key) where V : class, new()
        {
            // The params array follows Box.Bind: no keys binds FNone.Value, one key binds that
            // element, and several keys bind the whole array. The result is null when no record
            // has the key.
            using (var box = Cube())
            {
                return box[table, key].Select<V>(false);
            }
        }
        public V Get<V>(string table, params Object[] key) where V : class, new()
        {
            return SelectKey<V>(table, key);
        }
        /// <summary>
        /// Simple SelectKey operation, create a new DB instance for uses.
        /// </summary>
        public Local SelectKey(string table, params Object[] key)
        {
            return SelectKey<Local>(table, key);
        }
        public Local Get(string table, params Object[] key)
        {
            return SelectKey(table, key);
        }

        /// <summary>
        /// Simple Select operation, create a new DB instance for uses.
        /// </summary>
        public List<V> Select<V>(string QL, params Object[] arguments)
            where V : class, new()
        {
            using (var box = Cube())
            {
                // The results are copied into a ResultList inside the using block, because the
                // enumerable returned by box.Select belongs to a box that is disposed when the
                // block ends.
                return new ResultList<V>(box.Select<V>(QL, arguments));
            }
        }

        /// <summary>
        /// List with an initial capacity of 64 whose ToString prints its contents through
        /// DB.ToString.
        /// </summary>
        internal sealed class ResultList<T> : List<T> where T : class
        {
            public ResultList(IEnumerable<T> values)
                : base(0x40)
            {
                base.AddRange(values);
            }

            public override string ToString()
            {
                return DB.ToString(this);
            }
        }

        /// <summary>
        /// Simple Select.Count operation, create a new DB instance for uses.
        /// </summary>
        public long SelectCount(string QL, params Object[] arguments)
        {
            using (var box = Cube())
            {
                // Counting runs inside the box. A leading '*' in QL sets the limit flag, which
                // Box.SelectCount strips before parsing.
                return box.SelectCount(QL, arguments);
            }
        }
    }
    /// <summary>
    /// The easy way to open a lanlaNix Database.
    /// </summary>
    public sealed class DB
    {
        private static readonly object g_Lock = new object();
        public static readonly System.IO.Stream[] CacheOnlyArg = new System.IO.Stream[0];

        public static volatile object Tag;

        /// <summary>
        /// Shared database, created by Open and cleared by Dispose; both run under lock(this).
        /// </summary>
        private volatile IDatabase dbinstance;

        private readonly DatabaseConfig dbconfig;

        private readonly long LocalAddress;

        private lanlaNix.LocalServer.Replication.IBoxRecycler recycler;

        /// <summary>
        /// localAddress defaults to 1 and picks the database file, db1.box under the default
        /// naming. A null, empty or blank path keeps the configuration's default root; any other
        /// path goes through ToRootPath.
        /// </summary>
        public DB(long localAddress = 1L, string path = "")
        {
            LocalAddress = localAddress;
            dbconfig = new BoxFileStreamConfig();
            if (path != null && path.Trim().Length != 0)
            {
                (dbconfig as BoxFileStreamConfig).LocalRootPath = BoxFileStreamConfig.ToRootPath(path);
            }
        }

        public static String ToString<T>(T obj) where T : class
        {
            return Helper.ObjectStringHelper.ToObjectString(obj);
        }

        public static String Root(string SYS_ApplicationData_LocalFolder)
        {
            return BoxFileStreamConfig.Root(SYS_ApplicationData_LocalFolder);
        }

        /// <summary>
        /// Determine AutoBox to open Database instance.
        /// Should be disposed, lanlaNix can't close the Database after this call.
        /// </summary>
        /// <param name="destAddr">A destination for this data, See "lanlaNix.chm" for details.</param>
        /// <returns>AutoBox instance.</returns>
        public AutoBox Open(long destAddr = 0)
        {
            // Takes the lock on the DB instance itself, the same lock that Dispose takes.
            lock (this)
            {
                // Without a timeout, the first Open creates the database and later calls reuse it.
                bool createInstance = this.dbinstance == null;
                if ((this.dbconfig is BoxFileStreamConfig) )
                {
                    var fsconfig = this.dbconfig as BoxFileStreamConfig;
                    // A positive AppTimeout forces a new database on every Open. This matches
                    // DB.AutoBox.Dispose, which disposes the database in exactly that case.
                    if (fsconfig.AppTimeout > 0)
                    {
                        createInstance = true;
                    }
                }
                if (createInstance)
                {
                    try
                    {
                        // A new SharedDBServer is built for each creation. It hands back this DB's
                        // config and recycler for any address, and GetInstance caches the entity
                        // under LocalAddress.
                        this.dbinstance = new SharedDBServer(this.dbconfig, this.recycler).GetInstance(LocalAddress);
                    }
                    catch (lanlaNix.E.UpdateException e)
                    {
                        // The server caches the entity before throwing UpdateException, so the
                        // exception carries a usable database. Storing it lets later Open calls
                        // without a timeout reuse it; the exception is then passed on to the
                        // caller.
                        dbinstance = e.Database;
                        throw e;
                    }
                }
                // Built under the lock, so a Dispose running at the same time cannot set
                // dbinstance to null first.
                return new AutoBox(dbinstance, destAddr, dbconfig, this);
            }
        }
        /// <summary>
        /// Server whose overrides ignore the address and return the same config and recycler every
        /// time.
        /// </summary>
        private class SharedDBServer : LocalDatabaseServer
        {

            readonly DatabaseConfig conf;
            readonly lanlaNix.LocalServer.Replication.IBoxRecycler recyclerInstance;

            public SharedDBServer(DatabaseConfig config, lanlaNix.LocalServer.Replication.IBoxRecycler recyclerInstance)
            {
                this.conf = config;
                this.recyclerInstance = recyclerInstance;
            }

            protected override DatabaseConfig BuildDatabaseConfig(long address)
            {
                return conf;
            }

            protected override lanlaNix.LocalServer.Replication.IBoxRecycler BuildBoxRecycler(long address, DatabaseConfig config)
            {
                return recyclerInstance;
            }

        }

        /// <summary>
        /// Disposable AutoBox returned by DB.Open. Only when AppTimeout is positive did Open create
        /// a database for this wrapper, so only then does Dispose close it.
        /// </summary>
        public sealed class AutoBox : LocalServer.AutoBox, IDisposable
        {
            DatabaseConfig fileConfig;
            DB db;

            public AutoBox(IDatabase database, long destAddress, DatabaseConfig config, DB db)
                : base(database, destAddress)
            {
                this.fileConfig = config;
                this.db = db;
            }

            /// <summary>
            /// With no timeout this does nothing; the shared database stays open until DB.Dispose.
            /// </summary>
            public void Dispose()
            {
                if (this.fileConfig is BoxFileStreamConfig)
                {
                    var fsconfig = this.fileConfig as BoxFileStreamConfig;
                    if (fsconfig.AppTimeout > 0)
                    {
                        this.GetDatabase().Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Dispose Database when no-timeout.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                // Disposing the entity removes it from its server's map. Nulling the field lets a
                // later Open create a new one, and a second Dispose does nothing.
                if (this.dbinstance != null)
                {
                    this.dbinstance.Dispose();
                    this.dbinstance = null;
                }
            }
        }

        public DatabaseConfig GetConfig()
        {
            return this.dbconfig;
        }

    }

    /// <summary>
    /// Function delegate, Allow for all types inherits lanlaNix.LocalServer.IFunction;
    /// </summary>
    public class IFunction
    {
        /// <summary>
        /// Delegate form of a function. Execute passes argCount and the args array to it unchanged.
        /// </summary>
        public delegate object IFun(int argCount, object[] args);

        IFun function;

        protected IFunction()
        {

        }

        /// <summary>
        /// Overrides it instead of IFun function.
        /// </summary>
        /// <param name="argCount">Arguments count.</param>
        /// <param name="args">Values.</param>
        /// <returns></returns>
        public virtual Object Execute(int argCount, Object[] args)
        {
            // Calls the function delegate. A subclass that neither overrides Execute nor sets
            // function gets a NullReferenceException here.
            return function(argCount, args);
        }

        public override String ToString()
        {
            return "IFunction";
        }
    }
}

namespace lanlaNix.LocalServer
{
    /// <summary>
    /// Mark a type is not for lanlaNix uses.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Field | System.AttributeTargets.Method | System.AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public class NotColumnAttribute : System.Attribute
    {
        /// <summary>
        /// AttributeUsage sets Inherited = false, so a NotColumn mark on a base class does not
        /// apply to derived types through these checks.
        /// </summary>
        internal static bool IsNotColumn(System.Reflection.MemberInfo member)
        {
            return MTable.IsDefined<NotColumnAttribute>(member);
        }

        internal static bool IsNotColumn(Type type)
        {
            return MTable.IsDefined<NotColumnAttribute>(type);
        }
    }

    /// <summary>
    /// Automatic Unbox class or enum value when using Dynamic or Select*.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BoxReadableAttribute : System.Attribute
    {
        public static ObjectFormatHandler ObjectFormat;

        internal static bool IsDefinedOn<T>()
        {
            return MTable.IsDefined<BoxReadableAttribute>(typeof(T));
        }

        public delegate String ObjectFormatHandler(Type type, object obj, ICollection<string> names);
    }

    /// <summary>
    /// Convert a value to another value.
    /// </summary>
    public sealed class Variant
    {
        /// <summary>
        /// Current value; As overwrites it with each converted result.
        /// </summary>
        object value;

        /// <summary>
        /// Convert to these type. Another type of value: DateTime, DateTimeOffset, TimeSpan, Version, BigInteger, Guid and CultureInfo.
        /// </summary>
        public Object As(Object type)
        {
            // A null target or a null value returns the current value unchanged.
            if (type == null || value == null)
            {
                return value;
            }
            // The argument acts as a sample whose runtime type is the target, so As(0L) asks for a
            // long.
            Type dstT = type.GetType();
            // No conversion happens when the value already has that type, or when the sample is
            // itself a Variant.
            if (dstT == value.GetType() || dstT == typeof(lanlaNix.LocalServer.Variant))
            {
                return value;
            }
            // The converted value replaces the stored one, so the next As call starts from it.
            value = ObjectConverter.Convert(value, dstT);
            return value;
        }
    }
    /// <summary>
    /// It's internal type for BigB - Transaction queue optimization.
    /// Let server execute expected logic.
    /// Support types inherit from lanlaNix.LocalServer.BEntityAntecedent;
    /// </summary>
    public class BEntityAntecedent<V> : VEntity<object, V>, IBEntityAntecedent where V : class
    {
        /// <summary>
        /// ILocalBox.BeforeCommit runs this for each queued antecedent. A false result stops the
        /// loop, and Box.Commit then reports IndexConstraint without committing.
        /// </summary>
        public bool Run(ILocalBox box)
        {
            return Replication.BoxData.MasterAction(this, box);
        }
    }


    /// <summary>
    /// It's an internal type for BigBag - Transaction queue optimization.
    /// </summary>
    public sealed class BEntity : BEntityAntecedent<byte[]>, IEquatable<BEntity>
    {
        /// <summary>
        /// The only identity of a BEntity: Equals and GetHashCode use AppID alone, so two entities
        /// with the same AppID match in sets and dictionaries whatever their keys or values.
        /// </summary>
        public long AppID;

        internal lanlaNix.ByteCodes.DataHolder holder = null;

        /// <summary>
        /// Resolution order: asking for Object returns the key itself; otherwise a holder, when
        /// set, builds T from the key; otherwise the stored bytes are decoded from offset 0, with
        /// null when there are none.
        /// </summary>
        public T Select<T>() where T : class,new()
        {
            if (typeof(T) == typeof(Object))
            {
                return Key as T;
            }
            if (holder != null)
            {
                return holder.Build<T>(Key);
            }
            if (Value == null)
            {
                return null;
            }
            return Helper.ByteTool.Convert<T>(Value, 0);
        }

        public override int GetHashCode()
        {
            return AppID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return ((IEquatable<BEntity>)this).Equals((BEntity)obj);
        }

        bool IEquatable<BEntity>.Equals(BEntity other)
        {
            return AppID == other.AppID;
        }
    }
}

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// Forwards Execute to the wrapped function and keeps one reusable argument array.
    /// </summary>
    internal sealed class _Function : lanlaNix.LocalServer.IFunction
    {
        private readonly lanlaNix.LocalServer.IFunction function;
        Object[] sharedArray;
        public _Function(lanlaNix.LocalServer.IFunction function)
        {
            this.function = function;
        }

        public override object Execute(int argCount, object[] args)
        {
            return this.function.Execute(argCount, args);
        }

        /// <summary>
        /// The array is allocated on the first call only. Later calls return the same array
        /// whatever len they pass, so the first caller fixes its length.
        /// </summary>
        internal Object[] SharedArray(int len)
        {
            if (sharedArray == null)
            {
                sharedArray = new Object[len];
            }
            return sharedArray;
        }
    }
}

namespace lanlaNix.LocalServer
{
    /// <summary>
    /// Singleton used as the no-key marker. Binder compares against Value by reference, and the
    /// private constructor keeps it the only instance.
    /// </summary>
    public sealed class FNone
    {
        public static readonly FNone Value = new FNone();
        private FNone()
        {
        }

        public override String ToString()
        {
            return "NonValue";
        }
    }

    public class VEntity<K, V> where K : class where V : class
    {
        public string TableName;
        public ActionType ActionType;
        public K Key;
        public V Value;
        public int Length;
    }


    /// <summary>
    /// Global Conditions or config.
    /// </summary>
    public sealed class BoxSystem
    {
        public static string FileStreamInfo = null;

        /// <summary>
        /// It's for message format.
        /// </summary>
        public static MessageFormatHandler MessageFormat = (input, args) => string.Format(input, args);

        public delegate String MessageFormatHandler(string input, Object[] args);

        /// <summary>
        /// Enable for BERedo to write log
        /// </summary>
        public sealed class Performance
        {
            private static PrintHandler print = null;

            private static bool enable = false;

            /// <summary>
            /// Enable for BERedo WriteLocal and WriteBackup
            /// </summary>
            internal static bool Enable { get { return enable; } }

            /// <summary>
            /// Handler for BERedo to log
            /// </summary>
            public static PrintHandler Print { get { return print; } }

            public delegate void PrintHandler(string msg);
        }

        /// <summary>
        /// This class is for debugging purposes 
        /// and may be changed at any time.
        /// </summary>
        public sealed class DBDebug
        {
            /// <summary>
            /// Deletes the files of each address in turn; an exception from one address stops the
            /// rest.
            /// </summary>
            public static void DeleteDBFiles(long[] address, string root = null)
            {
                foreach (var addr in address)
                {
                    DeleteDBFiles(addr, root);
                }
            }
            public static void DeleteDBFiles(long address, string root = null)
            {
                // Maps the address to its default file name: 3 gives db3.box and -3 gives
                // db_3.box.
                DeleteDBFiles(DatabaseConfig.GetNameByAddrDefault(address), root);
            }
            public static void DeleteDBFiles(string DBName, string root = null)
            {
                // Without a root, the configured RootPath is used. Paths are built by plain
                // concatenation, so root must end with a directory separator.
                if (root == null)
                {
                    root = BoxFileStreamConfig.RootPath;
                }
                // Removes the timestamp file, the swap file and the main file, then the
                // replication buffer's swap file and the buffer file itself, each named from
                // DBName by its helper.
                FileTool.Delete(root + VersionTool.TimestampName(DBName));
                FileTool.Delete(root + SwapTool.GetName(DBName));
                FileTool.Delete(root + DBName);
                var bkn = Replication.QBuffer.GetBufferName(DBName);
                FileTool.Delete(root + SwapTool.GetName(bkn));
                FileTool.Delete(root + bkn);
            }
        }

        internal sealed class FileTool
        {
            /// <summary>
            /// Process-wide cache of whether byte-range locking works. It is null until
            /// TestStreamLock first probes, then holds that answer for all later streams.
            /// </summary>
            internal static bool? lockSupported;
            public static void Delete(string path)
            {
                File.Delete(path);
            }

            public static bool Exist(string path)
            {
                return File.Exists(path);
            }

            /// <summary>
            /// Probes by locking and unlocking the single byte before offset, and any exception
            /// records locking as unsupported. With offset 0 the probe range starts at -1, so the
            /// probe fails and records unsupported.
            /// </summary>
            static bool TestStreamLock(FileStream fs, long offset)
            {
                if (lockSupported.HasValue)
                {
                    return lockSupported.Value;
                }
                try
                {
                    fs.Lock(offset - 1, 1);
                    fs.Unlock(offset - 1, 1);
                    lockSupported = true;
                }
                catch
                {
                    lockSupported = false;
                }
                return lockSupported.Value;
            }

            public static bool StreamLock(FileStream fs, long offset, long loc_len, long wait_ms)
            {
                // A negative wait counts as zero.
                if (wait_ms < 0)
                {
                    wait_ms = 0;
                }
                // When locking is unsupported, the result depends only on the wait: a zero wait
                // reports success without locking, and any positive wait reports failure.
                if (TestStreamLock(fs, offset) == false)
                {
                    if (wait_ms == 0)
                    {
                        return true;
                    }
                    return false;
                }
                var time = System.DateTime.Now;
                // The do-while tries the lock at least once, even with wait_ms 0. After each
                // failure it yields the thread and retries until more than wait_ms milliseconds
                // have passed; with wait_ms 50 it keeps retrying for about 50 ms and then returns
                // false.
                do
                {
                    try
                    {
                        fs.Lock(offset, loc_len);
                        return true;
                    }
                    catch
                    {
                        WaitSleep();
                    }

                } while ((System.DateTime.Now - time).TotalMilliseconds <= wait_ms);
                return false;
            }

            /// <summary>
            /// string.Intern throws on null, and the catch returns the input, so null comes back as
            /// null.
            /// </summary>
            public static String Intern(string str)
            {
                try
                {
                    return string.Intern(str);
                }
                catch
                {
                    return str;
                }
            }

            /// <summary>
            /// Sleep(0) gives the rest of the time slice to other ready threads; exceptions are
            /// ignored.
            /// </summary>
            public static void WaitSleep()
            {
                try
                {
                    System.Threading.Thread.Sleep(0);
                }
                catch
                {

                }
            }
        }
    }
}

namespace lanlaNix.LocalServer
{
    /// <summary>
    /// Fast handle operation for Key.
    /// </summary>
    public sealed class DirectRef
    {
        /// <summary>
        /// Shared failure marker: address 0 means nothing was inserted, updated or deleted, and
        /// Has() is false for it.
        /// </summary>
        internal static readonly DirectRef Zero = new DirectRef(0L, 0);

        public readonly Int64 Address;

        public readonly Int32 Length;

        public DirectRef(long addr, int len)
        {
            Address = addr;
            Length = len;
        }

        /// <summary>
        /// Any non-zero address counts as success; Length is not checked.
        /// </summary>
        public Boolean Has()
        {
            return Address != 0L;
        }

        public override string ToString()
        {
            return Has().ToString();
        }

        public override bool Equals(object obj)
        {
            var dir = (DirectRef)obj;
            return Address == dir.Address && Length == dir.Length;
        }

        /// <summary>
        /// Hashing the address alone agrees with Equals, which requires equal addresses as well as
        /// equal lengths.
        /// </summary>
        public override int GetHashCode()
        {
            return Address.GetHashCode();
        }
    }

    /// <summary>
    /// Four singletons compared by Ord: Conflict is 0, OK 1, Duplicate 2 and IndexConstraint 3.
    /// </summary>
    public sealed class CommitResult : IEquatable<CommitResult>
    {
        private CommitResult(int ord, string name)
        {
            Ord = ord;
            this.name = name;
        }

        public readonly Int32 Ord;

        public readonly String name;

        public static CommitResult OK = new CommitResult(1, "OK");

        public static CommitResult Conflict = new CommitResult(0, "Conflict");

        public static CommitResult Duplicate = new CommitResult(2, "Duplicate");

        public static CommitResult IndexConstraint = new CommitResult(3, "IndexConstraint");

        public override String ToString()
        {
            return this.name;
        }

        /// <summary>
        /// message decides what failure does. A null message returns false; any other string,
        /// including the default empty one, throws CommitException with the message, a space and
        /// the result name. For example, Assert("save") on Conflict throws "save Conflict". On OK,
        /// every form returns true.
        /// </summary>
        public Boolean Assert(String message = "")
        {
            bool throwOnFailure = message != null;
            if (this.Ord != OK.Ord)
            {
                message = (message == null ? "" : message);
                string str = message + " " + this.ToString();
                if (throwOnFailure)
                {
                    throw new lanlaNix.E.CommitException(str);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Equality compares only Ord.
        /// </summary>
        public bool Equals(CommitResult other)
        {
            return this.Ord == other.Ord;
        }
    }
}

namespace lanlaNix.ByteCodes
{
    internal sealed class CommitResults
    {
        /// <summary>
        /// Maps the engine's commit state to the public singletons; any state not listed falls back
        /// to Conflict.
        /// </summary>
        public static CommitResult From(CommitState state)
        {
            switch (state)
            {
                case CommitState.Conflict:
                    return CommitResult.Conflict;
                case CommitState.OK:
                    return CommitResult.OK;
                case CommitState.Duplicate:
                    return CommitResult.Duplicate;
                case CommitState.IndexConstraint:
                    return CommitResult.IndexConstraint;
                default:
                    return CommitResult.Conflict;
            }
        }
    }
}

namespace lanlaNix.LocalServer
{
    /// <summary>
    /// It's an fast way to handle strings for QL uses.
    /// </summary>
    public sealed class UString : IEquatable<UString>
    {
        private readonly string value;

        private static readonly string empty = "";

        /// <summary>
        /// null is stored as an empty string, so value is never null and ToString, GetHashCode and
        /// == need no null check on it.
        /// </summary>
        public UString(string str)
        {
            if (str == null)
            {
                str = empty;
            }
            value = str;
        }

        public override String ToString()
        {
            return this.value;
        }

        public override int GetHashCode()
        {
            return this.value.GetHashCode();
        }

        public override Boolean Equals(object obj)
        {
            return this.Equals((UString)obj);
        }

        public Boolean Equals(UString other)
        {
            return (other == this);
        }

        /// <summary>
        /// The same reference, both null included, is equal. Otherwise both must be non-null with
        /// equal text, compared ordinally by string ==.
        /// </summary>
        public static Boolean operator ==(UString a, UString b)
        {
            if ((object)a == (object)b)
            {
                return true;
            }
            return ((object)a != null) && ((object)b != null) && (a.value == b.value);
        }

        public static Boolean operator !=(UString a, UString b)
        {
            return !(a == b);
        }
    }

    /// <summary>
    /// DatabaseConfig - only config objects, detail: DatabaseFileStreamConfig, DatabaseMemoryStreamConfig.
    /// </summary>
    public sealed class GlobalDatabaseConfig
    {
        /// <summary>
        /// lanlaNix Max Table Name Length 32
        /// </summary>
        public sealed class C
        {
            public static readonly int MaxTableNameLength = 32;

            public static readonly String lanlaNix = "lanlaNix";
        }

        /// <summary>
        /// Reads DefaultCultureInfo on every call, so setting it later switches from ordinal to
        /// culture-aware comparison without rebuilding the delegate.
        /// </summary>
        public static System.Comparison<String> StringComparison = (str1, str2) =>
        {
            if (DefaultCultureInfo == null)
            {
                return string.CompareOrdinal(str1, str2);
            }
            return DefaultCultureInfo.CompareInfo.Compare(str1, str2);
        };

        public static System.Globalization.CultureInfo DefaultCultureInfo = null;
    }

    public abstract class DatabaseConfig : IDisposable
    {
        protected bool FlushBeforeRead;

        public Int32 FileIncSize;

        public Int64 CacheLength;

        public sbyte ReadStreamCount;
        /// <summary>
        /// Swap buffer in file stream (read)
        /// </summary>
        public Int32 SwapFileBuffer;

        /// <summary>
        /// default buffer (bytes) in memory  (write)
        /// </summary>
        public Int32 SwapMemoryBuffer;

        public abstract IBStream CreateStream(string path, StreamAccess access);

        public abstract Boolean ExistsStream(string path);


        /// <summary>
        /// Tables registered by EnsureTable. ShareConf hands out this same object and SetConf
        /// replaces it, so configs sharing it see each other's registrations.
        /// </summary>
        private EnsuredTables conf = new EnsuredTables();

        /// <summary>
        /// Defaults: FileIncSize 131072 bytes, CacheLength 33554432 bytes (32 MB), one read stream,
        /// SwapFileBuffer 524288 bytes and SwapMemoryBuffer 16384 bytes.
        /// </summary>
        protected DatabaseConfig()
        {
            FileIncSize = 1 * 128 * 1024;
            CacheLength = MB(32);
            ReadStreamCount = 1;
            FlushBeforeRead = false;
            SwapFileBuffer = 8 * 64 * 1024;
            SwapMemoryBuffer = 1024 * 16;
        }
        /// <summary>
        /// MBValue = 1024*1024*mbValue
        /// </summary>
        /// <param name="mbValue"></param>
        /// <returns></returns>
        public long MB(long mbValue)
        {
            // Values below 1 are raised to 1, so MB(0) and MB(-4) both give 1048576, while MB(32)
            // gives 33554432.
            if (mbValue < 1)
            {
                mbValue = 1;
            }
            return (1024 * 1024L * mbValue);
        }

        /// <summary>
        /// Any SwapFileBuffer of 1 or more selects SwapType.Last; zero or a negative value selects
        /// SwapType.None.
        /// </summary>
        public virtual SwapType GetSwapType()
        {
            if (SwapFileBuffer >= 1)
            {
                return SwapType.Last;
            }
            return SwapType.None;
        }

        /// <summary>
        /// the unique id in database life-time. Hint: Master copy to Slave.
        /// </summary>
        public virtual string GetDatabaseCreater()
        {
            // Returns a new Guid on every call, so a subclass must override it to keep one
            // identity across calls.
            return Guid.NewGuid().ToString();
        }

        internal EnsuredTables ShareConf()
        {
            return conf;
        }
        internal void SetConf(EnsuredTables conf)
        {
            this.conf = conf;
        }

        /// <summary>
        /// Save operation for Database, misconfigured if you don't call it.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Ensure that the Table is existed with this Primary key, call before Open Database.
        /// </summary>
        /// <param name="tableName">Name of the ensured Table.</param>
        /// <param name="key">(optimizable)If Entity includes other keys, MulitKyes should be true.</param>
        /// <returns></returns>
        public DatabaseConfig EnsureTable<T>(String tableName, params String[] key)
            where T : class
        {
            // Registers the table in the shared EnsuredTables and returns this config, so calls
            // can be chained.
            conf.Ensure(EnsuredTable.Create<T>(tableName, key));
            return this;
        }

        private static readonly Object _ = new object();

        public static string GetNameByAddrDefault(long address)
        {
            // Minus signs become underscores, so 1 gives db1.box and -1 gives db_1.box.
            return "db" + address.ToString().Replace('-', '_') + ".box";
        }
    }

    public abstract class LocalDatabaseServer : IDisposable
    {
        /// <summary>
        /// Static flag that lets the first server constructor in the process run Runtime.Startup
        /// and later ones skip it.
        /// </summary>
        private static bool once_;

        protected abstract DatabaseConfig BuildDatabaseConfig(long address);

        /// <summary>
        /// One entity per address. The map is also the lock object for lookup, creation and
        /// removal, and Dispose sets it to null.
        /// </summary>
        private Dictionary<AddressKey, DatabaseEntity> DBMap = new Dictionary<AddressKey, DatabaseEntity>();

        public LocalDatabaseServer()
        {
            if (!once_)
            {
                Runtime.Startup.Run(new object[0]);
                once_ = true;
            }
        }

        /// <summary>
        /// Copies the values first, because each entity's Dispose calls RemoveInstance, which removes
        /// entries from DBMap during the loop. Setting DBMap to null makes later Dispose calls do
        /// nothing.
        /// </summary>
        public virtual void Dispose()
        {
            // A null map means Dispose already ran, so a repeated call skips the loop.
            if (DBMap != null)
            {
                lock (DBMap)
                {
                    var list = new List<DatabaseEntity>(DBMap.Values);
                    foreach (var v in list)
                    {
                        v.Dispose();
                    }
                    DBMap = null;
                }
            }
        }

        /// <summary>
        /// Called from DatabaseEntity.Dispose, also while Dispose here iterates its copy of the
        /// values. Monitor locks are reentrant, so the same thread takes DBMap again without
        /// blocking.
        /// </summary>
        internal void RemoveInstance(long address)
        {
            lock (DBMap)
            {
                DBMap.Remove(AddressKey.From(address));
            }
        }

        /// <summary>
        /// Resolves the file name through GetNameByAddr, which a subclass may override, then looks
        /// up or creates the entity.
        /// </summary>
        public virtual IDatabase GetInstance(long address = 1L)
        {
            return GetInstance(GetNameByAddr(address), address);
        }

        IDatabase GetInstance(string name, long address)
        {
            DatabaseEntity e;
            lock (DBMap)
            {
                if (!DBMap.TryGetValue(AddressKey.From(address), out e))
                {
                    // Address 0 is rejected when creating, so no entry with address 0 ever enters
                    // the map.
                    if (address == 0)
                    {
                        throw new ArgumentNullException("Address==0");
                    }
                    var conf = BuildDatabaseConfig(address);
                    var recycler = BuildBoxRecycler(address, conf);
                    var file = new DatabaseFile(address, name, conf, recycler);
                    string alter = null;
                    // Only a file flagged as needing an upgrade is checked; a non-null text from
                    // Detect leads to the UpdateException below.
                    if (file.NeedsUpgrade)
                    {
                        alter = VersionTool.Detect(file);
                    }

                    e = new DatabaseEntity(this, file);

                    // The entity is cached before the exception is thrown. The caller receives it
                    // in UpdateException, and a repeated GetInstance returns it without throwing.
                    DBMap.Add(AddressKey.From(address), e);

                    if (alter != null)
                    {
                        throw new lanlaNix.E.UpdateException(e, alter);
                    }
                }
            }
            return e;
        }

        /// <summary>
        /// The default supplies no recycler; SharedDBServer overrides this.
        /// </summary>
        protected virtual lanlaNix.LocalServer.Replication.IBoxRecycler BuildBoxRecycler(long address, DatabaseConfig config)
        {
            return null;
        }

        protected virtual String GetNameByAddr(long address)
        {
            return DatabaseConfig.GetNameByAddrDefault(address);
        }
    }
}

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// Links one opened DatabaseFile to the server that cached it. Dispose unregisters it, and Cube
    /// opens boxes on the file.
    /// </summary>
    internal sealed class DatabaseEntity : IDisposable, IDatabase
    {
        internal DatabaseFile file;

        private LocalDatabaseServer server;

        internal DatabaseEntity(LocalDatabaseServer server, DatabaseFile file)
        {
            this.file = file;
            this.server = server;
        }

        public void Dispose()
        {
            // server doubles as the disposed flag: after the first Dispose it is null, and further
            // calls do nothing.
            if (server != null)
            {
                server.RemoveInstance(file.Address);
                file = Disposer.Release(file);
                server = null;
            }
        }

        public IBox Cube(long destAddress, byte[] tag)
        {
            // Each box gets its own socket with a fresh Guid, the file's address as source and the
            // requested destination. Box reads both addresses back from this socket.
            var socket = lanlaNix.LocalServer.Replication.Socket.Create(Guid.NewGuid(), file.Address, destAddress, tag);
            return new ILocalBox(server, file.Open(socket));
        }
    }
}
#pragma warning restore 1591
