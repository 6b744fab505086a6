/*
 * Holds a key and a value as an immutable reference pair built from a KeyValuePair.
 */
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// The non-generic Of lets a caller write Pair.Of(kv) and have both type arguments inferred
    /// from the KeyValuePair.
    /// </summary>
    internal abstract class Pair
    {
        public static Pair<TKey, TValue> Of<TKey, TValue>(KeyValuePair<TKey, TValue> pair) where TKey : class where TValue : class
        {
            return Pair<TKey, TValue>.Of(pair);
        }
    }

    internal sealed class Pair<TKey, TValue> where TKey : class where TValue : class
    {
        public readonly TKey Key;
        public readonly TValue Value;

        public static Pair<TKey, TValue> Of(KeyValuePair<TKey, TValue> pair)
        {
            return new Pair<TKey, TValue>(pair.Key, pair.Value);
        }

        public Pair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }
}
