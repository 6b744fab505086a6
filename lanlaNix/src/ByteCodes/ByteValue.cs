/*
 * Wraps a byte in an immutable, comparable reference object and keeps one shared instance for each
 * possible value. The static constructor fills a 256-slot table before any use, so Of only indexes
 * into it and never allocates. As a result, two wrappers of the same byte are the same object, and
 * equality, hashing, ordering and text all come from the byte itself.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class ByteValue : IEquatable<ByteValue>, IComparable<ByteValue>, IComparable
    {
        private static readonly ByteValue[] cache;
        public readonly byte Value;

        static ByteValue()
        {
            cache = new ByteValue[256];
            // The bound 255 is inclusive, so every byte value from 0 through 255 gets its own
            // slot.
            for (int i = 0; i <= 255; i++)
            {
                cache[i] = new ByteValue((byte)i);
            }
        }

        public static ByteValue Of(byte value)
        {
            return cache[value];
        }

        private ByteValue(byte value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || Equals((ByteValue)obj);
        }

        public bool Equals(ByteValue other)
        {
            return Value == other.Value;
        }

        public int CompareTo(object obj)
        {
            return CompareTo((ByteValue)obj);
        }

        public int CompareTo(ByteValue other)
        {
            return Value.CompareTo(other.Value);
        }
    }
}
