/*
 * Attaches a logging handler to a performance source when performance tracking is enabled. Each
 * report logs the name and size given here along with the report's count, size and message, then
 * runs the optional callback. With tracking off nothing is attached and null is returned.
 */
using static lanlaNix.LocalServer.BoxSystem;

namespace lanlaNix.ByteCodes
{
    internal sealed class PerformanceWatch
    {
        public static PerformanceHandler Watch(IPerformanceSource source, string name, long size, Callback onReport = null)
        {
            if (Performance.Enable)
            {
                PerformanceHandler handler = (target, data, message) =>
                {
                    Logger.Performance.Log(new object[] { name, size, data.Count, data.Size, message });
                    if (onReport != null)
                    {
                        onReport.Invoke();
                    }
                };
                source.AddHandler(handler);
                return handler;
            }
            return null;
        }
    }
}
