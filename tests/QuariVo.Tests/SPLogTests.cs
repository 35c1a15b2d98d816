/*
 * Checks SPLog tracing inside a fresh folder under the temp directory. With tracing on, each
 * TraceWithPath call adds one line to a dated file. With tracing off nothing is written, and a
 * format that fails is reported to the error callback.
 */
using System;
using System.IO;
using SoltaVex.Logger;
using Xunit;

namespace QuariVo.Tests
{
    public class SPLogTests
    {
        [Fact]
        public void TraceWithPath_AppendsToTheDailyFileThatPathConfigurationNames()
        {
            var baseDir = Path.Combine(Path.GetTempPath(), "splog" + Guid.NewGuid().ToString("N"));
            var log = new SPLog { TraceOn = true };
            log.PathConfig.UseAppPath = false;
            log.PathConfig.BaseLogPath = baseDir;

            log.TraceWithPath("sub", "my.log", "User is {0}", "Bob");
            log.TraceWithPath("sub", "my.log", "second");

            // Expected file name: "my.log" becomes "my_log_" plus the local date as yyyyMMdd plus
            // ".log", inside the "sub" folder.
            var file = Path.Combine(baseDir, "sub", "my_log_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            var lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("|User is Bob", lines[0]);
            Assert.EndsWith("|second", lines[1]);
        }

        [Fact]
        public void Trace_IsSilentWhenOff_AndReportsAFailedWriteToTheErrorHandler()
        {
            var baseDir = Path.Combine(Path.GetTempPath(), "splog" + Guid.NewGuid().ToString("N"));
            string error = null;
            var log = new SPLog(message => error = message) { DefaultLogPath = "x" };
            log.PathConfig.UseAppPath = false;
            log.PathConfig.BaseLogPath = baseDir;
            log.Trace("off", "not written");
            Assert.False(Directory.Exists(baseDir));

            log.TraceOn = true;
            // The format has two placeholders but gets one argument, so formatting fails; the
            // callback must then hold a message.
            log.Trace("bad", "{0} {1}", "only one arg");
            Assert.NotNull(error);
        }
    }
}
