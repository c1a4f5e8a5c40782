/*
 * A plain mutable bag of paths and flags with no checks of its own. InstallerUtils reads
 * IsUpgradeScenario and InstallerExeName from it and sets IsSystemInfoStatsSent.
 */
namespace BrilaLix.renviNo.Installer
{
    /* What the installer knows about this installation */
    public class InstallerProperties
    {
        public string InstallDir { get; set; }
        public string DataDir { get; set; }
        public string GameManagerDir { get; set; }
        public string PrevVersionGameManagerDir { get; set; }
        public string BackupInstallDir { get; set; }
        public string BackupDataDir { get; set; }
        public string BackupGameManagerDir { get; set; }
        public string LogFilePath { get; set; }
        /// <summary>
        /// Sent as the campaign field of install events.
        /// </summary>
        public string InstallerExeName { get; set; }
        public bool IsUpgradeScenario { get; set; }
        public bool IsPartialUpgrade { get; set; }
        public bool IsRecoverMode { get; set; }
        public bool IsLaunchAppPlayerOnInstallation { get; set; }
        public bool IsSystemInfoStatsSent { get; set; }
        /// <summary>
        /// AppStoreAccess, AppComm and GlMode start as true, true and 1; every other member starts
        /// as null, false or 0.
        /// </summary>
        public bool AppStoreAccess { get; set; } = true;
        public bool AppComm { get; set; } = true;
        public bool GenerateID { get; set; }
        public int GlRenderMode { get; set; }
        public int GlMode { get; set; } = 1;
        public int PreInstallCheckResults { get; set; }
    }
}
