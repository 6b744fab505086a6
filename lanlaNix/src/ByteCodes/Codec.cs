/*
 * Turns records into a self-describing byte form and back, and gives mixed key values one order,
 * equality and hash. Encode flattens an object or string-keyed dictionary into name/value pairs,
 * writing each value through WriteValue as a one-byte tag followed by its data. Decode reads the
 * pairs back through DecodeDictionary and ReadValue, then fills a new instance by field name.
 * Serializer<V> joins this to ByteBuffer, the growable output that BufferPool extends with growth
 * reports. KeyComparer makes integer keys of different widths compare and hash alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// The stored form of a record: its length, then each public field as name, type tag and value.
    /// Only public instance fields are read, never properties, so getters with side effects are not
    /// run.
    /// </summary>
    internal static class Codec
    {
        /// <summary>
        /// Tags written before every value; WriteValue and ReadValue must agree on each. IsNumeric
        /// relies on Byte through Double being the contiguous run 2 to 7, so inserting a tag inside
        /// that run changes what counts as numeric.
        /// </summary>
        public const byte Null = 0, Bool = 1, Byte = 2, Short = 3, Int = 4, Long = 5, Float = 6, Double = 7,
            String = 8, DateTime = 9, Guid = 10, Bytes = 11, Char = 12, Decimal = 13, Array = 14;

        /// <summary>
        /// Maps each supported CLR type to its tag. Null has no entry because it is written for a
        /// null value and not for a type, and only object[] arrays are covered, so an int[] value
        /// has no tag.
        /// </summary>
        private static readonly Dictionary<Type, byte> tags = new Dictionary<Type, byte>
        {
            { typeof(bool), Bool }, { typeof(byte), Byte }, { typeof(short), Short }, { typeof(int), Int },
            { typeof(long), Long }, { typeof(float), Float }, { typeof(double), Double }, { typeof(string), String },
            { typeof(System.DateTime), DateTime }, { typeof(System.Guid), Guid }, { typeof(byte[]), Bytes },
            { typeof(char), Char }, { typeof(decimal), Decimal }, { typeof(object[]), Array },
        };

        /// <summary>
        /// Reverse lookup by linear scan of the map. A tag with no entry, Null included, gives
        /// typeof(object).
        /// </summary>
        public static Type TypeOf(byte tag)
        {
            foreach (var kv in tags)
            {
                if (kv.Value == tag)
                {
                    return kv.Key;
                }
            }
            return typeof(object);
        }

        public static bool IsNumeric(byte tag)
        {
            // True for Byte, Short, Int, Long, Float, Double and Decimal; Bool, Char and the other
            // tags are not numeric.
            return (tag >= Byte && tag <= Double) || tag == Decimal;
        }

        public static byte TagOf(Type type)
        {
            // A Nullable<int> is tagged as int, and an enum by its underlying type, so an
            // int-based enum gets Int. An enum based on sbyte, ushort, uint or ulong has no entry
            // and takes the unsupported path.
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum)
            {
                t = Enum.GetUnderlyingType(t);
            }
            byte tag;
            if (!tags.TryGetValue(t, out tag))
            {
                // The generic Throw lets the error call stand as the method's return expression.
                return LogMessage.NotSupportedType.Throw<byte>(type.FullName);
            }
            return tag;
        }

        public static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Keeps only instance fields that are neither readonly nor marked by
            // NotColumnAttribute. Encode and Decode both use this filter, so a field skipped here
            // is neither stored nor restored.
            foreach (var f in MTable.GetFields(type))
            {
                if (!f.IsStatic && !f.IsInitOnly && !NotColumnAttribute.IsNotColumn(f))
                {
                    yield return f;
                }
            }
        }

        public static Dictionary<string, object> ToDictionary(object value)
        {
            // A string-keyed dictionary is copied entry by entry, so its keys become the stored
            // names. Any other object contributes one entry per field returned by Fields.
            var dict = value as IDictionary<string, object>;
            var result = new Dictionary<string, object>();
            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    result[kv.Key] = kv.Value;
                }
                return result;
            }
            foreach (var f in Fields(value.GetType()))
            {
                result[f.Name] = f.GetValue(value);
            }
            return result;
        }

        /// <summary>
        /// Layout: int32 total length, int32 entry count, then per entry a BinaryWriter string
        /// name, a tag byte and the value. A byte[] is returned as it is, with no header added.
        /// </summary>
        public static byte[] Encode(object value)
        {
            if (value is byte[])
            {
                return (byte[])value;
            }
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Placeholder for the total length, which is only known once every entry is written.
            w.Write(0);
            var dict = ToDictionary(value);
            w.Write(dict.Count);
            foreach (var kv in dict)
            {
                w.Write(kv.Key);
                WriteValue(w, kv.Value);
            }
            w.Flush();
            byte[] bytes = ms.ToArray();
            // Patches the placeholder with the full size including these 4 bytes. An object with
            // no stored fields encodes to 8 bytes whose first int is 8.
            BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 0);
            return bytes;
        }

        public static void WriteValue(BinaryWriter w, object v)
        {
            if (v == null)
            {
                w.Write(Null);
                return;
            }
            // The tag is taken before the enum conversion; TagOf already maps an enum type to its
            // underlying type's tag.
            byte tag = TagOf(v.GetType());
            if (v.GetType().IsEnum)
            {
                // Replaces an enum value with its underlying integer so the stored value matches
                // its tag. On reading it comes back as that integer, not as the enum.
                v = System.Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()));
            }
            w.Write(tag);
            switch (tag)
            {
                case Bool: w.Write((bool)v); break;
                case Byte: w.Write((byte)v); break;
                case Short: w.Write((short)v); break;
                case Int: w.Write((int)v); break;
                case Long: w.Write((long)v); break;
                case Float: w.Write((float)v); break;
                case Double: w.Write((double)v); break;
                case String: w.Write((string)v); break;
                // DateTime is stored as its 64-bit ToBinary form, which keeps the Kind; ReadValue
                // restores it with FromBinary.
                case DateTime: w.Write(((DateTime)v).ToBinary()); break;
                // Sixteen bytes with no length prefix, which is why ReadValue reads exactly 16.
                case Guid: w.Write(((Guid)v).ToByteArray()); break;
                // An int32 length comes first because a byte array has no fixed size.
                case Bytes: w.Write(((byte[])v).Length); w.Write((byte[])v); break;
                case Char: w.Write((char)v); break;
                case Decimal: w.Write((decimal)v); break;
                // Elements are written recursively, each with its own tag, so an array may mix
                // types, hold nulls or nest other arrays.
                case Array:
                    var a = (object[])v;
                    w.Write(a.Length);
                    foreach (var o in a)
                    {
                        WriteValue(w, o);
                    }
                    break;
            }
        }

        /// <summary>
        /// Mirror of WriteValue. Values come back as the type named by their tag, such as byte for
        /// Byte, so callers convert where a field expects another type.
        /// </summary>
        public static object ReadValue(BinaryReader r)
        {
            byte tag = r.ReadByte();
            switch (tag)
            {
                case Null: return null;
                case Bool: return r.ReadBoolean();
                case Byte: return r.ReadByte();
                case Short: return r.ReadInt16();
                case Int: return r.ReadInt32();
                case Long: return r.ReadInt64();
                case Float: return r.ReadSingle();
                case Double: return r.ReadDouble();
                case String: return r.ReadString();
                case DateTime: return System.DateTime.FromBinary(r.ReadInt64());
                case Guid: return new Guid(r.ReadBytes(16));
                case Bytes: return r.ReadBytes(r.ReadInt32());
                case Char: return r.ReadChar();
                case Decimal: return r.ReadDecimal();
                case Array:
                    var a = new object[r.ReadInt32()];
                    for (int i = 0; i < a.Length; i++)
                    {
                        a[i] = ReadValue(r);
                    }
                    return a;
                default:
                    // An unknown tag means the bytes are not in this format; the generic Throw
                    // lets the call serve as the return value.
                    return LogMessage.StreamQueueFileFormatError.Throw<object>(tag);
            }
        }

        public static Dictionary<string, object> DecodeDictionary(byte[] bytes, int offset)
        {
            // The stream runs from offset to the end of the array; the record's own layout decides
            // how much of it is read.
            var r = new BinaryReader(new MemoryStream(bytes, offset, bytes.Length - offset));
            // Skips the total-length prefix, which the entries do not need.
            r.ReadInt32();
            int count = r.ReadInt32();
            var dict = new Dictionary<string, object>(count);
            for (int i = 0; i < count; i++)
            {
                string name = r.ReadString();
                // Assigned by indexer, so where a name occurs twice the later value is kept.
                dict[name] = ReadValue(r);
            }
            return dict;
        }

        /// <summary>
        /// Dictionaries (Local too) take every stored field; other classes take the stored fields
        /// that match a public field by name.
        /// </summary>
        public static object Decode(Type type, byte[] bytes, int offset)
        {
            if (type == typeof(byte[]))
            {
                // For byte[] the int32 at offset gives the span, and the copied bytes include that
                // prefix itself.
                int len = BitConverter.ToInt32(bytes, offset);
                var raw = new byte[len];
                Buffer.BlockCopy(bytes, offset, raw, 0, len);
                return raw;
            }
            var dict = DecodeDictionary(bytes, offset);
            // Asking for object or a plain dictionary returns the decoded name/value map without
            // building any type.
            if (type == typeof(object) || type == typeof(Dictionary<string, object>))
            {
                return dict;
            }
            // Needs a public parameterless constructor on type.
            object value = Activator.CreateInstance(type);
            var target = value as IDictionary<string, object>;
            if (target != null)
            {
                foreach (var kv in dict)
                {
                    target[kv.Key] = kv.Value;
                }
                return value;
            }
            // Only names that match a field from Fields are applied, through
            // ObjectConverter.Convert, so an Int stored for a long field is converted. Stored
            // names with no field are dropped, and fields with no stored value keep their
            // constructor values.
            foreach (var f in Fields(type))
            {
                object v;
                if (dict.TryGetValue(f.Name, out v))
                {
                    f.SetValue(value, ObjectConverter.Convert(v, f.FieldType));
                }
            }
            return value;
        }
    }

    internal sealed class Serializer<V>
    {
        /// <summary>
        /// One shared instance per value type V, handed out by SerializerFactory.Get.
        /// </summary>
        public static readonly Serializer<V> Instance = new Serializer<V>();

        public void Serialize(ByteBuffer buffer, V value, IncrementInfo increment)
        {
            // Appends the encoded record at the buffer's current Position.
            buffer.Write(Codec.Encode(value));
        }

        public object Deserialize(ByteBuffer buffer)
        {
            // Decodes from the start of the backing array; the record's length prefix bounds the
            // read, not ByteBuffer.Length.
            return Codec.Decode(typeof(V), buffer.GetBuffer(), 0);
        }
    }

    internal sealed class SerializerFactory
    {
        public static Serializer<V> Get<V>()
        {
            return Serializer<V>.Instance;
        }
    }

    /// <summary>
    /// Key order: null first, numbers by value, strings by GlobalDatabaseConfig.StringComparison,
    /// composite keys field by field.
    /// </summary>
    internal sealed class KeyComparer : IComparer<object>, IEqualityComparer<object>
    {
        public static readonly KeyComparer Instance = new KeyComparer();

        public int Compare(object a, object b)
        {
            if (a == null || b == null)
            {
                // Both null give 0; null before anything else: a null left gives -1, a null right
                // gives 1.
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            if (a is string && b is string)
            {
                return GlobalDatabaseConfig.StringComparison((string)a, (string)b);
            }
            if (a is object[] && b is object[])
            {
                var x = (object[])a;
                var y = (object[])b;
                // Compares element by element; if one array is a prefix of the other, the shorter
                // sorts first, so [1, 2] comes before [1, 2, 0].
                for (int i = 0; i < x.Length && i < y.Length; i++)
                {
                    int c = Compare(x[i], y[i]);
                    if (c != 0)
                    {
                        return c;
                    }
                }
                return x.Length.CompareTo(y.Length);
            }
            if (IsNumber(a) && IsNumber(b))
            {
                // If either side is floating point both are compared as double. Otherwise both go
                // through decimal, so an int 3 and a long 3 are equal and a ulong keeps its full
                // range.
                if (a is double || a is float || b is double || b is float)
                {
                    return System.Convert.ToDouble(a).CompareTo(System.Convert.ToDouble(b));
                }
                return System.Convert.ToDecimal(a).CompareTo(System.Convert.ToDecimal(b));
            }
            if (a.GetType() == b.GetType() && a is IComparable)
            {
                return ((IComparable)a).CompareTo(b);
            }
            // Values of unrelated types order by type name, so an int sorts before a string
            // because "System.Int32" precedes "System.String" ordinally.
            return string.CompareOrdinal(a.GetType().FullName, b.GetType().FullName);
        }

        public static bool IsNumber(object v)
        {
            return v is int || v is long || v is short || v is byte || v is sbyte || v is ushort || v is uint
                || v is ulong || v is float || v is double || v is decimal;
        }

        /// <summary>
        /// The new modifier is needed because object declares a static Equals(object, object) with
        /// this signature; equality is defined as a Compare result of 0.
        /// </summary>
        public new bool Equals(object a, object b)
        {
            return Compare(a, b) == 0;
        }

        public int GetHashCode(object v)
        {
            if (v is object[])
            {
                // Combines element hashes as h * 31 + element, starting from 17, so equal arrays
                // in the same order hash alike.
                int h = 17;
                foreach (var o in (object[])v)
                {
                    h = h * 31 + GetHashCode(o);
                }
                return h;
            }
            if (v != null && IsNumber(v) && !(v is double || v is float))
            {
                // Integers and decimals hash through their decimal value, so an int 3 and a long
                // 3, which Compare calls equal, also hash equal.
                return System.Convert.ToDecimal(v).GetHashCode();
            }
            return v == null ? 0 : v.GetHashCode();
        }
    }

    internal sealed class ObjectComparer
    {
        public static bool AreEqual(object a, object b)
        {
            return KeyComparer.Instance.Compare(a, b) == 0;
        }
    }

    /// <summary>
    /// A growable write buffer: Position is the write position, Length the bytes written.
    /// </summary>
    internal class ByteBuffer : IWrite
    {
        private byte[] buffer;
        private int length;

        /// <summary>
        /// Wraps the given array without copying; Length starts at its full size and Position at 0.
        /// </summary>
        public ByteBuffer(byte[] bytes)
        {
            buffer = bytes;
            length = bytes.Length;
        }

        public int Position { get; set; }

        public int Length
        {
            get { return length; }
        }

        public byte[] GetBuffer()
        {
            return buffer;
        }

        public void Write(byte[] bytes)
        {
            // Writing from position 0 starts a new content, so the length left by earlier writes
            // is discarded.
            if (Position == 0)
            {
                length = 0;
            }
            if (Position + bytes.Length > buffer.Length)
            {
                // Example: a 16-byte buffer at Position 10 receiving 20 bytes needs 30, and Grow
                // resizes to Math.Max(30, 32) = 32.
                Grow(Position + bytes.Length);
            }
            Buffer.BlockCopy(bytes, 0, buffer, Position, bytes.Length);
            Position += bytes.Length;
            // Length is the furthest byte written, so a write that moves Position back does not
            // shorten it.
            length = Math.Max(length, Position);
        }

        protected virtual void Grow(int size)
        {
            // Grows to at least double the current size so repeated appends do not resize each
            // time.
            Array.Resize(ref buffer, Math.Max(size, buffer.Length * 2));
        }

        public void Dispose()
        {
            buffer = null;
        }
    }

    internal sealed class BufferPool : ByteBuffer, IPerformanceSource
    {
        /// <summary>
        /// Configured initial size, quoted in growth reports.
        /// </summary>
        private readonly int size;
        private readonly List<PerformanceHandler> handlers = new List<PerformanceHandler>();

        public BufferPool(int size) : base(new byte[size])
        {
            this.size = size;
        }

        public void AddHandler(PerformanceHandler handler)
        {
            handlers.Add(handler);
        }

        /// <summary>
        /// Growing past the configured size is reported to the handlers.
        /// </summary>
        protected override void Grow(int need)
        {
            // Resizes first, so handlers see the buffer already grown; data.Size is the requested
            // size, not the new capacity.
            base.Grow(need);
            var data = new PerformanceData { Count = 1, Size = need };
            foreach (var h in handlers)
            {
                h(this, data, "Grow over " + size);
            }
        }
    }

    internal sealed class IncrementInfo
    {
        public readonly object AutoIncrement;
        public long Position;
        public int Count;

        public IncrementInfo(object autoIncrement)
        {
            AutoIncrement = autoIncrement;
        }
    }

    internal sealed class AutoIncrementUpdater
    {
        public static void Apply(IncrementSystem table, long position, int count)
        {
            // Adds count to the table's AutoSlot counter.
            table.Add(IncrementSystem.AutoSlot, count);
        }
    }
}
