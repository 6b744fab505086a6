/*
 * Creates a buffer pool of at least one unit, so a zero or negative size becomes 1, and hands the
 * pool to PerformanceWatch.
 */
namespace lanlaNix.ByteCodes
{
    internal class SwapFileBuffer
    {
        public static BufferPool Create(int size)
        {
            if (size < 1)
            {
                size = 1;
            }
            BufferPool pool = new BufferPool(size);
            PerformanceWatch.Watch(pool, "DatabaseConfig.SwapFileBuffer", size, null);
            return pool;
        }
    }
}
