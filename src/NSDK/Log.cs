/*
 * A process-wide log, Log.I, writes timestamped, levelled lines to a writer the caller supplies.
 * SafeLog wraps it and swallows any exception from logging or formatting. Nothing is written until
 * SetWriter has given a writer and DebugOutputFlags includes File. One lock makes writer changes,
 * writes and flushes happen one at a time.
 */
using System;
using System.IO;

namespace NSDK
{
    /// <summary>
    /// The add-in's log: entries go to the writer set by SetWriter when DebugOutputFlags has File.
    /// </summary>
    public class Log
    {
        [Flags]
        public enum Output2 { None = 0, File = 1 }

        public static readonly Log I = new Log();

        private readonly object sync = new object();
        private TextWriter writer;

        public Output2 DebugOutputFlags { get; set; }
        public bool FlushAfterEachLog { get; set; }
        public bool DoEscape { get; set; }

        public void SetWriter(TextWriter w)
        {
            lock (sync) writer = w;
        }

        public void Debug(string text)
        {
            Write("DEBUG", text);
        }

        public void Error(Exception ex)
        {
            // A null exception still writes an ERROR line, with empty text.
            Write("ERROR", ex == null ? "" : ex.ToString());
        }

        public void Flush()
        {
            lock (sync) if (writer != null) writer.Flush();
        }

        public void FlushAny()
        {
            Flush();
        }

        private void Write(string level, string text)
        {
            lock (sync)
            {
                // Until both hold, entries are dropped, not buffered. DebugOutputFlags starts as
                // None.
                if (writer == null || (DebugOutputFlags & Output2.File) == 0) return;
                // Keeps each entry on one line: "a", CR, LF, "b" is written as the six characters
                // a\r\nb.
                if (DoEscape) text = (text ?? "").Replace("\r", "\\r").Replace("\n", "\\n");
                // Local time to the millisecond, then the level in brackets, then the text.
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + text);
                if (FlushAfterEachLog) writer.Flush();
            }
        }
    }

    /// <summary>
    /// Logging that never throws, for code paths that must go on whatever the log does.
    /// </summary>
    public class SafeLog
    {
        public static readonly SafeLog I = new SafeLog();

        public void Error(Exception ex)
        {
            try { Log.I.Error(ex); } catch (Exception) { }
        }

        public void Debug(string format, params object[] args)
        {
            // A bad format, such as "{1}" with one argument, throws inside the try, so that entry
            // is lost silently.
            try { Log.I.Debug(string.Format(format, args)); } catch (Exception) { }
        }
    }
}
