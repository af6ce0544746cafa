/*
 * Test fixture that prepares one temporary host folder and keeps the results of one full update
 * run for every test to check. The constructor seeds data/ with three files containing "old" and
 * runs the program once through Start. It keeps the exit code, the first wrapper log under tmp and
 * the msiexec log. Only after that run does it change this process's environment, so the child
 * process starts from the unchanged environment plus the two variables Start adds. Set, Read and
 * Start are the helpers the tests use against the same folder, and Dispose removes the folder
 * recursively.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace UpdateWrapper.Tests
{
    // The stand-in Windows host of stubs/start in one temporary folder, made by one update run of the built
    // program (with /f=1 over saved data files); then this process's registry, event log, TMP, trust
    // store and PATH point at the same folder.
    public class Host : IDisposable
    {
        public string mDir = Path.Combine(Path.GetTempPath(), "wrapper-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Climbs seven directory levels from the test binary folder to the repository's stubs
        /// folder, so the layout of the build output must stay the same.
        /// </summary>
        public string mStubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../../../stubs"));
        public int mRunExitCode;
        public string mRunLog;
        public string mRunMsiexec;

        public Host()
        {
            Directory.CreateDirectory(mDir + "/data");
            foreach (string filename in new string[] { "bootstrap.json", "log4cxx.xml", "public-key.pem" })
            {
                File.WriteAllText(mDir + "/data/" + filename, "old");
            }
            // Runs before any environment variable is set, so the child sees the host folder only
            // through HOST_DIR.
            mRunExitCode = Start(mDir, "/f=1 /username=alice /apikey=S3cretKey /datacenter=DFW /identity=https://identity.example /apiversion=2");
            // Takes the first wrapper log that matches; if the run wrote none, indexing [0] throws
            // and the fixture fails to build.
            mRunLog = File.ReadAllText(Directory.GetFiles(mDir, "tmp\\wrapper*.log")[0]);
            // Read returns "" when the run never reached msiexec, so the asserts on this text fail
            // instead of throwing.
            mRunMsiexec = Read("tmp/msiexec.log");

            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", mDir + "/registry");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + mDir + "/eventlog");
            Environment.SetEnvironmentVariable("TMP", mDir + "/tmp");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mDir + "/config");
            // Prepending stubs makes any later lookup of commands such as msiexec find the stubs
            // folder first.
            Environment.SetEnvironmentVariable("PATH", mStubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        // Runs stubs/start on the host folder hostDir; returns the program's exit code.
        public int Start(string hostDir, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(mStubs + "/start", args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["HOST_DIR"] = hostDir;
            info.EnvironmentVariables["WRAPPER_EXE"] = typeof(WrapperUpdate).Assembly.Location;
            using (Process process = Process.Start(info))
            {
                // Draining stdout before WaitForExit keeps the child from blocking on a full
                // output pipe and never exiting.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Static, so test constructors can call it; CreateSubKey reopens the key or recreates it
        /// after a test has deleted the tree, and SetValue picks the value kind from the .NET type
        /// (an int is stored as a DWORD).
        /// </summary>
        public static void Set(string name, object value)
        {
            using (RegistryKey rkSettings = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Gallerel\Driveclient"))
            {
                rkSettings.SetValue(name, value);
            }
        }

        public string Read(string name)
        {
            // A missing file counts as empty, so callers can take Length before the file exists.
            return File.Exists(mDir + "/" + name) ? File.ReadAllText(mDir + "/" + name) : "";
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }
    }
}
