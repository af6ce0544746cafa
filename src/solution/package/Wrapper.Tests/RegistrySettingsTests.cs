using Microsoft.Win32;
using Xunit;

namespace UpdateWrapper.Tests
{
    [Collection("host")]
    public class RegistrySettingsTests
    {
        [Fact]
        public void ReadsTheRegistryElseDefaults()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Host.SettingsKey, false);
            RegistrySettings defaults = new RegistrySettings();
            Assert.False(defaults.mDebug);
            Assert.Equal(defaults.mDefaultDownloadUrl, defaults.mDownloadBaseUrl);
            Assert.EndsWith("/", defaults.mDefaultDownloadUrl);
            Assert.Equal("", defaults.mDataFolder + defaults.mInstallFolder + defaults.mApiUrl);
            Assert.Equal(System.Environment.Is64BitOperatingSystem ? "x64" : "x86", defaults.mArchitecture);

            using (RegistryKey rkSettings = Registry.LocalMachine.CreateSubKey(Host.SettingsKey))
            {
                rkSettings.SetValue("Debug", 1, RegistryValueKind.DWord);
                rkSettings.SetValue("DownloadBaseUrl", "http://127.0.0.1:8000/");
                rkSettings.SetValue("DataFolder", "/data/");
                rkSettings.SetValue("InstallFolder", "/install/");
                rkSettings.SetValue("ApiUrl", "https://api.example");
            }
            RegistrySettings settings = new RegistrySettings();
            Assert.True(settings.mDebug);
            Assert.Equal("http://127.0.0.1:8000/", settings.mDownloadBaseUrl);
            Assert.Equal("/data/", settings.mDataFolder);
            Assert.Equal("/install/", settings.mInstallFolder);
            Assert.Equal("https://api.example", settings.mApiUrl);
        }
    }
}
