using System.IO;
using Xunit;

namespace UpdateWrapper.Tests
{
    [Collection("host")]
    public class DownloaderTests
    {
        private readonly Host mHost;

        public DownloaderTests(Host host)
        {
            mHost = host;
        }

        [Fact]
        public void FetchesFromTheArchitectureFolderElseTheDefaultUrl()
        {
            string site = "file://" + mHost.mDir + "/site";
            string package = "driveclient-1.2.3-en-us.msi";
            Host.Set("DownloadBaseUrl", site + "/");
            Downloader downloader = new Downloader();
            string fileOnDisk = "";
            Assert.True(downloader.GetFile(package, "", "x64", ref fileOnDisk));
            Assert.Equal(mHost.mDir + "/tmp\\" + package, fileOnDisk);
            Assert.Equal(File.ReadAllBytes(mHost.mDir + "/site/x64/" + package), File.ReadAllBytes(fileOnDisk));

            File.Delete(fileOnDisk);
            string defaultUrl = downloader.mSettings.mDefaultDownloadUrl;
            downloader.mSettings.mDefaultDownloadUrl = site + "/";
            Assert.True(downloader.GetFile(package, "http://127.0.0.1:9", "x64/", ref fileOnDisk));
            Assert.True(File.Exists(fileOnDisk));

            downloader.mSettings.mDefaultDownloadUrl = defaultUrl;
            Assert.False(downloader.GetFile("version.txt", "http://127.0.0.1:9/", "", ref fileOnDisk));

            string hostDir = Host.NewDir();
            Assert.Equal(1, mHost.Start(hostDir, "/url=http://127.0.0.1:9/"));
            Assert.False(File.Exists(hostDir + "/tmp/msiexec.log"));
            Directory.Delete(hostDir, true);
        }
    }
}
