/*
 * Writes one line per call to a daily trace file, but only when appSettings Server.Trace is
 * switched on. Each call takes the current time, builds the file name from that day and appends a
 * "time|user|message" line. The file is opened and closed again on every call. Any failure along
 * the way is swallowed, so callers always get true and tracing never stops the caller.
 */
using System;
using System.Configuration;
using System.IO;

namespace ConfigurationManagementLib
{
    /// <summary>
    /// The daily trace file, as the web sites write it: on when appSettings Server.Trace is true,
    /// in the folder appSettings Server.TraceFilePath names.
    /// </summary>
    public class Logging
    {
        public static bool WriteTraceFile(string username, string message)
        {
            try
            {
                // A missing or unrecognised setting counts as off, and off still returns true.
                if (!IsValueTrue(ConfigurationManager.AppSettings["Server.Trace"]))
                {
                    return true;
                }

                // One timestamp serves both the file name and the line, so a line written just
                // after midnight lands in the file of the day it is stamped with.
                var now = DateTime.Now;
                var path = GetCurrentFilePathName(now);
                var entry = $"{now:MM/dd/yyyy HH:mm:ss.fff}|{username}|{message}";

                // Passing true appends to the day's file and creates it when it does not yet
                // exist.
                using (var file = new StreamWriter(path, true))
                {
                    file.WriteLine(entry);
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        private static bool IsValueTrue(string value)
        {
            // TRUE, YES and Y match in any case, while 1 must match exactly; a value with spaces
            // around it, such as " true", is not trimmed and counts as false.
            return !string.IsNullOrWhiteSpace(value) && (value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                                                         || value.Equals("YES", StringComparison.OrdinalIgnoreCase)
                                                         || value.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                                                         value.Equals("1"));
        }

        private static string GetCurrentFilePathName(DateTime now)
        {
            var traceFilePath = ConfigurationManager.AppSettings["Server.TraceFilePath"];
            // With no Server.TraceFilePath setting, the folder falls back to C:\temp\.
            string sPathFile = string.IsNullOrEmpty(traceFilePath) ? @"C:\temp\" : traceFilePath;
            // Month and day are padded to two digits after the four-digit year, so month 3 and day
            // 5 give a name ending in 0305.log.
            return sPathFile + now.Year + now.Month.ToString().PadLeft(2, '0') + now.Day.ToString().PadLeft(2, '0') + ".log";
        }
    }
}
