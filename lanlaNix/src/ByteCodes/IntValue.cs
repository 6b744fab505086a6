/*
 * Wraps an int in an immutable, comparable reference object and shares instances for small values.
 * Of returns cached objects for 0 to 255 and for -1 to -256, and allocates a new object for any
 * other value. Equal wrappers are therefore not always the same object, and equality, hashing and
 * ordering go by the wrapped value.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class IntValue : IEquatable<IntValue>, IComparable<IntValue>, IComparable
    {
        private static readonly IntValue[] positives;
        private static readonly IntValue[] negatives;
        public readonly int Value;

        static IntValue()
        {
            positives = new IntValue[256];
            negatives = new IntValue[256];
            for (int i = 0; i <= 255; i++)
            {
                positives[i] = new IntValue(i);
                // ~i maps 0..255 onto -1..-256, so slot i of negatives holds the value ~i.
                negatives[i] = new IntValue(~i);
            }
        }

        public static IntValue Of(int value)
        {
            if (value >= 0 && value <= 255)
            {
                return positives[value];
            }
            // For -3, ~(-3) is 2, and negatives[2] holds ~2, which is -3. For 300 and for -300
            // neither range matches, so a new object is made.
            int inverted = ~value;
            if (inverted >= 0 && inverted <= 255)
            {
                return negatives[inverted];
            }
            return new IntValue(value);
        }

        private IntValue(int value)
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
            return ReferenceEquals(this, obj) || obj is IntValue && Equals((IntValue)obj);
        }

        public bool Equals(IntValue other)
        {
            return Value == other.Value;
        }

        public int CompareTo(object obj)
        {
            return CompareTo((IntValue)obj);
        }

        public int CompareTo(IntValue other)
        {
            return Value.CompareTo(other.Value);
        }
    }
}
