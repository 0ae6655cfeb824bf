/*
 * Checks the file output of the shared Logger instance. With MaxLogSize at 0, every line rolls the
 * file over, and after six such lines only three *EmailDelegate*.log files remain in testlogs.
 * With level INFO, a FATAL line is written and a DEBUG line dropped. The size and level are
 * restored in finally, because Logger.Instance outlives the test.
 */
using System.IO;
using TorteBex.Logging;
using Xunit;

namespace TorteBex.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void FileLogRollsOverInItsFolderAndKeepsThreeFiles()
        {
            Logger log = Logger.Instance;
            log.InitializeLogOutput("File", 1);
            long maxLogSize = log.MaxLogSize;
            LOG_LEVEL configuredLevel = log.ConfiguredLevel;
            log.MaxLogSize = 0;
            try
            {
                for (int i = 0; i < 6; i++)
                {
                    log.WriteLine("Roll-over line " + i);
                }
                log.ConfiguredLevel = LOG_LEVEL.INFO;
                log.WriteLine(LOG_LEVEL.FATAL, "Fatal line");
                log.WriteLine(LOG_LEVEL.DEBUG, "Debug line");
            }
            finally
            {
                log.MaxLogSize = maxLogSize;
                log.ConfiguredLevel = configuredLevel;
            }
            log.WriteLine("Levels written");

            Assert.Equal(Path.GetFullPath("testlogs"), Path.GetDirectoryName(Path.GetFullPath(log.LogPath)));
            Assert.Equal(3, Directory.GetFiles("testlogs", "*EmailDelegate*.log").Length);
            string text = File.ReadAllText(log.LogPath);
            // The current file begins with the last roll-over line, after two fields that are each
            // followed by a pipe.
            Assert.Matches(@"^\S+ \| \S+ \| Roll-over line 5", text);
            Assert.Contains("Fatal line", text);
            Assert.DoesNotContain("Debug line", text);
        }
    }
}
