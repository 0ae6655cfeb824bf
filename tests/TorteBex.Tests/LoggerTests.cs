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
            log.MaxLogSize = 0;
            try
            {
                for (int i = 0; i < 6; i++)
                {
                    log.WriteLine("Roll-over line " + i);
                }
            }
            finally
            {
                log.MaxLogSize = maxLogSize;
            }

            Assert.Equal(Path.GetFullPath("testlogs"), Path.GetDirectoryName(Path.GetFullPath(log.LogPath)));
            Assert.Equal(3, Directory.GetFiles("testlogs", "*EmailDelegate*.log").Length);
            Assert.Matches(@"^\S+ \| \S+ \| Roll-over line 5", File.ReadAllText(log.LogPath));
        }
    }
}
