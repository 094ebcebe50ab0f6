namespace Sonata.UtilsCOM
{
    public delegate void VoidDelegate<T>(T value);

    public enum LogType
    {
        Net
    }

    /// <summary>
    /// The application's debug log: each message goes to System.Diagnostics.Trace, tagged with its
    /// log type. With trace set, the message also carries the caller's source locations.
    /// </summary>
    public static class SonDebug
    {
        public static void Log(LogType type, string message, bool trace)
        {
            if (trace) message = SonException.Trace(message);
            System.Diagnostics.Trace.WriteLine(message, type.ToString());
        }
    }
}
