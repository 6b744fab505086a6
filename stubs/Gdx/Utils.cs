// Stand-in for Gdx's list helpers: Gdx.Utils and the IList extensions (get, peek, add) and SetName.
using System.Collections.Generic;

namespace Gdx
{
    public static class Utils
    {
        /// <summary>
        /// identity compares references (values for value types); otherwise Equals is used.
        /// </summary>
        public static bool contains<T>(IList<T> list, T item, bool identity)
        {
            foreach (var e in list)
            {
                if (identity && !typeof(T).IsValueType ? ReferenceEquals(e, item) : EqualityComparer<T>.Default.Equals(e, item))
                {
                    return true;
                }
            }
            return false;
        }

        public static T randomAndRemove<T>(List<T> list)
        {
            int index = UnityEngine.Random.Range(0, list.Count);
            T item = list[index];
            list.RemoveAt(index);
            return item;
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// The element at index, or the default (null) when index is out of range.
        /// </summary>
        public static T get<T>(this IList<T> list, int index)
        {
            return index >= 0 && index < list.Count ? list[index] : default(T);
        }

        /// <summary>
        /// The last element, or the default when the list is empty.
        /// </summary>
        public static T peek<T>(this IList<T> list)
        {
            return list.Count > 0 ? list[list.Count - 1] : default(T);
        }

        public static void add<T>(this IList<T> list, T item)
        {
            list.Add(item);
        }

        public static T SetName<T>(this T obj, string name) where T : UnityEngine.Object
        {
            obj.name = name;
            return obj;
        }
    }
}
