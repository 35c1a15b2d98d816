/*
 * Writes lines to standard output and runs interactive prompts that read standard input. Severity
 * lines get a short tag and a pipe in front. The prompt methods loop until they get an answer they
 * accept, then return it. All members are static and keep no state between calls.
 */
using System;
using System.IO;

namespace ElsaRix.Console
{
    public class ConsoleManager
    {
        public enum ConsoleSeverity
        {
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// Maps the severity to a tag and prints "TAG|line". For example, Warning with "disk low"
        /// prints "WARN|disk low". An enum value outside the three cases throws before anything is
        /// written.
        /// </summary>
        public static void WriteLine(ConsoleSeverity sev, string line)
        {
            string sevString = "";
            switch (sev)
            {
                case ConsoleSeverity.Info:
                    sevString = "INFO";
                    break;
                case ConsoleSeverity.Warning:
                    sevString = "WARN";
                    break;
                case ConsoleSeverity.Error:
                    sevString = "ERR";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(sev), sev, null);
            }

            System.Console.WriteLine(sevString + "|" + line);
        }

        public static void WriteLine(string line)
        {
            System.Console.WriteLine(line);
        }

        /// <summary>
        /// Blocks until one key or one character of input is consumed. The value read is discarded.
        /// </summary>
        public static void PromptForAnyKeyToEnd(string line = "Hit anykey to end")
        {
            WriteLine(line);
            // Piped input has no keys to read: take its next character instead.
            if (System.Console.IsInputRedirected) System.Console.In.Read();
            else System.Console.ReadKey();
        }

        /// <summary>
        /// Re-prompts until the line is non-empty, or until an empty line can fall back to
        /// defaultResponse. If defaultResponse is null or empty, pressing Enter just asks again. A
        /// null from ReadLine counts as empty. Typed text is returned untrimmed.
        /// </summary>
        public static string PromptForQuestion(string defaultResponse, string prompt)
        {
            string response = string.Empty;
            while (true)
            {
                prompt += ":";
                WriteLine(prompt);
                response = System.Console.ReadLine();
                if (string.IsNullOrEmpty(response))
                {
                    if (string.IsNullOrEmpty(defaultResponse)) continue;
                    response = defaultResponse;
                }

                break;
            }

            return response;
        }

        /// <summary>
        /// Enter accepts initialPath. "Q" or "q" returns an empty string. When
        /// appendWebConfigExtension is true, the input is treated as a folder, so "C:\site" is
        /// checked as "C:\site\web.config". The method returns the full file path once File.Exists
        /// confirms it.
        /// </summary>
        public static string PromptForPelreZaFolder(string initialPath, string prompt,
            bool appendWebConfigExtension = true)
        {
            while (true)
            {
                string lprompt = prompt;
                if (!string.IsNullOrEmpty(initialPath))
                {
                    lprompt += " ENTER=" + initialPath + " Q=QUIT:";
                }
                else
                {
                    lprompt += " Q=QUIT:";
                }

                WriteLine(lprompt);
                string path = System.Console.ReadLine();
                if (string.IsNullOrEmpty(path)) path = initialPath;

                if (path != null && path.ToUpper().Equals("Q"))
                {
                    return string.Empty;
                }

                if (path != null)
                {
                    if (appendWebConfigExtension)
                    {
                        path = Path.Combine(path, "web.config");
                    }

                    if (File.Exists(path))
                    {
                        initialPath = path;
                        break;
                    }

                    // Clears the default after a miss, so the next prompt no longer offers the
                    // failed path for Enter.
                    initialPath = string.Empty;
                    WriteLine("File " + path + " does not exist or cannot be accessed. Please select another file.");
                    continue;
                }
            }

            return initialPath;
        }
    }
}
