using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UpdateWrapper.Tests
{
    // A private Windows host for the tests: registry, event log and TMP in one temporary folder.
    public class Host : IDisposable
    {
        public const string SettingsKey = @"SOFTWARE\Gallerel\Driveclient";
        public string mDir;

        public Host()
        {
            mDir = Path.Combine(Path.GetTempPath(), "wrapper-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mDir + "/tmp");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", mDir + "/registry");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + mDir + "/eventlog");
            Environment.SetEnvironmentVariable("TMP", mDir + "/tmp");
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
