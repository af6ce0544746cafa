/*
 * Runs the agent update. Main parses /name=value arguments, copies the agent's configuration files
 * to TMP, downloads version.txt to learn the version, then downloads the matching MSI. The MSI is
 * accepted only if its signer certificate matches a pinned entry, its chain verifies and its
 * signature covers its content. Earlier agents are then removed through a legacy uninstaller and
 * registry-listed MSI products, and msiexec is launched without waiting, with the api settings
 * passed as public properties. External programs all run through RunCommand, and the shared mFiles
 * list carries file names between the save, restore and remove steps.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace UpdateWrapper
{
    public class WrapperUpdate
    {
        public Downloader mDownloader;
        public RegistrySettings mSettings;
        public Logger mLog;
        public List<string> mFiles;

        public string mTempFolder;
        public string mVerifyApp;
        /// <summary>
        /// Pinned signer certificates; VerifySignature accepts a file only if its signer matches
        /// one of these entries.
        /// </summary>
        public List<CertStrings> mCertStrings;

        public WrapperUpdate()
        {
            System.Diagnostics.EventLog.WriteEntry("JALRETOR Wrapper", "Initializing");
            mLog = new Logger("JALRETOR Wrapper", true);
            mSettings = new RegistrySettings();
            mDownloader = new Downloader();
            mLog.mDebug = mSettings.mDebug;
            mSettings.mLog = mLog;
            // Replaces the Downloader's own logger with this one, so every component writes with
            // the same debug flag and scrub list.
            mDownloader.mLog = mLog;
            mFiles = new List<string>();
            mTempFolder = System.Environment.GetEnvironmentVariable("TMP");
            mTempFolder += "\\";
            mCertStrings = new List<CertStrings>();

            // CertStrings stores serials lowercased, so the mixed-case entries below compare the
            // same way as the others.
            mCertStrings.Add(new CertStrings(
                "0c5714ef14e461fad8449b01a03e559c",
                "DigiCert Assured ID Code Signing CA-1",
                "Gallerel Hosting, Inc."));
            mCertStrings.Add(new CertStrings(
                "38b96f070d9e21e55a5426792e1c83a",
                "DigiCert Assured ID CA-1",
                "DigiCert Timestamp Responder"));
            mCertStrings.Add(new CertStrings(
                "7c27be49306e693829725dfca61fa283",
                "thawte SHA256 Code Signing CA",
                "Gallerel US, Inc."));
            mCertStrings.Add(new CertStrings(
                "4c2ada8de11904c66c04e913b9d116e8",
                "Symantec Class 3 SHA256 Code Signing CA",
                "Gallerel US, Inc."));
            mCertStrings.Add(new CertStrings(
                "319FF103C4209D63E04C60D1B2960427",
                "Symantec Class 3 SHA256 Code Signing CA",
                "Gallerel US, Inc."));
            mCertStrings.Add(new CertStrings(
                "009A08C0A42FD7BB0143B01821CFA6D713",
                "Sectigo RSA Code Signing CA",
                "Gallerel US, Inc."));
        }

        /// <summary>
        /// Copies the three configuration files and the agent log from the data folder into TMP, so
        /// RestoreCurrentConfiguration can put them back around the new install. Missing source
        /// files are skipped.
        /// </summary>
        public void SaveCurrentConfiguration()
        {
            mLog.Info("Saving current configuration");

            string driveClientFilesFolder = mSettings.mDataFolder;

            mFiles.Add("bootstrap.json");
            mFiles.Add("log4cxx.xml");
            mFiles.Add("public-key.pem");

            //  Copy off the three files.
            foreach (string filename in mFiles)
            {
                // The data folder is joined to file names without a separator, so it must already
                // end with one.
                string fromName = driveClientFilesFolder + filename;
                if (!File.Exists(fromName))
                {
                    continue;
                }
                string toName = mTempFolder + filename;
                if (File.Exists(toName))
                {
                    // File.Copy without overwrite throws when the target exists, so the old copy
                    // is deleted first.
                    File.Delete(toName);
                }
                File.Copy(fromName, toName);
            }

            //  Copy off the log file - overwrite the old one.
            string logName = driveClientFilesFolder + "log\\driveclient.log";
            if (File.Exists(logName))
            {
                string toLogName = mTempFolder + "old.driveclient.log";
                if (File.Exists(toLogName))
                {
                    File.Delete(toLogName);
                }
                File.Copy(logName, toLogName);
            }
        }

        /// <summary>
        /// Puts back the saved files only where the data folder lacks them, so files written by the
        /// new install win. An empty data folder setting skips the whole step.
        /// </summary>
        public void RestoreCurrentConfiguration()
        {
            mLog.Info("Restoring current configuration");

            string driveClientFilesFolder = mSettings.mDataFolder;
            if (0 == driveClientFilesFolder.Length)
            {
                return;
            }

            if (!Directory.Exists(driveClientFilesFolder))
            {
                Directory.CreateDirectory(driveClientFilesFolder);
            }

            // mFiles still holds the names added by SaveCurrentConfiguration, so after both run
            // each name appears twice. The second pass over a name finds the file already restored
            // and skips it.
            mFiles.Add("bootstrap.json");
            mFiles.Add("log4cxx.xml");
            mFiles.Add("public-key.pem");

            //  Copy and rename the three files back.
            //  UNLESS one already exists - in which case we wanted the new one, so skip it.
            foreach (string filename in mFiles)
            {
                string toName = driveClientFilesFolder + filename;
                if (File.Exists(toName))
                {
                    continue;
                }
                string fromName = mTempFolder + filename;
                if (!File.Exists(fromName))
                {
                    continue;
                }
                File.Copy(fromName, toName);
            }
        }

        /// <summary>
        /// Deletes bootstrap.json and public-key.pem from both the data folder and the TMP copies,
        /// so no saved copy of them remains. log4cxx.xml is left in place.
        /// </summary>
        public void RemoveCurrentConfiguration()
        {
            mLog.Info("Removing current configuration to force registration");

            string driveClientFilesFolder = mSettings.mDataFolder;

            if (!Directory.Exists(driveClientFilesFolder))
            {
                return;
            }

            // Clears the names left by earlier steps before listing the two files to delete.
            mFiles.Clear();
            mFiles.Add("bootstrap.json");
            mFiles.Add("public-key.pem");

            //  Delete the two files.
            foreach (string filename in mFiles)
            {
                string fromName = driveClientFilesFolder + filename;
                if (File.Exists(fromName))
                {
                    // A failed delete is logged and the loop moves on to the remaining files.
                    try
                    {
                        File.Delete(fromName);
                        mLog.Message("DELETED " + fromName);
                    }
                    catch (System.Exception e)
                    {
                        mLog.Error("Exception while deleting " + driveClientFilesFolder + filename
                            + " : " + e.Message);
                    }
                }
                fromName = mTempFolder + filename;
                if (File.Exists(fromName))
                {
                    try
                    {
                        File.Delete(fromName);
                        mLog.Message("DELETED " + fromName);
                    }
                    catch (System.Exception e)
                    {
                        mLog.Error("Exception while deleting " + mTempFolder + filename
                            + " : " + e.Message);
                    }
                }
            }
        }

        public void UninstallLegacyAgent()
        {
            //
            // Very specific behavior for wrapper on install windows machine
            //  - this code REQUIRES the legacy uninstaller and will NOT uninstall if it's missing
            //  - the legacy uninstaller is different for 32bit and 64bit windows
            //  - this assumes that the executable subfolder is whatever we need it to be
            //  - this doesn't check for old uninstalls that don't have uninst.exe
            //
            mLog.Info("Uninstalling legacy agents");

            // mInstallFolder is joined directly to the file name, so it must end with a separator.
            string strUninstaller = mSettings.mInstallFolder + "uninst.exe";
            if (!File.Exists(strUninstaller))
            {
                mLog.Message("no legacy uninstaller");
                return;
            }

            mLog.Message("uninstalling with: " + strUninstaller);
            string strOutputStandard = "";
            string strOutputError = "";
            int iRetVal = 0;
            // Waits up to 120000 ms (two minutes) for the silent uninstall. RunCommand only logs a
            // timeout and still returns true in that case.
            if (!RunCommand(strUninstaller, "/S",
                false, 120000, ref strOutputError, ref strOutputStandard, ref iRetVal))
            {
                mLog.Error("legacy uninstall failed");
            }
            // The uninstaller is deleted whatever the outcome. An exception from this delete is
            // not caught here; it ends in Main's handler, which exits with 1.
            File.Delete(strUninstaller);

            mLog.Message("finished legacy uninstaller");
        }

        /// <summary>
        /// Finds every HKLM uninstall entry whose key name starts with "{" and whose DisplayName
        /// equals the agent's display name exactly. It clears each entry's SystemComponent value
        /// and removes each product with msiexec /x in descending key order. It then asks sc
        /// whether the Driveclient service still exists and, if so, installs and uninstalls the
        /// cached MSI found by FindMsiInstaller as a further attempt.
        /// </summary>
        public void UninstallOldAgents()
        {
            mLog.Info("Uninstalling old agents");

            List<string> lUninstKeys = new List<string>();
            //  Remove any entries for driveclient on the system
            string uninstallKey =
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // This is outside any try, so if opening or listing the key fails, the exception ends
            // in Main's handler.
            RegistryKey rkUninstall = Registry.LocalMachine.OpenSubKey(
                uninstallKey, false);
            foreach (string sSubKeyName in rkUninstall.GetSubKeyNames())
            {
                //  Only process GUIDs
                if ("{" != sSubKeyName.Substring(0, 1))
                {
                    mLog.Info("skipping " + sSubKeyName);
                    continue;
                }
                try
                {
                    RegistryKey rkSubKey;
                    // Opened writable because SystemComponent is written below. Any failure in
                    // this block, including a missing key or a non-string DisplayName, skips the
                    // entry.
                    rkSubKey = Registry.LocalMachine.OpenSubKey(
                        uninstallKey + "\\" + sSubKeyName, true);
                    string sValue = (string)rkSubKey.GetValue("DisplayName");

                    // If there is no value at all, then we can not add a 
                    // value, continue to the next
                    if (string.IsNullOrEmpty(sValue))
                    {
                        continue;
                    }
                    // If this uninstall string is not the driveclient - let it go.
                    if (!sValue.Equals("Gallerel Cloud Backup"))
                    {
                        mLog.Info("skipping " + sValue);
                        continue;
                    }
                    mLog.Info("adding uninstall key " + sValue);
                    try
                    {
                        rkSubKey.SetValue("SystemComponent", 0, RegistryValueKind.DWord);
                    }
                    catch (System.SystemException)
                    {
                        // A failed write is only logged; the entry is still queued for uninstall.
                        mLog.Error("WARNING! Failed to set SystemComponent to 0 for " + sValue + " (" + sSubKeyName + ")");
                    }
                }
                catch (System.Exception)
                {
                    mLog.Info("exception checking " + sSubKeyName);
                    continue;
                }

                // Reached only for entries that passed the name match, whether or not the value
                // write succeeded.
                lUninstKeys.Add(sSubKeyName);
            }
            //  Sort the list of GUIDs
            lUninstKeys.Sort(delegate (string a, string b) {
                // Negating CompareTo gives descending order, so "{B...}" is uninstalled before
                // "{A...}".
                return (-1) * (a.CompareTo(b));
            });
            //  Process the app uninstalls
            foreach (string Guid in lUninstKeys)
            {
                // Example: "{ABC}" writes its verbose log to "wrapper-uninstall-ABC.log".
                string LogName = "wrapper-uninstall-" + Guid.Replace("{", "").Replace("}", "") + ".log";
                mLog.Info("UNINSTALLING: " + Guid);
                string strOutputStandard = "";
                string strOutputError = "";
                int iRetVal = 0;
                // Each uninstall waits up to two minutes; exit codes are not checked.
                RunCommand("msiexec.exe", "/x " + Guid + " /qn /norestart /l*v " + LogName, false, 120000,
                    ref strOutputError, ref strOutputStandard, ref iRetVal);
            }
            
            //  Check to see if the service still exists, uninstall cleanly
            string strOutputError2 = "";
            string strOutputStandard2 = "";
            int iRetVal2 = -1;
            
            // Console mode captures sc's output. The 10 ms wait may time out, but the output is
            // still read to its end afterwards.
            RunCommand("sc", "query Driveclient", true, 10, ref strOutputError2, ref strOutputStandard2, ref iRetVal2);
            // Only this exact text in standard output counts as the service being gone; any other
            // output leads to the cleanup below.
            if (0 <= strOutputStandard2.IndexOf("The specified service does not exist as an installed service."))
            {
                //  Goodness - well. we're good.
                return;
            }
            //  The service is still there.
            string strDName = "";
            string strMsiName = "";
            // Without an installed product whose DisplayName contains the name, there is no cached
            // package to use and the method stops.
            if (!this.FindMsiInstaller("Gallerel Cloud Backup", ref strDName, ref strMsiName))
            {
                return;
            }
            //  For old 1.1.3 code that did not register itself in a close-ended fashion
            RunCommand("msiexec.exe", "/i " + QuoteMsiValue(strMsiName) + " /qn", false, 120000,
                    ref strOutputError2, ref strOutputStandard2, ref iRetVal2);
            //  Uninstall to make sure it's gone.
            RunCommand("msiexec.exe", "/x " + QuoteMsiValue(strMsiName) + " /qn /norestart", false, 120000,
                    ref strOutputError2, ref strOutputStandard2, ref iRetVal2);

            //  Check to see if the service still exists
            RunCommand("sc", "query Driveclient", true, 10, ref strOutputError2, ref strOutputStandard2, ref iRetVal2);
            // IndexOf below zero means the text is absent, so the service survived both attempts;
            // this is only recorded in the log.
            if (0 > strOutputStandard2.IndexOf("The specified service does not exist as an installed service."))
            {
                //  Bad.  Double-fail.
                mLog.Error("FAILED TO UNINSTALL DRIVECLIENT SERVICE");
                return;
            }
        }

        /// <summary>
        /// Searches the 64-bit HKLM view under Installer\UserData, then each subkey's Products,
        /// then each product's InstallProperties, for the first DisplayName containing
        /// searchString. It returns that name together with its LocalPackage path. Any exception,
        /// including a product with no InstallProperties or no DisplayName, ends the whole search
        /// and returns false with the ref values unchanged.
        /// </summary>
        public bool FindMsiInstaller(string searchString, ref string displayName, ref string msiName)
        {
            try
            {
                string sUninstPath =
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
                RegistryKey rUserData = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey rkSubKey = rUserData.OpenSubKey(sUninstPath);
                string[] rkeys = rkSubKey.GetSubKeyNames();
                foreach (string sPGuid in rkeys)
                {
                    mLog.Message(sPGuid);
                    // Get the products!
                    String sPPath = sUninstPath + "\\" + sPGuid + "\\Products";
                    RegistryKey rProds = rUserData.OpenSubKey(sPPath);
                    // Subkeys without Products are skipped rather than ending the search.
                    if (null == rProds)
                    {
                        mLog.Message("SKIPPING " + sPGuid);
                        continue;
                    }
                    string[] rpkeys = rProds.GetSubKeyNames();
                    foreach (string sIGuid in rpkeys)
                    {
                        RegistryKey rkInstall = rProds.OpenSubKey(sIGuid + "\\InstallProperties");
                        // What's inside?
                        String sName = rkInstall.GetValue("DisplayName").ToString();
                        String sMsi = rkInstall.GetValue("LocalPackage").ToString();
                        mLog.Message(sIGuid + ">> Name: " + sName + " MSI: " + sMsi);
                        // Check for search string match
                        if (0 > sName.IndexOf(searchString))
                        {
                            continue;
                        }
                        // Save it
                        displayName = sName;
                        msiName = sMsi;
                        return true;
                    }
                }
            }
            catch (NullReferenceException e)
            {
                mLog.Message("Null reg reference: " + e);
            }
            catch (ArgumentNullException e)
            {
                mLog.Message("Argument reg null: " + e);
            }
            catch (ObjectDisposedException e)
            {
                mLog.Message("Object reg disposed: " + e);
            }
            catch (System.Security.SecurityException e)
            {
                mLog.Message("System reg security: " + e);
            }
            catch (System.IO.IOException e)
            {
                mLog.Message("I/O reg: " + e);
            }
            catch (UnauthorizedAccessException e)
            {
                mLog.Message("Unauthorized reg access: " + e);
            }
            catch (FormatException e)
            {
                mLog.Message("format reg: " + e);
            }
            catch (System.Exception e)
            {
                mLog.Message("reg unknown: " + e);
            }

            return false;
        }

        /// <summary>
        /// Downloads version.txt with no architecture folder, straight from the base url, and
        /// stores its first line. For example, a line "1.2.3" leads Main to request
        /// "driveclient-1.2.3-en-us.msi". An empty file gives a null line, which Main's
        /// concatenation treats as empty. Read errors are not caught here.
        /// </summary>
        public bool GetNewVersion(ref string version_text, string updateUrl)
        {
            //
            // Get the new version from the download host
            //
            mLog.Info("Getting new version file");

            //  Get the file
            string fileOnDisk = "";
            if (!(mDownloader.GetFile("version.txt", updateUrl, "", ref fileOnDisk)))
            {
                mLog.Info("END: failed to get new version");
                return false;
            }

            //  Get the string out of the version file.
            using (StreamReader sr = new StreamReader(fileOnDisk))
            {
                version_text = sr.ReadLine();
            }

            return true;
        }

        /// <summary>
        /// Accepts the MSI only if four checks pass: its signer certificate is within its validity
        /// window on the local clock, matches a pinned CertStrings entry, passes
        /// X509Certificate2.Verify, and the file's signature covers its content. Every rejection is
        /// logged and returns false, including a file with no signature, whose certificate
        /// extraction throws.
        /// </summary>
        public bool VerifySignature(string msiFileName)
        {
            try
            {
                mLog.Info("File name: " + msiFileName);
                X509Certificate cert = X509Certificate.CreateFromSignedFile(msiFileName);
                X509Certificate2 cert2 = new X509Certificate2(cert);
                mLog.Info("Not before: " + cert2.NotBefore.ToString() + " Not after: " + cert2.NotAfter.ToString());
                // Subject is the full distinguished name, so the company check is a substring
                // match within it.
                mLog.Info("Serial: " + cert2.SerialNumber + " Issuer: " + cert2.Issuer + " Company: " + cert2.Subject);
                if (System.DateTime.Now > cert2.NotAfter)
                {
                    mLog.Error("cert has expired: " + cert2.NotAfter.ToString());
                    mLog.Error("You forgot to update the code signing cert, didn't you?");
                    mLog.Error("To understand the extent of this disaster, go here: https://code.example/backup-agent/tree/master/solution/package#windows-code-signing-certs");
                    return false;
                }

                if (System.DateTime.Now < cert2.NotBefore)
                {
                    mLog.Error("cert not yet active: " + cert2.NotBefore.ToString());
                    return false;
                }
                string serial = cert2.SerialNumber;
                string issuer = cert2.Issuer;
                string company = cert2.Subject;

                foreach (CertStrings certStrings in mCertStrings)
                {
                    if (certStrings.Matches(serial, issuer, company))
                    {
                        // The first matching entry decides; if the chain or content check then
                        // fails, later entries are not tried.
                        return cert2.Verify() && SignatureMatchesContent(msiFileName);
                    }
                }

                mLog.Error("creds not found >> serial: " + serial + " issuer: " + issuer + " company: " + company);
                mLog.Error("You forgot to update the cert code, didn't you? Look in this class's constructor.");
                mLog.Error("To understand the extent of this disaster, go here: https://code.example/backup-agent/tree/master/solution/package#windows-code-signing-certs");

            }
            catch (System.SystemException se)
            {
                mLog.Exception("could not extract cert from file: " + msiFileName + " (" + se + ")");
            }
            return false;
        }

        /// <summary>
        /// Mirrors the native WINTRUST_FILE_INFO layout, so field order must not change. The
        /// Unicode CharSet marshals the path as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }

        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        //  CreateFromSignedFile only reads the signer's certificate: this checks the file's signature over its content.
        //  Windows answers through WinVerifyTrust; Mono has no wintrust.dll, so its own Authenticode reader answers there.
        private static bool SignatureMatchesContent(string fileName)
        {
            // Mono is detected by the presence of the Mono.Runtime type. A Reason of 0 from the
            // deformatter means the signature verified.
            if (Type.GetType("Mono.Runtime") != null)
            {
                Type authenticode = Type.GetType("Mono.Security.Authenticode.AuthenticodeDeformatter, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                return 0 == (int)authenticode.GetProperty("Reason").GetValue(Activator.CreateInstance(authenticode, fileName), null);
            }
            WinTrustFileInfo fileInfo = new WinTrustFileInfo();
            fileInfo.cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            fileInfo.pcwszFilePath = fileName;
            WinTrustData trustData = new WinTrustData();
            trustData.cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            trustData.dwUIChoice = 2;       //  WTD_UI_NONE
            trustData.dwUnionChoice = 1;    //  WTD_CHOICE_FILE
            trustData.pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            // StructureToPtr also allocates an unmanaged copy of the path string; DestroyStructure
            // in the finally frees it before the block itself is released.
            Marshal.StructureToPtr(fileInfo, trustData.pFile, false);
            try
            {
                Guid genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // No window handle is passed, and only a return of 0 counts as trusted.
                return 0 == WinVerifyTrust(IntPtr.Zero, ref genericVerifyV2, ref trustData);
            }
            finally
            {
                Marshal.DestroyStructure(trustData.pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(trustData.pFile);
            }
        }

        /// <summary>
        /// msiFilePath is set as soon as the download succeeds, before the signature check, so it
        /// names the file even when verification fails. Main uses it only when this returns true.
        /// </summary>
        public bool DownloadMsi(string msiFileName, string updateUrl, ref string msiFilePath)
        {
            //
            // download the update from our host
            //
            mLog.Info("Downloading MSI (" + msiFileName + ") from URL: " + updateUrl);

            //  Get the file
            string fileOnDisk = "";
            // Unlike version.txt, the MSI is fetched from the architecture subfolder taken from
            // the registry settings.
            if (!(mDownloader.GetFile(msiFileName, updateUrl, mSettings.mArchitecture, ref fileOnDisk)))
            {
                mLog.Info("END: failed to download the MSI");
                return false;
            }
            // assume that if I can download it, I can ensure it
            msiFilePath = fileOnDisk;

            return VerifySignature(fileOnDisk);
        }

        /// <summary>
        /// Example: a"b becomes "a""b", so a value containing spaces or quotes stays one msiexec
        /// property value.
        /// </summary>
        private static string QuoteMsiValue(string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Builds the msiexec command line and starts it without waiting, so true only means
        /// msiexec was launched, not that the install succeeded. With forceRegister the
        /// registration files are deleted; otherwise the saved configuration is restored first.
        /// </summary>
        public bool StartInstallation(bool forceRegister, string msiFilePath, string apiUser, string apiKey, string apiHost, string apiDatacenter, string identityUrl, string apiVersion)
        {
            //
            // start installation of the MSI
            //
            mLog.Info("Starting MSI installation: " + msiFilePath);

            // The key itself is never logged here, only "<null>" or "...".
            string strTmpAPIKey = String.IsNullOrEmpty(apiKey) ? "<null>" : "...";
            mLog.Message("API User (" + apiUser + ") API Key (" + strTmpAPIKey + ") API Host (" + apiHost + ")");

            mLog.Info("API host (" + apiHost + ") API DC (" + apiDatacenter + ") Identity URL (" + identityUrl + ")");

            string strOutputStandard = "";
            string strOutputError = "";
            int iRetVal = 0;

            //  some sleepies just so that consecutive commands aren't too close together.
            System.Threading.Thread.Sleep(15000);

            //  Remove or restore old configuration
            if (forceRegister)
            {
                RemoveCurrentConfiguration();
            }
            else
            {
                RestoreCurrentConfiguration();
            }

            // Host precedence is the APIHOSTURL environment variable, then the apiHost argument,
            // then the registry api url. For example, with apiHost empty, mApiUrl "U" and no
            // variable set, the property becomes APIHOSTNAME="U".
            string strAPIHost = String.IsNullOrEmpty(apiHost) ? "" : " APIHOSTNAME=" + QuoteMsiValue(apiHost);
            if (!String.IsNullOrEmpty(mSettings.mApiUrl))
            {
                if (String.IsNullOrEmpty(apiHost))
                {
                    strAPIHost = " APIHOSTNAME=" + QuoteMsiValue(mSettings.mApiUrl);
                }
            }

            try
            {
                string envApiUrl = System.Environment.GetEnvironmentVariable("APIHOSTURL");
                if (!(String.IsNullOrEmpty(envApiUrl)))
                {
                    strAPIHost = " APIHOSTNAME=" + QuoteMsiValue(envApiUrl);
                }
            }
            catch (System.Exception)
            {
                // Ignore exception and keep with previous api url
            }

            string strDebugHigh = "";
            if (mSettings.mDebug)
            {
                strDebugHigh = " DEBUGHIGH=true";
            }

            string strAPIUser = "";
            if (!String.IsNullOrEmpty(apiUser))
            {
                strAPIUser = " APIUSER=" + QuoteMsiValue(apiUser);
            }

            string strAPIDatacenter = "";
            if (!String.IsNullOrEmpty(apiDatacenter))
            {
                strAPIDatacenter = " DATACENTER=" + QuoteMsiValue(apiDatacenter);
            }

            string strIdentityURL = "";
            if (!String.IsNullOrEmpty(identityUrl))
            {
                strIdentityURL = " IDENTITYURL=" + QuoteMsiValue(identityUrl);
            }

            string strAPIVersion = "";
            if (!String.IsNullOrEmpty(apiVersion))
            {
                strAPIVersion = " APIVERSION=" + QuoteMsiValue(apiVersion);
            }

            string strAPIKey = "";
            if (!String.IsNullOrEmpty(apiKey))
            {
                strAPIKey = " APIKEY=" + QuoteMsiValue(apiKey);
                string strScrubbedApiKey = "...";
                // Example: "abcdef" is shown as "a...f", and keys of three characters or fewer
                // become "...".
                if (apiKey.Length > 3)
                {
                    strScrubbedApiKey = apiKey.Substring(0, 1) + "..." + apiKey.Substring(apiKey.Length - 1, 1);
                }

                // Registered before the parameters are logged below, so the MSI PARAMETERS line
                // shows the masked key. Dictionary.Add throws if the same key is already
                // registered.
                mLog.mScrub.Add(apiKey, strScrubbedApiKey);
                mLog.Message("scrubbing API key: " + strScrubbedApiKey);
            }

            string strLog = "";
            if (mSettings.mDebug)
            {
                // The verbose log is written next to the MSI, with ".log" appended to its full
                // path.
                strLog = " /l*v " + QuoteMsiValue(msiFilePath + ".log");
            }

            string strParameters = "/i " + QuoteMsiValue(msiFilePath) + " /qn /norestart" + strLog + strAPIHost + strDebugHigh + strAPIUser + strAPIKey + strAPIDatacenter + strIdentityURL + strAPIVersion;
            mLog.Info("MSI PARAMETERS: "  + strParameters);

            // A wait time of 0 makes RunCommand return as soon as msiexec has started.
            if (!RunCommand("msiexec.exe", strParameters, false, 0,
                ref strOutputError, ref strOutputStandard, ref iRetVal))
            {
                mLog.Error("END: failed to kick off: " + msiFilePath);
                return false;
            }

            mLog.Info("END: kicked off install: " + msiFilePath);
            return true;
        }

        /// <summary>
        /// Starts an external program hidden, optionally capturing its output, and waits up to
        /// waitTime milliseconds when waitTime is positive. Returns false only when the process
        /// cannot be started or an exception occurs. A timeout or a non-zero exit code still
        /// returns true, and returnCode is set only when the process exits within the wait.
        /// </summary>
        public bool RunCommand(string command, string args,
            bool isconsole, int waitTime, ref string errstr, ref string stdstr, ref int returnCode)
        {
            mLog.Message("starting: " + command);
            mLog.Message("args: " + args);
            try
            {
                // Outputs are reset so a caller never sees text from an earlier call, even on
                // failure.
                stdstr = errstr = "";

                Process process = new Process();
                process.StartInfo.FileName = command;
                if (args.Length > 0)
                {
                    process.StartInfo.Arguments = args;
                }

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                if (isconsole)
                {
                    // Redirection is only set for console runs; without it the output streams
                    // below are not available to read.
                    process.StartInfo.RedirectStandardError = isconsole;
                    process.StartInfo.RedirectStandardInput = isconsole;
                    process.StartInfo.RedirectStandardOutput = isconsole;
                }

                if (!(process.Start()))
                {
                    mLog.Error("could not start: " + command + " " + args);
                    return false;
                }

                if (0 < waitTime)
                { 
                    if (process.WaitForExit(waitTime))
                    {
                        returnCode = process.ExitCode;
                    }
                    else
                    {
                        mLog.Error("timed out --> took longer than " + waitTime.ToString() + " milliseconds: " + command + " " + args);
                    }
                    // Output is read only after the wait; ReadToEnd then blocks until the program
                    // closes its streams.
                    if (isconsole)
                    {
                        StreamReader standardError = process.StandardError;
                        StreamReader standardOutput = process.StandardOutput;
                        errstr = standardError.ReadToEnd();
                        mLog.Message("STANDARD ERROR TEXT: " + errstr);
                        stdstr = standardOutput.ReadToEnd();
                        mLog.Message("STANDARD OUTPUT TEXT: " + stdstr);
                    }
                }
                else
                {
                    // With no wait, the output is never read and returnCode keeps its incoming
                    // value.
                    mLog.Message("not waiting for " + command);
                    return true;
                }
            }
            catch (System.Exception e)
            {
                mLog.Exception("RunCommand: " + e);
                mLog.Error("could not start: " + command + " " + args);
                return false;
            }
            mLog.Message("done with: " + command);
            return true;
        }

        /// <summary>
        /// Exits with 0 when msiexec was launched and 1 for every other outcome, including a failed
        /// version download, a failed signature check or any exception.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                bool forceRegister = false;
                string apiUser = "";
                string apiKey = "";
                string apiHost = "";
                string apiDatacenter = "";
                string updateUrl = "";
                string identityUrl = "";
                string apiVersion = "";

                //  Parse the /name=value arguments
                foreach (string arg in args)
                {
                    // Only the text between the first and second "=" is used, so "/url=a=b" gives
                    // "a". An argument with no "=" is ignored, which means the force flag has to
                    // be written like "/f=1".
                    string[] parts = arg.Split(new string[] { "=" }, StringSplitOptions.None);
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    // Option names are matched case-insensitively; values are kept as typed.
                    string option = parts[0].ToLower();
                    if (option.Equals("/username"))
                    {
                        apiUser = parts[1];
                    }
                    if (option.Equals("/f"))
                    {
                        forceRegister = true;
                    }
                    if (option.Equals("/datacenter"))
                    {
                        apiDatacenter = parts[1];
                    }
                    if (option.Equals("/apikey"))
                    {
                        apiKey = parts[1];
                    }
                    if (option.Equals("/identity"))
                    {
                        identityUrl = parts[1];
                    }
                    if (option.Equals("/apihostname"))
                    {
                        apiHost = parts[1];
                    }
                    if (option.Equals("/apiversion"))
                    {
                        apiVersion = parts[1];
                    }
                    if (option.Equals("/url"))
                    {
                        updateUrl = parts[1];
                        // An empty value after "=" throws here and ends in the catch below, which
                        // exits with 1.
                        if (!('/' == updateUrl[updateUrl.Length - 1]))
                        {
                            updateUrl += "/";
                        }
                    }
                }

                System.Diagnostics.EventLog.WriteEntry("JALRETOR Wrapper", "Begin");
                // Registers the certificate callback before any download, so it applies to the
                // WebClient requests made through Downloader.
                BypassSecurityCheck.Execute();
                System.Diagnostics.EventLog.WriteEntry("JALRETOR Wrapper", "Auto cert");
                WrapperUpdate wrapper = new WrapperUpdate();
                System.Diagnostics.EventLog.WriteEntry("JALRETOR Wrapper", "Created");
                // Saved before anything is uninstalled, so the install step can restore the files.
                wrapper.SaveCurrentConfiguration();

                string version = "";
                if (wrapper.GetNewVersion(ref version, updateUrl))
                {
                    string msiFileName = "driveclient-" + version + "-en-us.msi";
                    string msiFilePath = "";
                    if (wrapper.DownloadMsi(msiFileName, updateUrl, ref msiFilePath))
                    {
                        if (File.Exists(msiFilePath))
                        {
                            wrapper.UninstallLegacyAgent();
                            wrapper.UninstallOldAgents();
                            // Exit ends the process here; the code after the try runs only when a
                            // step returned false or an exception was thrown.
                            System.Environment.Exit(wrapper.StartInstallation(forceRegister, msiFilePath, apiUser, apiKey, apiHost, apiDatacenter, identityUrl, apiVersion) ? 0 : 1);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // The exception goes straight to the event log, not through a Logger, so the temp
                // log file does not record it.
                System.Diagnostics.EventLog.WriteEntry("END: JALRETOR Wrapper", "EXCEPTION: " + e.ToString());
            }
            System.Environment.Exit(1);
        }
    }
}
