/*
 * Holds two public counters, a count and a size, with no behavior.
 */
namespace lanlaNix.ByteCodes
{
    internal sealed class PerformanceData
    {
        public long Count;
        public long Size;
    }
}
