/*
 * Wraps an NType value in a comparable reference object. Of allocates a new wrapper on every call,
 * and hashing, equality and ordering all use the wrapped value, so two wrappers of the same value
 * compare equal without being the same object.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class TypeValue : IEquatable<TypeValue>, IComparable<TypeValue>, IComparable
    {
        public readonly NType Value;

        public static TypeValue Of(NType value)
        {
            return new TypeValue(value);
        }

        public TypeValue(NType value)
        {
            Value = value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals((TypeValue)obj);
        }

        public bool Equals(TypeValue other)
        {
            return Value == other.Value;
        }

        public int CompareTo(object obj)
        {
            return CompareTo((TypeValue)obj);
        }

        public int CompareTo(TypeValue other)
        {
            return Value.CompareTo(other.Value);
        }
    }
}
