/*
 * Install-time steps around the product's folders and registry: a free-space check for the data
 * folder, a scan for product services waiting on a restart, deployment of the setup folder's
 * Program and Data trees followed by the registry settings, a backup of the installed folders, and
 * rollback of an upgrade or of a fresh install. The checks, deployment and backup return 0 on
 * success or a distinct negative code (-2, -10, -11, -20, -30), while the rollbacks return bool.
 * The worker steps share one BackgroundWorker for progress and one InstallerProperties for every
 * path they touch, so RollBackUpgrade can only move back what CreateProductBackUp has already
 * copied.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;

namespace BrilaLix.renviNo.PreInstallChecker
{
    public class PreInstallChecks
    {
        /// <summary>
        /// 1L &lt;&lt; 30 is 1,073,741,824 bytes, the 1 GB named in the failure reason.
        /// </summary>
        private const long MinimumFreeSpace = 1L << 30;
        private readonly string mDataDir;

        public PreInstallChecks(Installer.InstallerProperties installerProperties, string installDir, string dataDir)
        {
            mDataDir = dataDir;
        }

        /* 0 when this machine can take the product, else a code and the reason to show */
        public int PerformPreInstallChecks(ref string reason)
        {
            string folder = mDataDir;
            // Climbs to the nearest folder that exists, since the data folder may not be created
            // yet: a missing C:\ProgramData\Brilalix is measured at C:\ProgramData. A path with no
            // existing ancestor runs out as null or empty, as Z:\Brilalix does when there is no Z:
            // drive.
            while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                folder = Path.GetDirectoryName(folder);
            /* a folder on a drive that does not exist has no free space */
            long free = string.IsNullOrEmpty(folder) ? 0 : new DriveInfo(Path.GetFullPath(folder)).AvailableFreeSpace;
            if (free < MinimumFreeSpace)
            {
                // Names the folder actually measured, or the given data folder when none was
                // found.
                reason = string.Format("BrilaLix needs at least 1 GB free for its data in {0}", string.IsNullOrEmpty(folder) ? mDataDir : folder);
                return -2;
            }
            return 0;
        }
    }
}

