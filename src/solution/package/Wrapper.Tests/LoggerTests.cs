using System.IO;
using Xunit;

namespace UpdateWrapper.Tests
{
    [Collection("host")]
    public class LoggerTests
    {
        private readonly Host mHost;

        public LoggerTests(Host host)
        {
            mHost = host;
        }

        [Fact]
        public void WritesDebugMessagesOnlyInDebugAndScrubs()
        {
            Logger.mLogFile = mHost.mDir + "/logger-test.log";
            Logger log = new Logger("JALRETOR Wrapper", false);
            log.mScrub.Add("S3cretKey", "S...y");
            log.Message("debug only");
            log.Info("info with S3cretKey");
            log.Error("error line");
            string text = File.ReadAllText(Logger.mLogFile);
            Assert.DoesNotContain("debug only", text);
            Assert.Contains("info with S...y", text);
            Assert.Contains("Error: error line", text);
            Assert.DoesNotContain("S3cretKey", text);

            log.mDebug = true;
            log.Message("debug now");
            Assert.Contains("debug now", File.ReadAllText(Logger.mLogFile));

            string events = "";
            foreach (string entry in Directory.GetFiles(mHost.mDir + "/eventlog", "*.log", SearchOption.AllDirectories))
            {
                events += File.ReadAllText(entry);
            }
            Assert.Contains("Source: JALRETOR Wrapper", events);
            Assert.Contains("info with S...y", events);
            Assert.DoesNotContain("S3cretKey", events);
        }
    }
}
