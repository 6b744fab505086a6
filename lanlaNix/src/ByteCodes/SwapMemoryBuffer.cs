/*
 * Creates a buffer pool of at least one unit and asks for it to be watched only while the watching
 * flag is on.
 */
using static lanlaNix.LocalServer.BoxSystem;

namespace lanlaNix.ByteCodes
{
    internal sealed class SwapMemoryBuffer
    {
        /// <summary>
        /// Starts from the tracking setting. The callback given to each watch turns it off at the
        /// first report, so pools created afterwards are not watched, while handlers already
        /// attached stay attached.
        /// </summary>
        private static bool watching = Performance.Enable;

        private static void StopWatching()
        {
            watching = false;
        }

        public static BufferPool Create(int size)
        {
            if (size < 1)
            {
                size = 1;
            }
            BufferPool pool = new BufferPool(size);
            if (watching)
            {
                PerformanceWatch.Watch(pool, "DatabaseConfig.SwapMemoryBuffer", size, new Callback(StopWatching));
            }
            return pool;
        }
    }
}
