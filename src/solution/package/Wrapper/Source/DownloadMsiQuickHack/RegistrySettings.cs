/*
 * Reads the agent settings from HKLM once, in the constructor, opening the key read-only. Each
 * value falls back to its default when the key or the value is missing. Architecture comes from
 * the OS bitness and never from the registry.
 */
using System;
using Microsoft.Win32;

namespace UpdateWrapper
{
    public class RegistrySettings
    {
        public Logger mLog;
        public bool mDebug;
        public string mDownloadBaseUrl;
        public string mDefaultDownloadUrl;
        public string mDataFolder;
        public string mInstallFolder;
        public string mArchitecture;
        public string mApiUrl;

        public RegistrySettings()
        {
            mDefaultDownloadUrl = "https://download.example/driveclient/";
            mArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            using (RegistryKey rkSettings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Gallerel\Driveclient", false))
            {
                // Convert.ToInt32 accepts a DWORD or a numeric string, and any nonzero value turns
                // debug on.
                mDebug = 0 != Convert.ToInt32(ReadValue(rkSettings, "Debug", 0));
                // The cast throws if the value is stored with a non-string kind.
                mDownloadBaseUrl = (string)ReadValue(rkSettings, "DownloadBaseUrl", mDefaultDownloadUrl);
                mDataFolder = (string)ReadValue(rkSettings, "DataFolder", "");
                mInstallFolder = (string)ReadValue(rkSettings, "InstallFolder", "");
                mApiUrl = (string)ReadValue(rkSettings, "ApiUrl", "");
            }
        }

        private static object ReadValue(RegistryKey rkSettings, string name, object defaultValue)
        {
            // A null key happens when the key does not exist; GetValue returns the default when
            // the name is absent.
            return null == rkSettings ? defaultValue : rkSettings.GetValue(name, defaultValue);
        }
    }
}
