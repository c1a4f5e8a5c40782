using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using BrilaLix.renviNo.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrilaLix.Tests
{
    /* A fresh registry key, TEMP folder and data folder for one test; the README's
     * test command points MONO_REGISTRY_PATH at a folder of its own. */
    public class Sandbox : IDisposable
    {
        /// <summary>
        /// Tests start Mono programs from here and use it as their working folder, so helper
        /// executables must sit beside the test assembly.
        /// </summary>
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "brilalix-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Temp;

        public Sandbox()
        {
            // Every test shares one base key, so anything left from an earlier run is cleared
            // first; the assembly runs tests serially for the same reason. Passing false means a
            // missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath, false);
            Temp = Path.Combine(Dir, "temp");
            Directory.CreateDirectory(Temp);
        }

        /* Runs a program of the build under Mono with TEMP pointing into the sandbox */
        public Process Start(string exe, string args = "")
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, exe) + "\" " + args);
            info.UseShellExecute = false;
            info.WorkingDirectory = BinDir;
            // The troubleshooter writes Troubleshooter.log under TEMP, and the tests read it from
            // Temp.
            info.EnvironmentVariables["TEMP"] = Temp;
            return Process.Start(info);
        }

        public virtual void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath, false);
            // A process still holding a file can make the delete fail; the folder is then left
            // behind rather than failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
