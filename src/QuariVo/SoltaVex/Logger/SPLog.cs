/*
 * Appends formatted, optionally timestamped messages to log files named by prefix and the current
 * date stamp. Both trace methods write only while TraceOn is set, and they find the file through
 * LogfilePathname. That method builds the path from PathConfig, creates its folder, and caches the
 * path in a static table keyed by date stamp. Any failure while finding the file or writing to it
 * is caught and passed to the optional error handler.
 */
namespace SoltaVex.Logger
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// SPLog - Utility class to log a series of activities.
    /// 
    /// Messages can be logged using calls such as:
    ///     Trace("mylog", "User is {0}", User.Name);
    ///     Trace("mylog", "Message only");
    /// 
    /// Messages are appended to files named as "prefix_yyyymmdd.log".
    /// In this example the corresponding log file is "mylog_20120702.log"
    /// </summary>
    public class SPLog
    {
        /// <summary>
        /// Shared by every instance, this maps a date stamp to a table from cache key (log path
        /// plus prefix) to full file path. It holds entries for one stamp at a time.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> DateLogfilePathnameDict = new Dictionary<string, Dictionary<string, string>>();

        public SPLog()
        {
            // These characters are added to the platform's invalid set when the prefix and log
            // path are cleaned, so the prefix "my.log" becomes "my_log".
            PathConfig.InvalidFilenameChars.Add(' ');
            PathConfig.InvalidFilenameChars.Add('.');
            PathConfig.InvalidFilenameChars.Add(':');
            PathConfig.InvalidFilenameChars.Add('*');
            PathConfig.InvalidFilenameChars.Add('?');
        }

        /// <summary>
        /// As SPLog(), and hands the message of a trace that could not be written to errorHandler.
        /// </summary>
        public SPLog(Action<string> errorHandler) : this()
        {
            _errorHandler = errorHandler;
        }

        private readonly Action<string> _errorHandler;

        /// <summary>
        /// Defaults to false, so nothing is written until a caller turns tracing on.
        /// </summary>
        public bool TraceOn { get; set; }
        public string MessageTimestampFormat { get; set; } = "MM/dd/yyyy HH:mm:ss.fff";
        public PathConfiguration PathConfig { get; } = new PathConfiguration();
        /// <summary>
        /// Subfolder under BaseLogPath used by Trace; null or whitespace writes straight into the
        /// base folder.
        /// </summary>
        public string DefaultLogPath { get; set; }

        /// <summary>
        /// Log a message to the trace file.
        /// </summary>
        /// <param name="filenamePrefix">Filename prefix used to build log filename.</param>
        /// <param name="message">Message to be trace-logged.</param>
        public void Trace(string filenamePrefix, string message, params object[] args)
        {
            TraceWithPath(DefaultLogPath, filenamePrefix, message, args);
        }

        public void TraceWithPath(string logPath, string filenamePrefix, string message, params object[] args)
        {
            if (TraceOn)
            {
                try
                {
                    // The writer appends and is disposed after each message, so every call opens
                    // and closes the file.
                    using (var sw = new StreamWriter(LogfilePathname(logPath, filenamePrefix, PathConfig), true))
                    {
                        // With no args, a message holding literal braces throws FormatException,
                        // which is caught below and dropped if there is no handler.
                        var msg = string.Format(message, args);
                        if (!string.IsNullOrEmpty(MessageTimestampFormat))
                        {
                            msg = $"{DateTime.Now.ToString(MessageTimestampFormat)}|{msg}";
                        }

                        sw.WriteLine(msg);
                    }
                }
                catch (Exception exception)
                {
                    _errorHandler?.Invoke(exception.Message);
                }
            }
        }

        #region Internal

        private static string GetApplicationPath()
        {
            try
            {
                // CodeBase is a file URI, so its escaped path is unescaped and then trimmed to the
                // directory. Failures fall back to the current directory, then the temp folder.
                var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);

                return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
            }
            catch
            {
                try
                {
                    return Directory.GetCurrentDirectory();
                }
                catch
                {
                    return Path.GetTempPath();
                }
            }
        }

        private static string LogfilePathname(string logPath, string filenamePrefix, PathConfiguration pathConfig)
        {
            // The stamp comes from the current time, so file names roll over whenever the
            // formatted stamp changes, which is daily with the default format.
            var dateStampStr = DateTime.Now.ToString(pathConfig.FilenameDateStampFormat);
            string logfilePathname = null;
            string key;
            if (!string.IsNullOrWhiteSpace(logPath))
            {
                var keyBuilder = new StringBuilder(logPath);
                if (!logPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    keyBuilder.Append(Path.DirectorySeparatorChar);
                }

                key = keyBuilder.Append(filenamePrefix).ToString();
            }
            else
            {
                key = filenamePrefix;
            }

            if (DateLogfilePathnameDict.ContainsKey(dateStampStr))
            {
                DateLogfilePathnameDict[dateStampStr].TryGetValue(key, out logfilePathname);
            }

            // On a cache miss, the path is built in this order: app folder, base path, cleaned log
            // path, cleaned prefix with separator, stamp and extension.
            if (logfilePathname == null)
            {
                if (string.IsNullOrWhiteSpace(pathConfig.BaseLogPath))
                {
                    // This is thrown inside TraceWithPath's try block, so it reaches the error
                    // handler rather than the caller.
                    throw new Exception("SPLog: The base log path (PathConfig.BaseLogPath) required.");
                }

                var sb = new StringBuilder();
                if (pathConfig.UseAppPath)
                {
                    sb
                        .Append(GetApplicationPath())
                        .Append(Path.DirectorySeparatorChar);
                }

                sb.Append(pathConfig.BaseLogPath);
                if (!pathConfig.BaseLogPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    sb.Append(Path.DirectorySeparatorChar);
                }

                if (!string.IsNullOrWhiteSpace(logPath))
                {
                    sb.Append(logPath.ReplaceInvalidPathChars(pathConfig.ReplacementFilenameChar, pathConfig.InvalidFilenameChars));
                    if (!logPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        sb.Append(Path.DirectorySeparatorChar);
                    }
                }

                // This runs only on a cache miss and creates any missing folders in the chain. It
                // does nothing when they already exist.
                Directory.CreateDirectory(sb.ToString());

                if (!string.IsNullOrWhiteSpace(filenamePrefix))
                {
                    sb.Append(filenamePrefix.ReplaceInvalidFilenameChars(pathConfig.ReplacementFilenameChar, pathConfig.InvalidFilenameChars));
                    if (!string.IsNullOrWhiteSpace(pathConfig.FilenamePrefixSeparator))
                    {
                        sb.Append(pathConfig.FilenamePrefixSeparator);
                    }
                }

                // With the default settings, app folder C:\App, no log path and the prefix
                // "mylog", the result is C:\App\Trace\mylog_ followed by the yyyyMMdd stamp and
                // ".log".
                logfilePathname = sb.Append(dateStampStr).Append(pathConfig.FilenameExtension).ToString();
                DateLogfilePathnameDict.TryGetValue(dateStampStr, out var nameDict);
                if (nameDict == null)
                {
                    // A missing table means the stamp has changed, so entries for the old stamp
                    // are discarded before the new table is added.
                    DateLogfilePathnameDict.Clear();
                    nameDict = new Dictionary<string, string>();
                    DateLogfilePathnameDict.Add(dateStampStr, nameDict);
                }

                nameDict.Add(key, logfilePathname);
            }

            return logfilePathname;
        }
        #endregion Internal
    }
}
