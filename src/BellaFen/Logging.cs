/*
 * Appends timestamped, pipe-separated lines to a per-day log file when tracing is on; audit
 * records are formatted into a message and sent through the same writer.
 */
using BellaFen.Extensions;
using System;
using System.IO;

namespace BellaFen
{
    public class Logging
    {
        public static bool WriteAuditRecord(string username, int auditResultCode, short auditSeverity, string message)
        {
            return WriteTraceFile(username, string.Format("ErrorCode {0}, Severity {1}, {2}", auditResultCode, auditSeverity, message));
        }

        public static bool WriteTraceFile(string username, string message)
        {
            try
            {
                // With tracing off, nothing is written and the call still returns true.
                if (!SyleLioConfiguration.IsTracingOn())
                {
                    return true;
                }

                var now = DateTime.Now;
                var path = GetCurrentFilePathName(now);
                var entry = $"{now:MM/dd/yyyy HH:mm:ss.fff}|{username}|{message}";

                // Append mode creates the day's file if needed, and each call opens and closes it.
                using (var file = new StreamWriter(path, true))
                {
                    file.WriteLine(entry);
                }
            }
            catch (Exception)
            {
            }

            // Every path returns true, even when writing threw.
            return true;
        }

        private static string GetCurrentFilePathName(DateTime now)
        {
            string sPathFile = SyleLioConfiguration.TraceFilePath.IsNullOrEmpty() ? @"C:\temp\" : SyleLioConfiguration.TraceFilePath;
            // The configured path must end with a separator, since the date is joined straight on;
            // month 3, day 5 gives a name ending "0305.log".
            return sPathFile + now.Year + now.Month.ToString().PadLeft(2, '0') + now.Day.ToString().PadLeft(2, '0') + ".log";
        }
    }
}
