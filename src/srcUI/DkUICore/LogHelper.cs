using System;
using System.IO;
using System.Threading;

namespace Diskeeper.Core
{
    /// <summary>
    /// Writes the UI library's log, one line a message, to IxtaNex.log in the temporary folder.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object _logLock = new object();
        private static StreamWriter _writer;

        public static void Log(string message)
        {
            lock (_logLock)
            {
                try
                {
                    if (_writer == null)
                    {
                        _writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "IxtaNex.log"), true);
                        _writer.AutoFlush = true;
                    }

                    _writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, message);
                }
                catch (IOException)
                {
                    // The log is best effort: a locked or full disk must not stop the UI.
                }
            }
        }

        public static void Log(Exception ex, string context)
        {
            Log(context + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
