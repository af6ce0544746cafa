/*
 * Downloads one named file into the folder named by the TMP environment variable, building its
 * address from a base url, an optional architecture subfolder and the file name. The base and
 * fallback urls come from RegistrySettings, read once in the constructor. If the first download
 * fails with a WebException, GetFile retries once against the default download url. Failures are
 * logged and reported as false rather than thrown.
 */
using System;
using System.IO;
using System.Net;

namespace UpdateWrapper
{
    public class Downloader
    {
        public Logger mLog;  
        public string mAddress;
        public string mStagingFolder;
        public bool mIsValid;
        public RegistrySettings mSettings;

        public Downloader()
        {
            mLog = new Logger("JALRETOR Wrapper", true);
            // mIsValid becomes true only if reading the settings and the staging folder completes
            // without an exception; GetFile does not check it.
            mIsValid = false;
            try
            {
                mSettings = new RegistrySettings();
                mLog.mDebug = mSettings.mDebug;
                mAddress = mSettings.mDownloadBaseUrl;
                // This is the raw TMP value with no trailing separator; GetFile adds the backslash
                // when it builds the destination path.
                mStagingFolder = System.Environment.GetEnvironmentVariable("TMP");
                mIsValid = true;
            }
            catch (ArgumentNullException e)
            {
                mLog.Exception("staging folder null: " + e);
                return;
            }
            catch (System.Security.SecurityException e)
            {
                mLog.Exception("staging security: " + e);
                return;
            }
            catch (System.Exception e)
            {
                mLog.Exception("unknown: " + e);
                return;
            }
        }

        /// <summary>
        /// Returns true only when the file exists at fileOnDisk after the download. fileOnDisk is
        /// set to the destination before that check; on any exception before that point it keeps
        /// the value passed in.
        /// </summary>
        public bool GetFile(string filename, string downloadUrl, string architecture, ref string fileOnDisk)
        {
            mLog.Message("getting file: " + filename + " architecture: " + architecture);
            try
            {
                // if there is a value and last character isn't the / prefix - add it.
                if (!String.IsNullOrEmpty(architecture))
                {
                    // Example: "x64" becomes "x64/", so with base "B" the request goes to
                    // "B/x64/name". An empty architecture adds nothing, and the file is fetched
                    // from the base folder itself.
                    if (!architecture.Substring(architecture.Length - 1, 1).Equals("/"))
                    {
                        architecture += "/";
                    }
                }
                // A caller-supplied url wins over the configured base. If the chosen one is empty
                // or null, the character check below throws and the general catch returns false.
                string cleanedUpAddress = String.IsNullOrEmpty(downloadUrl) ? mAddress : downloadUrl;
                if (!('/' == cleanedUpAddress[cleanedUpAddress.Length - 1]))
                {
                    cleanedUpAddress += "/";
                }
                mLog.Info("Download URL: " + cleanedUpAddress);
                string webName = cleanedUpAddress + architecture + filename;
                string destName = mStagingFolder + "\\" + filename;
                mLog.Message("downloading to: " + destName + " from: " + webName);
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(webName, destName);
                        mLog.Message("initial download successful: " + webName);
                    }
                }
                catch (WebException)
                {
                    mLog.Info("url failed: " + webName);
                    using (WebClient client = new WebClient())
                    {
                        // The fallback joins the default url, architecture and name with no
                        // separator of its own, so the default url is used exactly as stored. A
                        // WebException here reaches the outer catch.
                        webName = mSettings.mDefaultDownloadUrl + architecture + filename;
                        client.DownloadFile(webName, destName);
                        mLog.Message("secondary download successful: " + webName);
                    }
                }
                fileOnDisk = destName;
                mLog.Message("file downloaded: " + destName);
                return File.Exists(fileOnDisk);
            }
            catch (WebException e)
            {
                //  Despite what you'd believe, the Web Exception holds the message we need.
                mLog.Exception("Web: " + e.ToString());
            }
            catch (NotSupportedException e)
            {
                mLog.Exception("Web: " + e.ToString());
            }
            catch (System.Exception e)
            {
                mLog.Exception("Web: " + e.ToString());
            }
            return false;
        }
    }
}
