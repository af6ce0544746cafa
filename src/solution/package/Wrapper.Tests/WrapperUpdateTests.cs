/*
 * xUnit tests that share one Host per class: the fixture's temporary folder, registry, event log
 * and msiexec log carry over from test to test. Some tests only check what the fixture's update
 * run left behind, while others call Downloader, WrapperUpdate, CertStrings, Logger and
 * RegistrySettings directly against the same folder. The constructor runs before each test and
 * rewrites four settings, which undoes the Debug change that one test makes. Tests that call
 * msiexec go through MsiexecCalls, so each one compares only the lines its own action added to the
 * shared log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UpdateWrapper.Tests
{
    public class WrapperUpdateTests : IClassFixture<Host>
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly Host mHost;
        private readonly string mPackage;

        public WrapperUpdateTests(Host host)
        {
            mHost = host;
            // The package under the host's site/x64 folder that the download, signature and
            // install tests all use.
            mPackage = mHost.mDir + "/site/x64/driveclient-1.2.3-en-us.msi";
            Host.Set("DataFolder", mHost.mDir + "/data/");
            Host.Set("InstallFolder", mHost.mDir + "/install/");
            Host.Set("ApiUrl", "https://api.settings");
            Host.Set("Debug", 1);
        }

        /// <summary>
        /// Returns only the msiexec log text added while action ran, found as a suffix after the
        /// earlier length; for example, a log 40 chars long before the call yields Substring(40).
        /// If nothing arrives within the wait, it returns "" and the caller's assertion fails.
        /// </summary>
        private string MsiexecCalls(Action action)
        {
            int before = mHost.Read("tmp/msiexec.log").Length;
            action();
            // StartInstallation does not wait for msiexec: give the stand-in up to 5 s to log its call.
            for (int i = 0; i < 50 && mHost.Read("tmp/msiexec.log").Length == before; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return mHost.Read("tmp/msiexec.log").Substring(before);
        }

        [Fact]
        public void UpdateRunStartsTheInstallOfTheDownloadedPackage()
        {
            // The fixture run passed the downloaded copy in tmp to msiexec /i /qn and turned each
            // command-line option into a property (username into APIUSER, apikey into APIKEY and
            // so on).
            Assert.Equal(0, mHost.mRunExitCode);
            Assert.Contains("msiexec [/i] [" + mHost.mDir + "/tmp\\driveclient-1.2.3-en-us.msi] [/qn]", mHost.mRunMsiexec);
            Assert.Contains("[APIUSER=alice] [APIKEY=S3cretKey] [DATACENTER=DFW] [IDENTITYURL=https://identity.example] [APIVERSION=2]", mHost.mRunMsiexec);
            // The wrapper log shows the API key reduced to its first and last characters around
            // "...", and never the full key.
            Assert.Contains("APIKEY=\"S...y\"", mHost.mRunLog);
            Assert.DoesNotContain("S3cretKey", mHost.mRunLog);
        }

        [Fact]
        public void DownloadTakesTheArchitectureFolderElseTheDefaultUrl()
        {
            string site = "file://" + mHost.mDir + "/site/";
            Host.Set("DownloadBaseUrl", site);
            Downloader downloader = new Downloader();
            string fileOnDisk = "";
            // An empty URL with architecture x64 fetches from DownloadBaseUrl plus the x64 folder
            // into TMP; the byte comparison proves an exact copy.
            Assert.True(downloader.GetFile("driveclient-1.2.3-en-us.msi", "", "x64", ref fileOnDisk));
            Assert.Equal(File.ReadAllBytes(mPackage), File.ReadAllBytes(mHost.mDir + "/tmp\\driveclient-1.2.3-en-us.msi"));

            string defaultUrl = downloader.mSettings.mDefaultDownloadUrl;
            // With the default URL pointed at the site, a failing given URL still succeeds through
            // the fallback; after the default is restored at 133, the same kind of request is
            // expected to fail.
            downloader.mSettings.mDefaultDownloadUrl = site;
            Assert.True(downloader.GetFile("version.txt", "http://127.0.0.1:9", "", ref fileOnDisk));
            downloader.mSettings.mDefaultDownloadUrl = defaultUrl;
            Assert.False(downloader.GetFile("version.txt", "http://127.0.0.1:9/", "", ref fileOnDisk));

            // A full run on an empty folder with an unreachable URL exits with 1 and never reaches
            // msiexec.
            Assert.Equal(1, mHost.Start(mHost.mDir + "/no-host", "/url=http://127.0.0.1:9/"));
            Assert.False(File.Exists(mHost.mDir + "/no-host/tmp/msiexec.log"));
        }

        [Fact]
        public void SignatureIsAcceptedOnlyFromAPinnedValidCertificate()
        {
            WrapperUpdate wrapper = new WrapperUpdate();
            Assert.True(wrapper.VerifySignature(mPackage));
            Assert.False(wrapper.VerifySignature(typeof(WrapperUpdate).Assembly.Location));
            byte[] altered = File.ReadAllBytes(mPackage);
            // Flipping one bit in the middle byte must break the signature check even though the
            // certificate is unchanged.
            altered[altered.Length / 2] ^= 1;
            File.WriteAllBytes(mHost.mDir + "/altered.msi", altered);
            Assert.False(wrapper.VerifySignature(mHost.mDir + "/altered.msi"));
            // Dropping the first pinned entry makes the genuine package fail, which shows that
            // acceptance depends on the pinned list and not just on a valid signature; only this
            // wrapper instance is changed.
            wrapper.mCertStrings.RemoveAt(0);
            Assert.False(wrapper.VerifySignature(mPackage));

            string unsigned = mHost.mDir + "/unsigned";
            Directory.CreateDirectory(unsigned + "/site/x64");
            // The version 1.2.3 matches the package name, so the run finds the unsigned file and
            // has to refuse it (exit 1, no msiexec log).
            File.WriteAllText(unsigned + "/site/version.txt", "1.2.3\n");
            File.Copy(typeof(WrapperUpdate).Assembly.Location, unsigned + "/site/x64/driveclient-1.2.3-en-us.msi");
            Assert.Equal(1, mHost.Start(unsigned, ""));
            Assert.False(File.Exists(unsigned + "/tmp/msiexec.log"));
        }

        [Fact]
        public void CertStringsMatchTheSerialInAnyCaseAndContainedNames()
        {
            CertStrings certStrings = new CertStrings("0C57AB", "Signing CA-1", "Gallerel Hosting, Inc.");
            // The serial is compared without regard to case, and the issuer and subject only have
            // to contain the stored names, even when the subject quotes the name or the issuer
            // adds O=CA.
            Assert.True(certStrings.Matches("0c57ab", "CN=Signing CA-1, O=CA", "CN=\"Gallerel Hosting, Inc.\""));
            // A serial that differs in one digit, a different CA number or a different
            // organisation each fail on their own.
            Assert.False(certStrings.Matches("0c57ac", "CN=Signing CA-1", "CN=Gallerel Hosting, Inc."));
            Assert.False(certStrings.Matches("0c57ab", "CN=Signing CA-2", "CN=Gallerel Hosting, Inc."));
            Assert.False(certStrings.Matches("0c57ab", "CN=Signing CA-1", "CN=Gallerel US, Inc."));
        }

        [Fact]
        public void ConfigurationIsSavedRestoredAndRemovedWithForce()
        {
            string data = mHost.mDir + "/data/";
            string tmp = mHost.mDir + "/tmp\\";
            // These first checks test what the fixture's /f=1 run left: bootstrap.json and
            // public-key.pem are gone from data and were not kept in tmp, while log4cxx.xml is in
            // both.
            Assert.False(File.Exists(data + "bootstrap.json") || File.Exists(data + "public-key.pem"));
            Assert.False(File.Exists(tmp + "bootstrap.json") || File.Exists(tmp + "public-key.pem"));
            Assert.True(File.Exists(data + "log4cxx.xml") && File.Exists(tmp + "log4cxx.xml"));

            File.WriteAllText(data + "bootstrap.json", "saved");
            File.WriteAllText(data + "public-key.pem", "saved");
            File.WriteAllText(data + "log\\driveclient.log", "saved");
            WrapperUpdate wrapper = new WrapperUpdate();
            wrapper.SaveCurrentConfiguration();
            // Saving also copies the agent log into tmp as old.driveclient.log.
            Assert.Equal("saved", File.ReadAllText(tmp + "old.driveclient.log"));
            File.Delete(data + "bootstrap.json");
            File.WriteAllText(data + "public-key.pem", "new");
            // The test expects restore to put back the missing bootstrap.json and to leave the
            // existing public-key.pem as it is.
            wrapper.RestoreCurrentConfiguration();
            Assert.Equal("saved", File.ReadAllText(data + "bootstrap.json"));
            Assert.Equal("new", File.ReadAllText(data + "public-key.pem"));
        }

        [Fact]
        public void LegacyUninstallerIsRunAndDeleted()
        {
            string uninstaller = mHost.mDir + "/install/uninst.exe";
            Directory.CreateDirectory(mHost.mDir + "/install");
            // The script writes its own arguments to uninst.exe.args, so the test can see what the
            // wrapper passed; chmod makes it runnable.
            File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            Process.Start("chmod", "+x " + uninstaller).WaitForExit();
            new WrapperUpdate().UninstallLegacyAgent();
            // The legacy uninstaller has to receive only /S, and the wrapper must delete it
            // afterwards.
            Assert.Equal("/S\n", File.ReadAllText(uninstaller + ".args"));
            Assert.False(File.Exists(uninstaller));
        }

        [Fact]
        public void OlderAgentsAreUninstalledNewestFirst()
        {
            // Of the four entries, only the braced ones with the matching display name are
            // expected to be uninstalled: {2} before {1}. {3} has another name and 4 has no
            // braces.
            string[] names = { "{1}", "{2}", "{3}", "4" };
            string[] displayNames = { "Gallerel Cloud Backup", "Gallerel Cloud Backup", "Other Backup", "Gallerel Cloud Backup" };
            for (int i = 0; i < names.Length; i++)
            {
                using (RegistryKey rkEntry = Registry.LocalMachine.CreateSubKey(UninstallKey + names[i]))
                {
                    rkEntry.SetValue("DisplayName", displayNames[i]);
                    rkEntry.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                }
            }
            WrapperUpdate wrapper = new WrapperUpdate();
            Assert.Equal("msiexec [/x] [{2}] [/qn] [/norestart] [/l*v] [wrapper-uninstall-2.log]\n"
                + "msiexec [/x] [{1}] [/qn] [/norestart] [/l*v] [wrapper-uninstall-1.log]\n", MsiexecCalls(wrapper.UninstallOldAgents));
            // The uninstalled entry has SystemComponent cleared to 0, while the other product
            // keeps 1.
            Assert.Equal(0, Registry.LocalMachine.OpenSubKey(UninstallKey + "{1}").GetValue("SystemComponent"));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(UninstallKey + "{3}").GetValue("SystemComponent"));

            // The service is still there after the uninstalls: the package under Installer\UserData goes in and out.
            foreach (string name in names)
            {
                // Deleting the entries leaves the Installer\UserData product as the only match for
                // the second UninstallOldAgents call.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + name);
            }
            using (RegistryKey rkInstall = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\0A1B\InstallProperties"))
            {
                rkInstall.SetValue("DisplayName", "Gallerel Cloud Backup");
                rkInstall.SetValue("LocalPackage", "C:\\Windows\\Installer\\1a2b.msi");
            }
            string strOutputError = "", strOutputStandard = "";
            int iRetVal = 0;
            // This msiexec call is logged before MsiexecCalls reads its starting length, so only
            // UninstallOldAgents' own /i and /x on the LocalPackage path are compared.
            wrapper.RunCommand("msiexec.exe", "/i service.msi", false, 10000, ref strOutputError, ref strOutputStandard, ref iRetVal);
            Assert.Equal("msiexec [/i] [C:\\Windows\\Installer\\1a2b.msi] [/qn]\nmsiexec [/x] [C:\\Windows\\Installer\\1a2b.msi] [/qn] [/norestart]\n", MsiexecCalls(wrapper.UninstallOldAgents));
        }

        [Fact]
        public void InstallPropertiesTakeTheirPrecedenceAndQuotes()
        {
            WrapperUpdate wrapper = new WrapperUpdate();
            MsiexecCalls(() => wrapper.StartInstallation(false, mPackage, "al\"ice", "", "", "", "", ""));
            // The log shows the verbose msiexec log next to the package, APIHOSTNAME from the
            // ApiUrl setting, DEBUGHIGH from Debug=1, and the embedded quote doubled (al"ice
            // becomes "al""ice").
            Assert.Contains("/l*v \"" + mPackage + ".log\" APIHOSTNAME=\"https://api.settings\" DEBUGHIGH=true APIUSER=\"al\"\"ice\"", File.ReadAllText(Logger.mLogFile));

            Host.Set("Debug", 0);
            // Settings are read when a WrapperUpdate is constructed, so a new instance is needed
            // to pick up Debug=0; with it, no DEBUGHIGH follows /norestart.
            wrapper = new WrapperUpdate();
            // The hostname argument takes precedence over the ApiUrl setting.
            Assert.Contains("[/norestart] [APIHOSTNAME=cmd.example]\n", MsiexecCalls(() => wrapper.StartInstallation(false, mPackage, "", "", "cmd.example", "", "", "")));
            Environment.SetEnvironmentVariable("APIHOSTURL", "env.example");
            // The APIHOSTURL environment variable takes precedence over the argument; it is
            // cleared afterwards so later tests in this process do not see it.
            Assert.Contains("[APIHOSTNAME=env.example]", MsiexecCalls(() => wrapper.StartInstallation(false, mPackage, "", "", "cmd.example", "", "", "")));
            Environment.SetEnvironmentVariable("APIHOSTURL", null);
        }

        [Fact]
        public void LoggerWritesDebugMessagesOnlyInDebugAndScrubs()
        {
            // Logger.mLogFile is static, so from here on every Logger in this process writes to
            // this file.
            Logger.mLogFile = mHost.mDir + "/logger-test.log";
            Logger log = new Logger("JALRETOR Wrapper", false);
            // Each mScrub key is replaced by its value before writing, in the log file and in the
            // event log alike.
            log.mScrub.Add("S3cretKey", "S...y");
            log.Message("debug only");
            log.Info("info with S3cretKey");
            log.Error("error line");
            // Debug messages depend on mDebug at the time of each call, not at construction.
            log.mDebug = true;
            log.Message("debug now");
            string text = File.ReadAllText(Logger.mLogFile);
            Assert.DoesNotContain("debug only", text);
            Assert.Contains("info with S...y", text);
            Assert.Contains("Error: error line", text);
            Assert.Contains("debug now", text);
            Assert.DoesNotContain("S3cretKey", text);

            string events = "";
            // Event log entries are written as .log files under the eventlog folder that
            // MONO_EVENTLOG_TYPE names, so all of them are gathered and searched.
            foreach (string entry in Directory.GetFiles(mHost.mDir + "/eventlog", "*.log", SearchOption.AllDirectories))
            {
                events += File.ReadAllText(entry);
            }
            Assert.Contains("Source: JALRETOR Wrapper", events);
            Assert.Contains("info with S...y", events);
        }

        [Fact]
        public void SettingsAreReadFromTheRegistryElseDefaults()
        {
            // With the key deleted, OpenSubKey returns null and every field takes its default.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Gallerel\Driveclient");
            RegistrySettings defaults = new RegistrySettings();
            Assert.False(defaults.mDebug);
            // An unset DownloadBaseUrl equals the default download URL.
            Assert.Equal(defaults.mDefaultDownloadUrl, defaults.mDownloadBaseUrl);
            Assert.EndsWith("/", defaults.mDefaultDownloadUrl);
            Assert.Equal("", defaults.mDataFolder + defaults.mInstallFolder + defaults.mApiUrl);
            Assert.Equal(Environment.Is64BitOperatingSystem ? "x64" : "x86", defaults.mArchitecture);

            Host.Set("Debug", 1);
            Host.Set("DownloadBaseUrl", "http://127.0.0.1:8000/");
            Host.Set("DataFolder", "/data/");
            Host.Set("InstallFolder", "/install/");
            Host.Set("ApiUrl", "https://api.example");
            RegistrySettings settings = new RegistrySettings();
            Assert.True(settings.mDebug);
            Assert.Equal("http://127.0.0.1:8000/ /data/ /install/ https://api.example", settings.mDownloadBaseUrl + " " + settings.mDataFolder + " " + settings.mInstallFolder + " " + settings.mApiUrl);
        }
    }
}
