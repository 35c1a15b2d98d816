/*
 * Tests the console helpers by replacing standard input and output with in-memory text, running
 * one call, and checking both the written text and the value returned. Because the console streams
 * are process-wide, Run swaps them only while its action runs.
 */
using System;
using System.IO;
using ElsaRix.Console;
using Xunit;

namespace ElsaRix.Tests
{
    public class ConsoleManagerTests
    {
        /// <summary>
        /// Runs action with input as standard input and returns what it wrote, with carriage
        /// returns removed so expectations written with "\n" also match "\r\n" output.
        /// </summary>
        private static string Run(string input, Action action)
        {
            TextReader oldIn = System.Console.In;
            TextWriter oldOut = System.Console.Out;
            StringWriter output = new StringWriter();
            // The finally block restores the original streams even if action or an assertion
            // inside it throws, so later tests write to the real console again.
            try
            {
                System.Console.SetIn(new StringReader(input));
                System.Console.SetOut(output);
                action();
            }
            finally
            {
                System.Console.SetIn(oldIn);
                System.Console.SetOut(oldOut);
            }

            return output.ToString().Replace("\r", "");
        }

        [Fact]
        public void WriteLinePrefixesTheSeverity()
        {
            // A severity adds a prefix and a pipe, WARN for Warning and ERR for Error, while the
            // overload without a severity writes the bare text.
            Assert.Equal("WARN|low disk\nERR|failed\nplain\n", Run("", () =>
            {
                ConsoleManager.WriteLine(ConsoleManager.ConsoleSeverity.Warning, "low disk");
                ConsoleManager.WriteLine(ConsoleManager.ConsoleSeverity.Error, "failed");
                ConsoleManager.WriteLine("plain");
            }));
        }

        [Fact]
        public void PromptForQuestionTakesTheAnswerOrTheDefault()
        {
            string answer = null;
            // The question is written with a colon and a newline, and a typed answer takes
            // precedence over the default.
            Assert.Equal("Name:\n", Run("alice\n", () => answer = ConsoleManager.PromptForQuestion("bob", "Name")));
            Assert.Equal("alice", answer);
            Run("\n", () => answer = ConsoleManager.PromptForQuestion("bob", "Name"));
            Assert.Equal("bob", answer);
            // Without a default an empty answer asks again.
            Run("\ncarol\n", () => answer = ConsoleManager.PromptForQuestion(null, "Name"));
            Assert.Equal("carol", answer);
        }

        [Fact]
        public void PromptForAnyKeyToEndReadsStandardInput()
        {
            // With input redirected, one character on standard input ends the wait, and only the
            // message is written.
            Assert.Equal("Done\n", Run("x", () => ConsoleManager.PromptForAnyKeyToEnd("Done")));
        }

        [Fact]
        public void PromptForPelreZaFolderFindsWebConfigOrQuits()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pelreza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string webConfig = Path.Combine(folder, "web.config");
                File.WriteAllText(webConfig, "<configuration />");
                string missing = Path.Combine(folder, "missing");
                string result = null;

                // The first folder has no web.config, so the full missing path is reported and the
                // prompt repeats; the second answer returns the path of the file, not the folder.
                string output = Run(missing + "\n" + folder + "\n", () => result = ConsoleManager.PromptForPelreZaFolder(null, "Site"));
                Assert.Equal(webConfig, result);
                Assert.Contains("File " + Path.Combine(missing, "web.config") + " does not exist", output);

                Run("\n", () => result = ConsoleManager.PromptForPelreZaFolder(folder, "Site"));
                Assert.Equal(webConfig, result);
                // Typing q gives up and returns an empty string instead of a path.
                Run("q\n", () => result = ConsoleManager.PromptForPelreZaFolder(folder, "Site"));
                Assert.Equal(string.Empty, result);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
