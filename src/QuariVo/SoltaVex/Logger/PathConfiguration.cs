/*
 * Holds the settings SPLog uses to build log file paths: the folder location, character cleanup,
 * and the prefix, date stamp and extension parts of each name.
 */
namespace SoltaVex.Logger
{
    using System.Collections.Generic;

    public class PathConfiguration
    {
        public bool UseAppPath { get; set; } = true;
        public string BaseLogPath { get; set; } = "Trace\\";
        public IList<char> InvalidFilenameChars { get; } = new List<char>();
        public string FilenamePrefixSeparator { get; set; } = "_";
        public string FilenameDateStampFormat { get; set; } = "yyyyMMdd";
        public string FilenameExtension { get; set; } = ".log";
        public char ReplacementFilenameChar { get; set; } = '_';
    }
}
