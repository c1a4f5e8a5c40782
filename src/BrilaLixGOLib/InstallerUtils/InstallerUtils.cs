/*
 * Helpers for the installer. They work out the install type, size the window, launch or remove the
 * installed program, and copy user data aside. Paths come from RegistryManager or
 * InstallerProperties. Install events and system info go out through Stats.Post, which logs
 * failures and returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Installer;

namespace BrilaLix.renviNo.InstallerUtils
{
    public enum InstallStatus { STARTED, COMPLETED, FAILED }

    public enum InstallType { FRESH_INSTALL, UPGRADE, TI_INSTALL }

    /* The install's stages, in order; each has English text for the progress label */
    public enum InstallerStages { PRE_INSTALL_CHECKS, CREATING_BACKUP, COPYING_PROGRAM_FILES, COPYING_DATA_FILES, WRITING_SETTINGS, ROLLING_BACK }

    public static class InstallerUtils
    {
        public static string GetInstallType(InstallerProperties installerProperties)
        {
            // Returns "UPGRADE" or "FRESH_INSTALL"; TI_INSTALL is never produced here.
            return (installerProperties.IsUpgradeScenario ? InstallType.UPGRADE : InstallType.FRESH_INSTALL).ToString();
        }

        /* A 16:9 window three quarters of the screen's height, for a 1280x720 guest */
        public static void GetScreenResolution(out int windowWidth, out int windowHeight, out int guestWidth, out int guestHeight)
        {
            // Integer math: a 1080-pixel screen gives a height of 810 and a width of 810*16/9 =
            // 1440.
            windowHeight = Screen.PrimaryScreen.Bounds.Height * 3 / 4;
            windowWidth = windowHeight * 16 / 9;
            guestWidth = 1280;
            guestHeight = 720;
        }

        /* csidl is a CSIDL number, which Environment.SpecialFolder shares */
        public static string GetFolderPath(int csidl)
        {
            // A number with no SpecialFolder member makes GetFolderPath throw ArgumentException.
            return Environment.GetFolderPath((Environment.SpecialFolder)csidl);
        }

        public static void LaunchBrilalix()
        {
            // Needs InstallDir to be set; a null value makes Path.Combine throw.
            string startLauncher = Path.Combine(RegistryManager.Instance.InstallDir, "HD-StartLauncher.exe");
            Logger.Info("Launching {0}", startLauncher);
            Process.Start(startLauncher);
        }

        public static void PrepareAndSendSystemInfoStats(InstallerProperties installerProperties)
        {
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "os", Environment.OSVersion.ToString() }, { "is64bit", Environment.Is64BitOperatingSystem.ToString() },
                { "processors", Environment.ProcessorCount.ToString() }, { "guid", Utils.GetUserGUID() }
            };
            // Runs synchronously; the flag records whether the post went through.
            installerProperties.IsSystemInfoStatsSent = Stats.Post("stats/systeminfostats", data);
        }

        /* Recover mode: removes the installed program before it is laid again */
        public static void UninstallPreviousVersion()
        {
            // There is nothing to do when InstallDir is missing or empty, or its folder is already
            // gone; otherwise the folder and everything in it are deleted.
            string installDir = RegistryManager.Instance.InstallDir?.TrimEnd('\\');
            if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                Directory.Delete(installDir, true);
        }
    }

    public static class InstallationalStats
    {
        public static void SendInstallEventAsync(string installType, string status, InstallerProperties installerProperties)
        {
            BackgroundWorker bw = new BackgroundWorker();
            // Runs on a thread-pool thread; nothing waits for it or learns whether it was sent.
            bw.DoWork += delegate { SendInstallEvent(installType, status, installerProperties); };
            bw.RunWorkerAsync();
        }

        public static void SendInstallEvent(string installType, string status, InstallerProperties installerProperties)
        {
            // The version field is a fixed string here, not the Version registry value.
            Stats.Post("stats/installerstats", new Dictionary<string, string>
            {
                { "install_type", installType }, { "status", status }, { "guid", Utils.GetUserGUID() },
                { "version", "2.5.83.6332" }, { "campaign", installerProperties.InstallerExeName }
            });
        }

        public static void ReportFailure(int errorCode, InstallerProperties installerProperties)
        {
            // Posts to the same endpoint as SendInstallEvent, but with status FAILED, the error
            // code and no campaign field.
            Stats.Post("stats/installerstats", new Dictionary<string, string>
            {
                { "install_type", InstallerUtils.GetInstallType(installerProperties) }, { "status", InstallStatus.FAILED.ToString() },
                { "error_code", errorCode.ToString() }, { "guid", Utils.GetUserGUID() }, { "version", "2.5.83.6332" }
            });
        }
    }

    /* Keeps the user's data out of the data folder, beside it in <DataDir>.userdata */
    public class BSData
    {
        public bool PreserveAndroidUserData(string dataDir)
        {
            // Both disk images are copied into <DataDir>.userdata\Android\.
            return Preserve(dataDir, "Android\\Data.vdi", "Android\\SDCard.vdi");
        }

        public bool PreserveGadgerUserData(string dataDir)
        {
            return Preserve(dataDir, "UserData");
        }

        private static bool Preserve(string dataDir, params string[] names)
        {
            try
            {
                // Trailing slashes are trimmed so that "C:\D\" gives the sibling folder
                // "C:\D.userdata" rather than a folder inside C:\D.
                string keep = Directory.CreateDirectory(dataDir.TrimEnd('\\', '/') + ".userdata").FullName;
                foreach (string name in names)
                    Files.Copy(Path.Combine(dataDir, name), Path.Combine(keep, name));
                return true;
            }
            catch (Exception e)
            {
                // Copies made before the failure are left in place.
                Logger.Error("Could not preserve user data: {0}", e.ToString());
                return false;
            }
        }
    }

    public static class Files
    {
        /* Copies a file, or a folder with all it holds, overwriting what is there; a destination that keep answers true for is left as it is */
        public static void Copy(string source, string destination, Predicate<string> keep = null)
        {
            // keep is asked about every destination at each level, so it can skip a single file or
            // a whole subfolder.
            if (keep != null && keep(destination))
                return;
            // A source that isn't a file is taken for a folder. If it doesn't exist at all, an
            // empty destination folder is made and GetFileSystemEntries throws
            // DirectoryNotFoundException.
            if (File.Exists(source))
            {
                // Missing parent folders are created first, so a file can be copied into a new
                // tree.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(source, destination, true);
                return;
            }
            Directory.CreateDirectory(destination);
            foreach (string entry in Directory.GetFileSystemEntries(source))
                Copy(entry, Path.Combine(destination, Path.GetFileName(entry)), keep);
        }
    }
}
