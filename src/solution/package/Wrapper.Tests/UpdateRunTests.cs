using Xunit;

namespace UpdateWrapper.Tests
{
    [Collection("host")]
    public class UpdateRunTests
    {
        private readonly Host mHost;

        public UpdateRunTests(Host host)
        {
            mHost = host;
        }

        [Fact]
        public void StartsTheInstallOfTheDownloadedPackage()
        {
            Assert.Equal(0, mHost.mRunExitCode);
            string msiexec = mHost.mRunMsiexec;
            Assert.Contains("msiexec [/i] [" + mHost.mDir + "/tmp\\driveclient-1.2.3-en-us.msi] [/qn]", msiexec);
            foreach (string property in new string[] { "APIUSER=alice", "APIKEY=S3cretKey", "DATACENTER=DFW", "IDENTITYURL=https://identity.example", "APIVERSION=2" })
            {
                Assert.Contains("[" + property + "]", msiexec);
            }
            Assert.Contains("APIKEY=\"S...y\"", mHost.mRunLog);
            Assert.DoesNotContain("S3cretKey", mHost.mRunLog);
        }
    }
}
