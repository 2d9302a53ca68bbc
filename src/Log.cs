/*
 * Appends timestamped lines to launcher.log in the folder last passed to Open. One lock serializes
 * the path change and every write, so rotation and appends from different threads never
 * interleave.
 */
using System;
using System.IO;
using System.Text;

namespace TorriFen
{
    /// One small text log per data root, rotated at 1 MB. Failures here are swallowed:
    /// logging must never be the thing that stops a launch.
    internal static class Log
    {
        const long MaxBytes = 1024 * 1024;
        static readonly object Gate = new object();
        /// <summary>
        /// Null until Open succeeds; Write drops messages until then.
        /// </summary>
        static string file;

        public static bool Verbose;

        public static void Open(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                lock (Gate) file = Path.Combine(dir, "launcher.log");
            }
            catch { }
        }

        public static void Info(string message) { Write("INFO", message); }

        public static void Error(string message, Exception error)
        {
            // Unwraps reflection and aggregate wrappers, so the logged type and message come from
            // the underlying exception.
            while (error != null && (error is System.Reflection.TargetInvocationException
                || error is AggregateException) && error.InnerException != null)
                error = error.InnerException;
            Write("ERROR", message + (error == null ? "" : ": " + error.GetType().Name + ": " + error.Message));
        }

        static void Write(string level, string message)
        {
            lock (Gate)
            {
                if (file == null) return;
                try
                {
                    var info = new FileInfo(file);
                    // Rotates on the first write after the file passes 1 MB, keeping one previous
                    // file as launcher.log.1 and losing anything older.
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        var old = file + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(file, old);
                    }
                    var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",
                        System.Globalization.CultureInfo.InvariantCulture)
                        + " " + level + " " + message + Environment.NewLine;
                    // UTF-8 without a byte-order mark.
                    File.AppendAllText(file, line, new UTF8Encoding(false));
                }
                catch { }
            }
        }
    }
}
