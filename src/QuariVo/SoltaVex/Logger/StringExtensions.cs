namespace SoltaVex.Logger
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// String utility extensions.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Returns a copy of the given path with invalid path characters replaced with the
        /// supplied replacement character (default '_').
        /// </summary>
        /// <param name="path">Path to convert.</param>
        /// <param name="replacementChar">Character used to replace invalid characters.</param>
        /// <param name="additionalInvalidChars">Additional invalid characters to be replaced.
        ///     These could include, for example, characters not included in PathInvalidChars
        ///     such as '.' (Path.GetInvalidPathChars() does NOT include '.') or parts of a path
        ///     (file prefix?) that are desired to be replaced.
        /// </param>
        /// <returns>Path copy with invalid path characters replaced with the replacement character.</returns>
        public static string ReplaceInvalidPathChars(this string path, char replacementChar = '_', IEnumerable<char> additionalInvalidChars = null)
        {
            // '.' is not in this list, which is why callers pass extras such as those SPLog adds.
            var invalidPathChars = Path.GetInvalidPathChars().ToList();
            if (additionalInvalidChars != null)
            {
                invalidPathChars.AddRange(additionalInvalidChars);
            }

            // Returns the original instance untouched when nothing needs replacing, avoiding an
            // allocation.
            return path.IndexOfAny(invalidPathChars.ToArray()) >= 0
                ?   path.ReplaceInvalidChars(invalidPathChars, replacementChar)
                :   path;
        }

        /// <summary>
        /// Returns a copy of the given filename with invalid filename characters replaced with the
        /// supplied replacement character (default '_').
        /// </summary>
        /// <param name="filename">Path to convert.</param>
        /// <param name="replacementChar">Character used to replace invalid characters.</param>
        /// <param name="additionalInvalidChars">Additional invalid characters to be replaced.
        ///     These could include, for example, characters not included in PathInvalidChars
        ///     such as '.' (Path.GetInvalidPathChars() does NOT include '.') or parts of a path
        ///     (file prefix?) that are desired to be replaced.
        /// </param>
        /// <returns>Path copy with invalid path characters replaced with the replacement character.</returns>
        public static string ReplaceInvalidFilenameChars(this string filename, char replacementChar = '_', IEnumerable<char> additionalInvalidChars = null)
        {
            // Unlike the path list this includes directory separators, so a filename can never
            // introduce subfolders.
            var invalidFileNameChars = Path.GetInvalidFileNameChars().ToList();
            if (additionalInvalidChars != null)
            {
                invalidFileNameChars.AddRange(additionalInvalidChars);
            }

            // A null filename throws here; SPLog only calls this after checking for null or
            // whitespace.
            return filename.IndexOfAny(invalidFileNameChars.ToArray()) >= 0
                ? filename.ReplaceInvalidChars(invalidFileNameChars, replacementChar)
                : filename;
        }

        /// <summary>
        /// Returns copy of the given string with invalid characters replaced with the
        /// supplied replacement character (default '_').
        /// </summary>
        /// <param name="str">String to inspect.</param>
        /// <param name="invalidChars">Characters deemed invalid.</param>
        /// <param name="replacementChar">Character used to replace invalid characters.</param>
        /// <returns>String copy with invalid characters replaced with the replacement character.</returns>
        public static string ReplaceInvalidChars(this string str, IEnumerable<char> invalidChars, char replacementChar = '_')
        {
            var charArray = str.ToCharArray();
            for (var i = 0; i < charArray.Length; i++)
            {
                // Contains is a linear scan per character, fine for the short lists used here;
                // duplicates in the list are harmless.
                if (invalidChars.Contains(charArray[i]))
                {
                    charArray[i] = replacementChar;
                }
            }

            return new string(charArray);
        }
    }
}