namespace BrilaLix.renviNo.Installer
{
    public static class BrilalixServices
    {
        /* 0 unless one of the product's services is marked for deletion */
        public static int CheckForBrilaLixServicesMarkForDeletion()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                // A missing Services key counts as no services and gives 0.
                foreach (string name in services == null ? new string[0] : services.GetSubKeyNames())
                {
                    using (RegistryKey service = services.OpenSubKey(name))
                    {
                        // Only keys whose name starts with BrilaLix, in any case, count; a service
                        // without DeleteFlag reads as 0.
                        if (name.StartsWith("BrilaLix", StringComparison.OrdinalIgnoreCase) && Convert.ToInt32(service.GetValue("DeleteFlag", 0)) == 1)
                        {
                            Logger.Error("Service {0} is marked for deletion, a restart is needed", name);
                            // Stops at the first match, so only that one service is logged.
                            return -30;
                        }
                    }
                }
            }
            return 0;
        }
    }

    /* One step of the install worker, reporting its progress to it */
    public abstract class InstallStep
    {
        /// <summary>
        /// Every step reports to this same worker, with the stage name as user state; the
        /// percentages are absolute positions (deployment 20, 50, 80, 100; rollback 90), not
        /// increments.
        /// </summary>
        protected readonly BackgroundWorker mWorker;
        protected readonly InstallerProperties mProperties;

        protected InstallStep(BackgroundWorker worker, InstallerProperties installerProperties)
        {
            mWorker = worker;
            mProperties = installerProperties;
        }
    }

    /* Lays the product from the setup folder: Program into InstallDir, Data into DataDir */
    public class DeployProduct : InstallStep
    {
        public DeployProduct(BackgroundWorker worker, InstallerProperties installerProperties) : base(worker, installerProperties)
        {
        }

        public int StartDeployment()
        {
            try
            {
                mWorker.ReportProgress(20, InstallerStages.COPYING_PROGRAM_FILES.ToString());
                // Program is copied as one tree. Data is copied entry by entry below, so that
                // KeepsUserData can be consulted for each top-level entry.
                Files.Copy(Path.Combine(InstallerUi.sSetupDir, "Program"), mProperties.InstallDir);
                mWorker.ReportProgress(50, InstallerStages.COPYING_DATA_FILES.ToString());
                // Created first so the entries below have a parent folder even on a fresh install.
                Directory.CreateDirectory(mProperties.DataDir);
                // If the setup folder has no Data folder, this listing throws and the step returns
                // -10 after Program has already been copied.
                foreach (string entry in Directory.GetFileSystemEntries(Path.Combine(InstallerUi.sSetupDir, "Data")))
                    Files.Copy(entry, Path.Combine(mProperties.DataDir, Path.GetFileName(entry)), KeepsUserData);
            }
            catch (Exception e)
            {
                Logger.Error("Deployment failed: {0}", e.ToString());
                return -10;
            }
            // The registry steps sit outside the try, so an exception in them reaches the caller
            // instead of becoming a code. Only a false from CreateRegistry gives -11, and the
            // autorun and APK handler settings are written only after it succeeds.
            mWorker.ReportProgress(80, InstallerStages.WRITING_SETTINGS.ToString());
            CreateBrilalixRegistry registry = new CreateBrilalixRegistry(mProperties);
            if (!registry.CreateRegistry(mProperties))
                return -11;
            registry.SetAutorunReg();
            registry.SetApkHandlerOpenWithRegistry();
            mWorker.ReportProgress(100, InstallerStages.WRITING_SETTINGS.ToString());
            return 0;
        }

        /* On upgrade the user's disk images and UserData, wherever the copy reaches them, stay as they are */
        private bool KeepsUserData(string target)
        {
            // True only on an upgrade, for one of the three user-data paths, and only when that
            // path is already on disk; on a fresh install every entry is copied.
            if (!mProperties.IsUpgradeScenario || !IsUserData(target) || !(File.Exists(target) || Directory.Exists(target)))
                return false;
            Logger.Info("Keeping the user's {0}", target);
            return true;
        }

        private bool IsUserData(string path)
        {
            // An exact, case-sensitive string comparison against DataDir joined with each name,
            // such as C:\ProgramData\Brilalix\UserData, so the target must be spelled exactly that
            // way to be kept.
            return new[] { "Android\\Data.vdi", "Android\\SDCard.vdi", "UserData" }.Any(name => path == Path.Combine(mProperties.DataDir, name));
        }
    }

    /* Copies what is installed into the .old folders the worker names */
    public class CreateBackup : InstallStep
    {
        public CreateBackup(BackgroundWorker worker, InstallerProperties installerProperties) : base(worker, installerProperties)
        {
        }

        public int CreateProductBackUp()
        {
            mWorker.ReportProgress(10, InstallerStages.CREATING_BACKUP.ToString());
            try
            {
                // A failure in the data copy returns -20 with the install-folder backup already
                // written.
                Files.Copy(mProperties.InstallDir, mProperties.BackupInstallDir);
                Files.Copy(mProperties.DataDir, mProperties.BackupDataDir);
                // The game manager folder is backed up only when a backup path for it is set.
                if (!string.IsNullOrEmpty(mProperties.BackupGameManagerDir))
                    Files.Copy(mProperties.PrevVersionGameManagerDir, mProperties.BackupGameManagerDir);
                return 0;
            }
            catch (Exception e)
            {
                Logger.Error("Backup failed: {0}", e.ToString());
                return -20;
            }
        }
    }

    public class RollBack : InstallStep
    {
        public RollBack(BackgroundWorker worker, InstallerProperties installerProperties) : base(worker, installerProperties)
        {
        }

        /* Puts the backed up folders back in place */
        public bool RollBackUpgrade()
        {
            mWorker.ReportProgress(90, InstallerStages.ROLLING_BACK.ToString());
            try
            {
                /* first: the game manager's folder, and its backup, may lie inside the data folder */
                if (!string.IsNullOrEmpty(mProperties.BackupGameManagerDir))
                    Restore(mProperties.BackupGameManagerDir, mProperties.PrevVersionGameManagerDir);
                Restore(mProperties.BackupInstallDir, mProperties.InstallDir);
                Restore(mProperties.BackupDataDir, mProperties.DataDir);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Rollback of the upgrade failed: {0}", e.ToString());
                return false;
            }
        }

        /* Removes what a failed fresh install left */
        public bool RollBackFreshInstall()
        {
            mWorker.ReportProgress(90, InstallerStages.ROLLING_BACK.ToString());
            try
            {
                foreach (string dir in new[] { mProperties.InstallDir, mProperties.DataDir })
                {
                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);
                }
                // Removes the product's settings key under HKLM; false makes a missing key no
                // error, so a failure before the registry was written still returns true.
                Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath, false);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Rollback of the fresh install failed: {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The backup is moved, not copied, so it is gone afterwards; a missing backup makes
        /// Directory.Move throw, which both callers turn into false.
        /// </summary>
        private static void Restore(string backup, string dir)
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.Move(backup, dir);
        }
    }
}
