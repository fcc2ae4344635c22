/*
 * Appends timestamped lines to one log file under the Brasanix root. Writes are serialised within
 * the process by one lock, and every I/O failure is swallowed, so logging never throws into
 * callers. The static constructor resolves the path and rotates an oversized file once, when the
 * type is first used. If that setup throws, LogFile stays null and every Write does nothing.
 */
using System;
using System.IO;
using System.Text;

namespace Brasanix.Core
{
    /// <summary>
    /// Файловый журнал Brasanix: %LocalAppData%\Brasanix\brasanix.log.
    /// Это первое, что читают после сбоя.
    /// </summary>
    public static class BrasanixLog
    {
        /// <summary>
        /// 4 × 1024 × 1024 = 4,194,304 bytes; a file at or above this size is moved aside by
        /// Rotate.
        /// </summary>
        private const long MaxBytes = 4L * 1024 * 1024;
        private static readonly object Sync = new object();
        private static readonly string LogFile;
        /// <summary>UTF-8 с BOM: кодировка объявлена явно, без догадок по содержимому.</summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

        static BrasanixLog()
        {
            try
            {
                BrasanixPaths.Ensure(BrasanixPaths.Root);
                LogFile = BrasanixPaths.LogFile;
                Rotate();
            }
            catch
            {
                // With LogFile null, every later Write returns at once and nothing is written.
                LogFile = null;
            }
        }

        public static void Write(string message)
        {
            if (LogFile == null)
            {
                return;
            }

            try
            {
                lock (Sync)
                {
                    if (!File.Exists(LogFile))
                    {
                        // A missing file is first created through the BOM-emitting encoding, so
                        // the preamble comes before the first appended line.
                        File.WriteAllText(LogFile, string.Empty, Utf8);
                    }

                    File.AppendAllText(LogFile,
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine), Utf8);
                }
            }
            catch
            {
            }
        }

        public static void Write(string message, Exception ex)
        {
            // The exception's ToString is appended, so the line carries its type, message and
            // stack trace.
            Write(ex == null ? message : message + ": " + ex);
        }

        private static void Rotate()
        {
            try
            {
                var info = new FileInfo(LogFile);
                if (!info.Exists || info.Length < MaxBytes)
                {
                    return;
                }

                // Only one earlier generation is kept: any existing .old file is deleted before
                // the current log takes its name.
                var old = LogFile + ".old";
                if (File.Exists(old))
                {
                    File.Delete(old);
                }

                File.Move(LogFile, old);
            }
            catch
            {
            }
        }
    }
}
