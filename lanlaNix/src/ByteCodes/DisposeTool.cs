/*
 * Disposes an object when it is not null and returns null, so a caller can clear a field in one
 * assignment.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class DisposeTool
    {
        public static T Dispose<T>(T obj) where T : class, IDisposable
        {
            if (obj != null)
            {
                obj.Dispose();
            }
            return null;
        }
    }
}
