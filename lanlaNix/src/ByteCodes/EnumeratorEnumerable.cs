using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime;
#if !NET_4
#endif
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    internal sealed partial class EnumeratorEnumerable<T> : IEnumerable<T> where T : class
    {
        public static readonly EnumeratorEnumerable<T> Default = new EnumeratorEnumerable<T>(new EnumeratorEnumerable<T>.EmptyEnumerator());
        System.Collections.Generic.IEnumerator<T> enumerator;
        public EnumeratorEnumerable(System.Collections.Generic.IEnumerator<T> enumerator) { this.enumerator = enumerator; }

        public System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
