/*
 * Entry point of the installer. It fills InstallerProperties with default folders under Program
 * Files and common application data, a log file in TEMP, and switches that must match the
 * command-line arguments exactly. It then starts the log and quits if another installer holds the
 * global lock. When the product is already installed, it switches to the upgrade scenario and
 * takes the folders recorded in the registry. Finally it builds the wizard and runs a message loop
 * with no main form.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.Installer
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            InstallerProperties properties = new InstallerProperties();
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            properties.InstallDir = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "BrilaLix");
            properties.DataDir = Path.Combine(commonAppData, "Brilalix");
            properties.GameManagerDir = Path.Combine(commonAppData, "BrilalixGameManager");
            properties.LogFilePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? "", "BrilaLix-Installer.log");
            properties.InstallerExeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            properties.IsLaunchAppPlayerOnInstallation = args.Contains("-launch");
            properties.IsRecoverMode = args.Contains("-recover");
            properties.GenerateID = args.Contains("-generateid");
            properties.IsPartialUpgrade = args.Contains("-partialupgrade");
            Logger.InitLog(properties.LogFilePath, "Installer");
            if (Utils.IsAlreadyRunning("Global\\BrilaLix_Installer_Lock", out InstallerUi.sInstallerLock))
            {
                Logger.Info("Installer already running");
                return;
            }
            if (Utils.IsBrilaLixInstalled())
            {
                properties.IsUpgradeScenario = true;
                // The registry keeps these folders with a trailing backslash; trimming turns
                // C:\ProgramData\Brilalix\ into C:\ProgramData\Brilalix, the same form a fresh
                // install uses.
                properties.InstallDir = RegistryManager.Instance.InstallDir.TrimEnd('\\');
                properties.DataDir = RegistryManager.Instance.DataDir.TrimEnd('\\');
                properties.PrevVersionGameManagerDir = RegistryManager.Instance.GMInstallDir;
            }
            new InstallerUi(properties);
            // Without a form, the loop runs until something calls Application.Exit or ExitThread.
            Application.Run();
        }
    }
}
