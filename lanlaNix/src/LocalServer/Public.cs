/*
 * Gathers the local storage layer's file-system and in-memory pieces. LLocal is a
 * dictionary-backed record: its reads hit its own dictionary, while every write first passes
 * through the overridable WritableValues hook. The replication helpers replay a queued insert,
 * update or delete onto an ILocalBox and name a database's buffer file. ObjectStringHelper renders
 * values as JSON-shaped text. BoxFileStreamConfig puts a root directory in front of each path and
 * opens a FileBStream over it, and writes to that stream must sit between BeginWrite and EndWrite
 * on one thread, because these take and release a lock on the stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.LocalServer
{
    public interface IBEnumerable<V> : IEnumerable<V>
    {
    }

    /// <summary>
    /// A record read as field name to value. Writes go through WritableValues, so a read-only record
    /// refuses them.
    /// </summary>
    public abstract class LLocal : IDictionary<string, object>
    {
        /// <summary>
        /// Reads (the indexer get, Keys, Values, Count, ContainsKey, TryGetValue, Contains, CopyTo
        /// and enumeration) use this dictionary directly, bypassing both WritableValues and
        /// StringIntern.
        /// </summary>
        private readonly Dictionary<string, object> values;
        protected bool prohibited;
        public BEntity Entity;

        protected LLocal(int capacity)
        {
            values = new Dictionary<string, object>(capacity);
            Entity = new BEntity();
        }

        /// <summary>
        /// Every mutating member gets its target here, so overriding this is the one place to
        /// refuse or redirect writes; the base returns the same dictionary that reads use.
        /// </summary>
        protected virtual Dictionary<string, object> WritableValues()
        {
            return values;
        }

        /// <summary>
        /// Applied to keys only on Add and the indexer setter; Remove and all lookups pass the key
        /// as given, and the base returns it unchanged.
        /// </summary>
        protected virtual string StringIntern(string key)
        {
            return key;
        }

        public virtual bool IsReadOnly
        {
            get { return false; }
        }

        public object this[string key]
        {
            get
            {
                object v;
                // A missing key gives null instead of KeyNotFoundException, so a stored null and
                // an absent key read the same.
                values.TryGetValue(key, out v);
                return v;
            }
            // Overwrites an existing entry, whereas Add below throws ArgumentException when the
            // key is already present.
            set { WritableValues()[StringIntern(key)] = value; }
        }

        public ICollection<string> Keys { get { return values.Keys; } }
        public ICollection<object> Values { get { return values.Values; } }
        public int Count { get { return values.Count; } }
        public void Add(string key, object value) { WritableValues().Add(StringIntern(key), value); }
        public bool ContainsKey(string key) { return values.ContainsKey(key); }
        public bool Remove(string key) { return WritableValues().Remove(key); }
        public bool TryGetValue(string key, out object value) { return values.TryGetValue(key, out value); }
        public void Add(KeyValuePair<string, object> item) { Add(item.Key, item.Value); }
        public void Clear() { WritableValues().Clear(); }
        public bool Contains(KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)values).Contains(item); }
        public void CopyTo(KeyValuePair<string, object>[] array, int index) { ((ICollection<KeyValuePair<string, object>>)values).CopyTo(array, index); }
        public bool Remove(KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)WritableValues()).Remove(item); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace lanlaNix.LocalServer.Replication
{
    public sealed class Socket
    {
        public readonly Guid ID;
        public readonly long SourceAddress;
        public readonly long DestAddress;
        public readonly byte[] Tag;

        public static readonly Socket Empty = new Socket(Guid.Empty, 0, 0, null);

        private Socket(Guid id, long src, long dest, byte[] tag)
        {
            // The tag array is kept by reference, so later changes to the caller's array show
            // through Tag.
            ID = id; SourceAddress = src; DestAddress = dest; Tag = tag;
        }

        public static Socket Create(Guid id, long src, long dest, byte[] tag)
        {
            return new Socket(id, src, dest, tag);
        }
    }

    public sealed class BoxData
    {
        /// <summary>
        /// Replays a queued action on the box; false when the box did nothing.
        /// </summary>
        public static bool MasterAction<V>(VEntity<object, V> e, ILocalBox box) where V : class
        {
            // Insert carries no key, only table, value and length; update and delete address the
            // row by Key. Any other ActionType returns false without calling the box.
            switch (e.ActionType)
            {
                case ActionType.Insert:
                    return box.Insert(e.TableName, e.Value, e.Length).Has();
                case ActionType.Update:
                    return box.Update(e.TableName, e.Key, e.Value).Has();
                case ActionType.Delete:
                    return box.Delete(e.TableName, e.Key).Has();
                default:
                    return false;
            }
        }
    }

    public sealed class QBuffer
    {
        public static string GetBufferName(string dbName)
        {
            // For "main" this gives "main.qbuf"; a null name gives ".qbuf", since concatenation
            // treats null as empty.
            return dbName + ".qbuf";
        }
    }
}

namespace lanlaNix.LocalServer.Helper
{
    public sealed class ObjectStringHelper
    {
        /// <summary>
        /// For a dictionary mapping "a" to 1 and "b" to a list holding "x" and null, the result is
        /// {"a":1,"b":["x",null]}.
        /// </summary>
        public static string ToObjectString<T>(T obj)
        {
            var sb = new StringBuilder();
            Append(sb, obj);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, object obj)
        {
            if (obj == null)
            {
                sb.Append("null");
                return;
            }
            // Checked before the IEnumerable branch, since a string is enumerable and would
            // otherwise print as a list of characters.
            if (obj is string || obj is char)
            {
                sb.Append('"').Append(obj).Append('"');
                return;
            }
            // Matched before the list branch because a dictionary also enumerates; dictionaries
            // with other key or value types skip this and go through the list branch instead.
            if (obj is IDictionary<string, object> dict)
            {
                sb.Append('{');
                bool first = true;
                foreach (var kv in dict)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    sb.Append('"').Append(kv.Key).Append("\":");
                    Append(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            if (obj is IEnumerable list && !(obj is byte[]))
            {
                sb.Append('[');
                bool first = true;
                foreach (var v in list)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    Append(sb, v);
                }
                sb.Append(']');
                return;
            }
            Type t = obj.GetType();
            if (t.IsPrimitive || t.IsEnum || obj is decimal || obj is DateTime || obj is Guid || obj is byte[])
            {
                // Written unquoted through ToString, so true becomes True; a byte array {1,2,3},
                // kept out of the list branch above, becomes AQID.
                sb.Append(obj is byte[] ? Convert.ToBase64String((byte[])obj) : obj.ToString());
                return;
            }
            // Any other object is turned into a dictionary by Codec.ToDictionary, and the result
            // goes back into Append.
            Append(sb, Codec.ToDictionary(obj));
        }
    }

    public sealed class ByteTool
    {
        public static T Convert<T>(byte[] bytes, int offset) where T : class, new()
        {
            return (T)Codec.Decode(typeof(T), bytes, offset);
        }
    }
}

namespace lanlaNix.LocalServer
{
    internal sealed class BoxFileStreamConfig : DatabaseConfig
    {
        /// <summary>
        /// Shared by all configs but copied into LocalRootPath by the constructor, so a later Root
        /// call affects only configs built afterwards.
        /// </summary>
        public static string RootPath = "";

        public string LocalRootPath;

        /// <summary>
        /// When above 0, every Open builds a new instance and AutoBox.Dispose closes it.
        /// </summary>
        public int AppTimeout = 0;

        public BoxFileStreamConfig()
        {
            LocalRootPath = RootPath;
        }

        public static string ToRootPath(string path)
        {
            // Appends the platform separator unless the path already ends in it or in '/', so on
            // Linux "data" becomes "data/". An empty path gets no separator, and CreateDirectory
            // then throws ArgumentException.
            if (path.Length > 0 && path[path.Length - 1] != Path.DirectorySeparatorChar && path[path.Length - 1] != '/')
            {
                path += Path.DirectorySeparatorChar;
            }
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Root(string path)
        {
            RootPath = ToRootPath(path);
            return RootPath;
        }

        public override IBStream CreateStream(string path, StreamAccess access)
        {
            // Plain concatenation, so root "data/" and path "main.qbuf" open "data/main.qbuf".
            return new FileBStream(LocalRootPath + path, access);
        }

        public override bool ExistsStream(string path)
        {
            return BoxSystem.FileTool.Exist(LocalRootPath + path);
        }
    }
}

namespace lanlaNix.LocalServer.IO
{
    internal sealed class FileBStream : IBStream
    {
        private readonly FileStream fs;

        public FileBStream(string path, StreamAccess access)
        {
            // Unbuffered and shared, so a second stream on the same file sees each write at once.
            fs = access == StreamAccess.Read
                ? MTable.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1)
                : MTable.OpenFile(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public long Length
        {
            get { return fs.Length; }
        }

        public void SetLength(long value)
        {
            fs.SetLength(value);
        }

        /// <summary>
        /// Loops because one FileStream.Read may return fewer bytes than asked. At end of file it
        /// stops early, so reading 4 bytes at position 8 of a 10-byte file returns 2.
        /// </summary>
        public int Read(long position, byte[] buffer, int offset, int count)
        {
            fs.Position = position;
            int total = 0;
            while (total < count)
            {
                int n = fs.Read(buffer, offset + total, count - total);
                if (n <= 0)
                {
                    break;
                }
                total += n;
            }
            return total;
        }

        public void BeginWrite(long appID, int maxLen)
        {
            // appID and maxLen are ignored here. The monitor is reentrant and must be released by
            // EndWrite on the same thread, or Monitor.Exit throws SynchronizationLockException.
            System.Threading.Monitor.Enter(fs);
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            // Takes no lock itself; the stream is locked only between BeginWrite and EndWrite.
            fs.Position = position;
            fs.Write(buffer, offset, count);
        }

        public void EndWrite()
        {
            try
            {
                fs.Flush();
            }
            finally
            {
                // In finally so the lock is released even when Flush throws.
                System.Threading.Monitor.Exit(fs);
            }
        }

        public void Flush()
        {
            fs.Flush();
        }

        public void Dispose()
        {
            fs.Dispose();
        }
    }
}
