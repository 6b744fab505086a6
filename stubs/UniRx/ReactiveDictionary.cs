// Stand-in for UniRx's ReactiveDictionary: a dictionary that reports each added key and each
// replaced value (setting an existing key through the indexer) to its observers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UniRx
{
    public struct DictionaryAddEvent<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue Value { get; }

        public DictionaryAddEvent(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }

    public struct DictionaryReplaceEvent<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue OldValue { get; }
        public TValue NewValue { get; }

        public DictionaryReplaceEvent(TKey key, TValue oldValue, TValue newValue)
        {
            Key = key;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    public class ReactiveDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> inner = new Dictionary<TKey, TValue>();
        private readonly Subject<DictionaryAddEvent<TKey, TValue>> onAdd = new Subject<DictionaryAddEvent<TKey, TValue>>();
        private readonly Subject<DictionaryReplaceEvent<TKey, TValue>> onReplace = new Subject<DictionaryReplaceEvent<TKey, TValue>>();

        public IObservable<DictionaryAddEvent<TKey, TValue>> ObserveAdd()
        {
            return onAdd;
        }

        public IObservable<DictionaryReplaceEvent<TKey, TValue>> ObserveReplace()
        {
            return onReplace;
        }

        public TValue this[TKey key]
        {
            get => inner[key];
            set
            {
                if (inner.TryGetValue(key, out var oldValue))
                {
                    inner[key] = value;
                    onReplace.OnNext(new DictionaryReplaceEvent<TKey, TValue>(key, oldValue, value));
                }
                else
                {
                    Add(key, value);
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            inner.Add(key, value);
            onAdd.OnNext(new DictionaryAddEvent<TKey, TValue>(key, value));
        }

        public ICollection<TKey> Keys => inner.Keys;
        public ICollection<TValue> Values => inner.Values;
        public int Count => inner.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(TKey key) => inner.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => inner.TryGetValue(key, out value);
        /// <summary>
        /// Removing and clearing notify no observer here. UniRx's ReactiveDictionary reports them
        /// through ObserveRemove and ObserveReset, and reports count changes through
        /// ObserveCountChanged; none of these exist in this stub.
        /// </summary>
        public bool Remove(TKey key) => inner.Remove(key);
        public void Clear() => inner.Clear();
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)inner).Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => ((ICollection<KeyValuePair<TKey, TValue>>)inner).CopyTo(array, index);
        public bool Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)inner).Remove(item);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => inner.GetEnumerator();
    }
}
