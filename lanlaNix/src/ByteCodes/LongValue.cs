/*
 * Wraps a long in an immutable, comparable reference object. Only zero is shared: Of returns one
 * static instance for 0 and a new object for every other value, so equality, hashing and ordering
 * go by the wrapped value and not by identity.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class LongValue : IEquatable<LongValue>, IComparable<LongValue>, IComparable
    {
        public readonly long Value;

        public static LongValue Of(long value)
        {
            if (value == 0)
            {
                return Zero;
            }
            return new LongValue(value);
        }

        private LongValue(long value)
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
            // There is no reference shortcut here. A wrong type or null is not equal.
            return obj is LongValue && Equals((LongValue)obj);
        }

        public bool Equals(LongValue other)
        {
            return Value == other.Value;
        }

        public int CompareTo(object obj)
        {
            return CompareTo((LongValue)obj);
        }

        public int CompareTo(LongValue other)
        {
            return Value.CompareTo(other.Value);
        }

        /// <summary>
        /// Static initializers run before the type is first used, so Of can return this field even
        /// though it is declared last.
        /// </summary>
        private static readonly LongValue Zero = new LongValue(0);
    }
}
