using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UpdateWrapper.Tests
{
    [Collection("host")]
    public class WrapperUpdateTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly Host mHost;
        private readonly string mPackage;

        public WrapperUpdateTests(Host host)
        {
            mHost = host;
            mPackage = mHost.mDir + "/site/x64/driveclient-1.2.3-en-us.msi";
            Host.Set("DataFolder", mHost.mDir + "/data/");
            Host.Set("InstallFolder", mHost.mDir + "/install/");
            Host.Set("ApiUrl", "https://api.settings");
            Host.Set("Debug", 1);
        }

        private string MsiexecCalls(System.Action action)
        {
            int before = mHost.Read("tmp/msiexec.log").Length;
            action();
            return mHost.Read("tmp/msiexec.log").Substring(before);
        }

        [Fact]
        public void AcceptsOnlyAPinnedValidSignature()
        {
            WrapperUpdate wrapper = new WrapperUpdate();
            Assert.True(wrapper.VerifySignature(mPackage));
            Assert.False(wrapper.VerifySignature(typeof(WrapperUpdate).Assembly.Location));
            wrapper.mCertStrings.RemoveAt(0);
            Assert.False(wrapper.VerifySignature(mPackage));

            string hostDir = Host.NewDir();
            Directory.CreateDirectory(hostDir + "/site/x64");
            File.WriteAllText(hostDir + "/site/version.txt", "1.2.3\n");
            File.Copy(typeof(WrapperUpdate).Assembly.Location, hostDir + "/site/x64/driveclient-1.2.3-en-us.msi");
            Assert.Equal(1, mHost.Start(hostDir, ""));
            Assert.False(File.Exists(hostDir + "/tmp/msiexec.log"));
            Directory.Delete(hostDir, true);
        }

        [Fact]
        public void CertStringsMatchSerialInAnyCaseAndContainedNames()
        {
            CertStrings certStrings = new CertStrings("0C57AB", "Code Signing CA-1", "Gallerel Hosting, Inc.");
            Assert.True(certStrings.Matches("0c57ab", "CN=Code Signing CA-1, O=CA", "CN=\"Gallerel Hosting, Inc.\""));
            Assert.False(certStrings.Matches("0c57ac", "CN=Code Signing CA-1", "CN=Gallerel Hosting, Inc."));
            Assert.False(certStrings.Matches("0c57ab", "CN=Code Signing CA-2", "CN=Gallerel Hosting, Inc."));
            Assert.False(certStrings.Matches("0c57ab", "CN=Code Signing CA-1", "CN=Gallerel US, Inc."));
        }

        [Fact]
        public void SavesRestoresAndRemovesTheConfiguration()
        {
            string data = mHost.mDir + "/data/";
            string tmp = mHost.mDir + "/tmp\\";
            Assert.False(File.Exists(data + "bootstrap.json") || File.Exists(data + "public-key.pem"));
            Assert.False(File.Exists(tmp + "bootstrap.json") || File.Exists(tmp + "public-key.pem"));
            Assert.Equal("old log4cxx.xml", File.ReadAllText(tmp + "log4cxx.xml"));

            File.WriteAllText(data + "bootstrap.json", "saved");
            File.WriteAllText(data + "public-key.pem", "saved");
            File.WriteAllText(data + "log\\driveclient.log", "saved");
            WrapperUpdate wrapper = new WrapperUpdate();
            wrapper.SaveCurrentConfiguration();
            Assert.Equal("saved", File.ReadAllText(tmp + "old.driveclient.log"));
            File.Delete(data + "bootstrap.json");
            File.WriteAllText(data + "public-key.pem", "new");
            wrapper.RestoreCurrentConfiguration();
            Assert.Equal("saved", File.ReadAllText(data + "bootstrap.json"));
            Assert.Equal("new", File.ReadAllText(data + "public-key.pem"));
        }

        [Fact]
        public void RunsAndDeletesTheLegacyUninstaller()
        {
            string uninstaller = mHost.mDir + "/install/uninst.exe";
            Directory.CreateDirectory(mHost.mDir + "/install");
            File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            Process.Start("chmod", "+x " + uninstaller).WaitForExit();
            new WrapperUpdate().UninstallLegacyAgent();
            Assert.Equal("/S\n", File.ReadAllText(uninstaller + ".args"));
            Assert.False(File.Exists(uninstaller));
        }

        [Fact]
        public void UninstallsOlderAgentsNewestFirst()
        {
            string[] names = { "{00000000-0000-0000-0000-000000000001}", "{00000000-0000-0000-0000-000000000002}", "{00000000-0000-0000-0000-000000000003}", "00000000-0000-0000-0000-000000000004" };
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
            string calls = MsiexecCalls(wrapper.UninstallOldAgents);
            Assert.Equal("msiexec [/x] [" + names[1] + "] [/qn] [/norestart] [/l*v] [wrapper-uninstall-00000000-0000-0000-0000-000000000002.log]\n"
                + "msiexec [/x] [" + names[0] + "] [/qn] [/norestart] [/l*v] [wrapper-uninstall-00000000-0000-0000-0000-000000000001.log]\n", calls);
            Assert.Equal(0, Registry.LocalMachine.OpenSubKey(UninstallKey + names[0]).GetValue("SystemComponent"));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(UninstallKey + names[2]).GetValue("SystemComponent"));

            foreach (string name in names)
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + name);
            }
            using (RegistryKey rkInstall = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\0A1B2C\InstallProperties"))
            {
                rkInstall.SetValue("DisplayName", "Gallerel Cloud Backup");
                rkInstall.SetValue("LocalPackage", "C:\\Windows\\Installer\\1a2b.msi");
            }
            string strOutputError = "", strOutputStandard = "";
            int iRetVal = 0;
            wrapper.RunCommand("msiexec.exe", "/i service.msi", false, 10000, ref strOutputError, ref strOutputStandard, ref iRetVal);
            calls = MsiexecCalls(wrapper.UninstallOldAgents);
            Assert.Equal("msiexec [/i] [C:\\Windows\\Installer\\1a2b.msi] [/qn]\nmsiexec [/x] [C:\\Windows\\Installer\\1a2b.msi] [/qn] [/norestart]\n", calls);
        }

        [Fact]
        public void PassesInstallPropertiesInOrderOfPrecedence()
        {
            WrapperUpdate wrapper = new WrapperUpdate();
            wrapper.StartInstallation(false, mPackage, "al\"ice", "", "", "", "", "");
            string log = File.ReadAllText(Logger.mLogFile);
            Assert.Contains("/l*v \"" + mPackage + ".log\" APIHOSTNAME=\"https://api.settings\" DEBUGHIGH=true APIUSER=\"al\"\"ice\"", log);

            Host.Set("Debug", 0);
            wrapper = new WrapperUpdate();
            Assert.Contains("[/norestart] [APIHOSTNAME=cmd.example]\n", MsiexecCalls(() => wrapper.StartInstallation(false, mPackage, "", "", "cmd.example", "", "", "")));

            System.Environment.SetEnvironmentVariable("APIHOSTURL", "env.example");
            try
            {
                Assert.Contains("[APIHOSTNAME=env.example]", MsiexecCalls(() => wrapper.StartInstallation(false, mPackage, "", "", "cmd.example", "", "", "")));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("APIHOSTURL", null);
            }
        }
    }
}
