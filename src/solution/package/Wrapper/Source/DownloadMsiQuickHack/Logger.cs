/*
 * Writes diagnostic lines to the Windows event log under the app name and to one shared
 * timestamped text file in the TMP folder. Before writing, every registered secret in mScrub is
 * replaced with its masked form. Message writes only when mDebug is set, while Info, Error and
 * Exception always write; all of them go through Trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UpdateWrapper
{
    public class Logger
    {
        public bool mDebug;
        public string mApp;
        public Dictionary<string, string> mScrub;
        /// <summary>
        /// Shared by every Logger in the process, so all instances append to one file. It is named
        /// on first write as "wrapper" plus a yyyyMMddHHmmss stamp.
        /// </summary>
        public static string mLogFile = "";
        /// <summary>
        /// Static lock object, so naming and appending the file are serialized across all
        /// instances.
        /// </summary>
        public static int[] mLock = new int[0];

        public Logger(string app, bool debug)
        {
            mApp = app;
            mDebug = debug;
            mScrub = new Dictionary<string, string>();
        }

        public void TmpLog(string message)
        {
            try
            {
                lock (mLock)
                {
                    if (mLogFile.Length == 0)
                    {
                        string tempPath = System.Environment.GetEnvironmentVariable("TMP");
                        mLogFile = tempPath + "\\wrapper" + String.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + ".log";
                    }
                    string now = String.Format("{0:yyyy-MM-dd HH:mm:ss}: ", DateTime.Now);
                    File.AppendAllText(mLogFile, now + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // It's a tmp file - who cares.
                return;
            }
        }

        public void Trace(string message)
        {
            // Each key is replaced in dictionary order, and the scrubbed text is what reaches both
            // the event log and the file.
            foreach (KeyValuePair<string, string> entry in mScrub)
            {
                message = message.Replace(entry.Key, entry.Value);
            }
            // Only the event log entry carries the current stack trace; the temp file gets the
            // bare message.
            EventLog.WriteEntry(mApp, message + Environment.StackTrace);
            TmpLog(message);

        }

        public void Message(string message)
        {
            if (mDebug)
            {
                Trace(message);
            }
        }

        public void Error(string message)
        {
            Trace("Error: " + message);
        }

        public void Exception(string message)
        {
            Trace("Exception: " + message);
        }

        public void Info(string message)
        {
            Trace(message);
        }
    }
}
