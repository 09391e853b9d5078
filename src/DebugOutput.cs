namespace News
{
    public static class DebugOutput
    {
        /// <summary>
        /// Writes one event line, with the time, to the trace output.
        /// </summary>
        public static void WriteEvent(string message)
        {
            System.Diagnostics.Trace.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }
    }
}
