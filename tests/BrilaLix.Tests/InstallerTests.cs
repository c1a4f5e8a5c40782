/*
 * Drives the installer's wizard form through reflection: private fields are read by name, and
 * private event handlers are called with a null sender. The install worker's DoWork and completion
 * handlers are run one after the other on the test thread rather than through the
 * BackgroundWorker. Properties prepares each test with TEMP and the setup folder inside the test's
 * sandbox and the payload laid by lay.sh. The tests cover wizard navigation, a fresh install, an
 * upgrade, rollback after a failed deployment, the free-space check and worker errors, and a run
 * of Installer.exe under mono followed by the troubleshooter it installed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Installer;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    /* The real wizard and its install worker, with the stand-in payload in a setup folder of the test's own */
    public class InstallerTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// An unknown field name makes GetField return null and the call throw
        /// NullReferenceException, failing the test.
        /// </summary>
        private static T Field<T>(InstallerUi ui, string name)
        {
            return (T)typeof(InstallerUi).GetField(name, Private).GetValue(ui);
        }

        /// <summary>
        /// Handlers take (sender, EventArgs); the sender is always null and e defaults to null.
        /// </summary>
        private static void Call(InstallerUi ui, string name, EventArgs e = null)
        {
            typeof(InstallerUi).GetMethod(name, Private).Invoke(ui, new object[] { null, e });
        }

        private static InstallerProperties Properties(Sandbox sandbox)
        {
            Directory.SetCurrentDirectory(Sandbox.BinDir);
            Environment.SetEnvironmentVariable("TEMP", sandbox.Temp);
            // A static field, so it holds whichever setup folder the last prepared test set.
            InstallerUi.sSetupDir = Path.Combine(sandbox.Dir, "setup");
            // Fills the setup folder with the Program and Data folders that StartDeployment copies
            // from.
            TroubleshooterRun.Run("sh", Path.Combine(TroubleshooterRun.Stubs, "../payload/lay.sh") + " " + InstallerUi.sSetupDir);
            // Upgrade, recover and other flags keep their defaults, so each test starts as a fresh
            // install.
            return new InstallerProperties
            {
                InstallDir = Path.Combine(sandbox.Dir, "pf", "BrilaLix"), DataDir = Path.Combine(sandbox.Dir, "data", "Brilalix"),
                LogFilePath = Path.Combine(sandbox.Temp, "installer.log"), InstallerExeName = "Installer"
            };
        }

        /* Runs the install worker as the Install button does, then its completion on the form */
        private static int Install(InstallerUi ui)
        {
            // DoWork runs with null event arguments; its outcome is read back from the form's
            // private result field.
            Call(ui, "BWInstallProductDoWork");
            // The completion is told there was no error and no cancellation, so the panel it shows
            // depends on result alone.
            Call(ui, "BWInstallProductRunWorkerCompleted", new RunWorkerCompletedEventArgs(null, null, false));
            return Field<int>(ui, "result");
        }

        private static string Data(InstallerProperties properties, string name)
        {
            return File.ReadAllText(Path.Combine(properties.DataDir, name)).Trim();
        }

        [Fact]
        public void WizardStepsThroughItsScreensAndRefusesAnUnwritableFolder()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                InstallerProperties properties = Properties(sandbox);
                InstallerUi ui = new InstallerUi(properties);
                // The licence panel is shown first.
                Assert.True(Field<Panel>(ui, "mEulaPanel").Visible);
                Field<Button>(ui, "mBtnTermsNext").PerformClick();
                Assert.True(Field<Panel>(ui, "mInstallDirPanel").Visible);

                // A folder that does not exist under commonAppData makes Next show the
                // permission-denied label and keep the folder panel on screen.
                typeof(InstallerUi).GetField("commonAppData", Private).SetValue(ui, Path.Combine(sandbox.Dir, "missing"));
                Field<Button>(ui, "mBtnBrowseNext").PerformClick();
                Assert.True(Field<Label>(ui, "mLblPermissionDenied").Visible);
                Assert.True(Field<Panel>(ui, "mInstallDirPanel").Visible);

                typeof(InstallerUi).GetField("commonAppData", Private).SetValue(ui, sandbox.Dir);
                Field<Button>(ui, "mBtnBrowseNext").PerformClick();
                Assert.True(Field<Panel>(ui, "mMarketPanel").Visible);
                // One call to each checkbox handler leaves the matching property false.
                Call(ui, "AppCommChkClicked");
                Assert.False(properties.AppComm);
                Call(ui, "AppStoreAccessChkClicked");
                Assert.False(properties.AppStoreAccess);
                Field<Button>(ui, "mBtnGoBack").PerformClick();
                Assert.True(Field<Panel>(ui, "mInstallDirPanel").Visible);
                ui.Dispose();
            }
        }

        [Fact]
        public void FreshInstallLaysThePayloadWritesTheSettingsAndShowsCompleted()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                InstallerProperties properties = Properties(sandbox);
                InstallerUi ui = new InstallerUi(properties);
                Assert.Equal(0, Install(ui));
                Assert.True(Field<Panel>(ui, "mInstallCompletedPanel").Visible);
                Assert.True(File.Exists(Path.Combine(properties.InstallDir, "HD-StartLauncher.exe")));
                Assert.Equal("stand-in kernel.elf", Data(properties, "Android\\kernel.elf"));
                // The boot parameters carry amd=0 or amd=1, with spaces on both sides.
                Assert.Matches(" amd=[01] ", RegistryManager.Instance.BootParameters);
                // No GameManagerDir was set here, and the registry records the game manager folder
                // inside DataDir.
                Assert.Equal(Path.Combine(properties.DataDir, "BrilalixGameManager"), RegistryManager.Instance.GMInstallDir);
                // DataDir is stored with a trailing backslash, which Program trims again on
                // upgrade.
                Assert.Equal(properties.DataDir + "\\", RegistryManager.Instance.DataDir);
                // SetAutorunReg writes a Run entry under the current user that holds the quoted
                // HD-Agent.exe path.
                Assert.Equal("\"" + Path.Combine(properties.InstallDir, "HD-Agent.exe") + "\"",
                    Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "BrilaLix Agent", null));
                using (RegistryKey apk = Registry.ClassesRoot.OpenSubKey("Brilalix.Apk"))
                    Assert.Equal("BrilaLix Android Package File", apk.GetValue(""));
                // SetApkHandlerOpenWithRegistry points the open command at HD-ApkHandler.exe with
                // the file as a quoted "%1".
                Assert.Equal("\"" + Path.Combine(properties.InstallDir, "HD-ApkHandler.exe") + "\" \"%1\"",
                    Registry.GetValue(@"HKEY_CLASSES_ROOT\Brilalix.Apk\Shell\open\command", "", null));
                // Writing null reads back as null.
                RegistryManager.Instance.NetworkInboundRules = null;
                Assert.Null(RegistryManager.Instance.NetworkInboundRules);
                ui.Dispose();
            }
        }

        [Fact]
        public void UpgradeBacksUpKeepsTheUsersDataAndRestoresTheUserInfo()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                InstallerProperties properties = Properties(sandbox);
                Assert.Equal(0, Install(new InstallerUi(properties)));
                // Data.vdi is one of the three user-data paths that KeepsUserData protects;
                // Root.vdi is not.
                File.WriteAllText(Path.Combine(properties.DataDir, "Android\\Data.vdi"), "user data");
                File.WriteAllText(Path.Combine(properties.DataDir, "Android\\Root.vdi"), "old system");
                File.WriteAllText(Path.Combine(properties.DataDir, "UserData", "keys.cfg"), "user keys");
                // The payload now carries default keys in UserData; the whole UserData folder is
                // kept, so these should not reach the installed copy.
                File.WriteAllText(Path.Combine(InstallerUi.sSetupDir, "Data", "UserData", "keys.cfg"), "default keys");
                // Each line holds a name and its value, separated by a space.
                File.WriteAllText(Path.Combine(sandbox.Temp, Strings.UserInfoBackupFileName), "RegisteredEmail user@mail.example\nToken t0k3n\n");

                properties.IsUpgradeScenario = true;
                properties.PrevVersionGameManagerDir = RegistryManager.Instance.GMInstallDir;
                Assert.Equal(0, Install(new InstallerUi(properties)));
                // Kept because this is an upgrade, the path is listed and the file exists.
                Assert.Equal("user data", Data(properties, "Android\\Data.vdi"));
                // Root.vdi is not user data, so the payload's copy replaces it.
                Assert.Equal("stand-in Root.vdi", Data(properties, "Android\\Root.vdi"));
                Assert.Equal("user keys", Data(properties, Path.Combine("UserData", "keys.cfg")));
                // CreateProductBackUp copied the old DataDir before deployment, so the backup
                // still has the file the deployment replaced.
                Assert.Equal("old system", File.ReadAllText(Path.Combine(properties.BackupDataDir, "Android\\Root.vdi")));
                Assert.True(File.Exists(Path.Combine(properties.BackupInstallDir, "HD-StartLauncher.exe")));
                Assert.Equal("user@mail.example", RegistryManager.Instance.RegisteredEmail);
                // The user info file is read into the registry during the upgrade and then
                // deleted.
                Assert.Equal(1, RegistryManager.Instance.IsUpgraded);
                Assert.False(File.Exists(Path.Combine(sandbox.Temp, Strings.UserInfoBackupFileName)));
            }
        }

        [Fact]
        public void FailedDeploymentRollsBackAndShowsTheErrorCodeAndLog()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                InstallerProperties properties = Properties(sandbox);
                Assert.Equal(0, Install(new InstallerUi(properties)));
                File.WriteAllText(Path.Combine(properties.DataDir, "Android\\Data.vdi"), "user data");
                // Without a Data folder in the setup folder, StartDeployment throws inside its try
                // and returns -10.
                Directory.Delete(Path.Combine(InstallerUi.sSetupDir, "Data"), true);

                properties.IsUpgradeScenario = true;
                properties.PrevVersionGameManagerDir = RegistryManager.Instance.GMInstallDir;
                InstallerUi upgrade = new InstallerUi(properties);
                Assert.Equal(-10, Install(upgrade));
                Assert.True(Field<Panel>(upgrade, "mInstallFailedPanel").Visible);
                Assert.Equal("Upgrade failed", Field<Label>(upgrade, "mInstallFailedTitle").Text);
                // Literal "\n" sequences in the localized text become newlines, and the log path
                // and error code follow.
                Assert.Equal(BrilaLix.renviNo.Locale.Strings.GetLocalizedString("UPGRADE_FAILED_MESSAGE").Replace("\\n", "\n") + " " + properties.LogFilePath + "\nError Code:-10",
                    Field<Label>(upgrade, "mInstallFailedMessage").Text);
                // RollBackUpgrade moved the backups back over InstallDir, DataDir and the game
                // manager folder, restoring the user's file and the previous program.
                Assert.Equal("user data", Data(properties, "Android\\Data.vdi"));
                Assert.True(File.Exists(Path.Combine(properties.InstallDir, "HD-StartLauncher.exe")));
                Assert.True(File.Exists(Path.Combine(properties.PrevVersionGameManagerDir, "HD-Troubleshooter.exe")));
                // The backup was moved into place rather than copied, so its folder is gone.
                Assert.False(Directory.Exists(properties.BackupDataDir));

                properties.IsUpgradeScenario = false;
                // Removes the first install's settings, so the null Version below shows that the
                // failed fresh install wrote none.
                Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath);
                Assert.Equal(-10, Install(new InstallerUi(properties)));
                Assert.False(Directory.Exists(properties.DataDir));
                // Program had already been copied when the Data listing threw, so its absence
                // shows that RollBackFreshInstall removed it.
                Assert.False(Directory.Exists(properties.InstallDir));
                Assert.Null(RegistryManager.Instance.Version);
            }
        }

        [Fact]
        public void AWorkerExceptionOrADataFolderOnNoDriveFailsTheInstall()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                InstallerProperties properties = Properties(sandbox);
                string reason = "";
                // On Windows, the walk up from Z:\Brilalix ends with no existing folder when there
                // is no Z: drive, so free space counts as 0 and the reason falls back to the given
                // path.
                Assert.NotEqual(0, new BrilaLix.renviNo.PreInstallChecker.PreInstallChecks(properties, properties.InstallDir, @"Z:\Brilalix").PerformPreInstallChecks(ref reason));
                Assert.Contains(@"Z:\Brilalix", reason);

                InstallerUi ui = new InstallerUi(properties);
                // An error passed to the completion handler, with no DoWork run, is enough to give
                // a negative result and the failure panel.
                Call(ui, "BWInstallProductRunWorkerCompleted", new RunWorkerCompletedEventArgs(null, new IOException("disk full"), false));
                Assert.True(Field<int>(ui, "result") < 0);
                Assert.True(Field<Panel>(ui, "mInstallFailedPanel").Visible);
                ui.Dispose();
            }
        }

        [Fact]
        public void WithoutUiTheInstallerExeInstallsWithItsSwitchesAndTheTroubleshooterRunsOnWhatItWrote()
        {
            /* Mono's CommonApplicationData is /usr/share: the setup and data folders are the real ones */
            string setup = "/usr/share/BrilaLixSetup", dataDir = "/usr/share/Brilalix";
            using (Sandbox sandbox = new Sandbox())
            {
                // The installer runs from its own copy of the binaries, so editing Oem.cfg there
                // leaves Sandbox.BinDir untouched for the other tests.
                string bin = Directory.CreateDirectory(Path.Combine(sandbox.Dir, "bin")).FullName;
                foreach (string file in Directory.GetFiles(Sandbox.BinDir))
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
                // Turns off the installer's UI, so the run needs no one to click through it.
                File.WriteAllText(Path.Combine(bin, "Oem.cfg"), File.ReadAllText(Path.Combine(bin, "Oem.cfg"))
                    .Replace("IsShowUIDuringInstallationUninstallation=1", "IsShowUIDuringInstallationUninstallation=0") + "IsNewerOemSetting=1\n");
                TroubleshooterRun.Run("sh", Path.Combine(TroubleshooterRun.Stubs, "../payload/lay.sh") + " " + setup);
                // Passed to the installer through BRILALIX_PARTNER_PORT and expected back as
                // PartnerServerPort after launch.
                int port = TroubleshooterRun.FreePort();
                Func<string, int> install = args =>
                {
                    System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("mono", "Installer.exe " + args);
                    info.UseShellExecute = false;
                    info.WorkingDirectory = bin;
                    info.EnvironmentVariables["TEMP"] = sandbox.Temp;
                    // Program builds InstallDir as ProgramFiles joined with BrilaLix, so the
                    // program lands under the sandbox.
                    info.EnvironmentVariables["ProgramFiles"] = sandbox.Dir;
                    info.EnvironmentVariables["BRILALIX_PARTNER_PORT"] = port.ToString();
                    using (var proc = System.Diagnostics.Process.Start(info))
                    {
                        // Waits up to two minutes; a timeout fails the assertion.
                        Assert.True(proc.WaitForExit(120000));
                        return proc.ExitCode;
                    }
                };
                try
                {
                    // A partial upgrade with a generated ID; the registry checks below show its
                    // effects: UpdatedVersion 1 and UPGRADE=/dev/sde1 in the boot parameters.
                    Assert.Equal(0, install("-generateid -partialupgrade"));
                    // The installer's log goes to TEMP under the name Program gives it.
                    Assert.Contains("Not showing UI", File.ReadAllText(Path.Combine(sandbox.Temp, "BrilaLix-Installer.log")));
                    Assert.True(File.Exists(Path.Combine(RegistryManager.Instance.LogDir, "installer.log")));
                    Assert.True(File.Exists(Path.Combine(sandbox.Dir, "BrilaLix", "HD-StartLauncher.exe")));
                    Assert.True(File.Exists(Path.Combine(dataDir, "Android\\Root.vdi")));
                    // Stored with a trailing backslash, like a fresh install through the wizard.
                    Assert.Equal(dataDir + "\\", RegistryManager.Instance.DataDir);
                    Assert.Equal(1, RegistryManager.Instance.UpdatedVersion);
                    Assert.Contains(" UPGRADE=/dev/sde1 ", RegistryManager.Instance.BootParameters);
                    Assert.Equal("sde1", RegistryManager.Instance.BlockDevice4Name);

                    /* the troubleshooter laid into the game manager's folder logs into the LogDir the install wrote */
                    using (var proc = System.Diagnostics.Process.Start("mono", Path.Combine(RegistryManager.Instance.GMInstallDir, "HD-Troubleshooter.exe")))
                        Assert.True(proc.WaitForExit(60000));
                    Assert.Contains("BrilaLix wasn't running", File.ReadAllText(Path.Combine(RegistryManager.Instance.LogDir, "Troubleshooter.log")));

                    /* -recover on the installed product removes the old program folder before it is laid again;
                     * -launch: HD-StartLauncher.exe starts the BrilaLix stand-in, which answers on PartnerServerPort */
                    File.WriteAllText(Path.Combine(sandbox.Dir, "BrilaLix", "stale.dll"), "old");
                    // The product is already installed now, so Program takes the upgrade path with
                    // the registry's folders.
                    Assert.Equal(0, install("-recover -launch"));
                    Assert.False(File.Exists(Path.Combine(sandbox.Dir, "BrilaLix", "stale.dll")));
                    Assert.True(File.Exists(Path.Combine(sandbox.Dir, "BrilaLix", "HD-StartLauncher.exe")));
                    // Without -partialupgrade, UpdatedVersion goes back from 1 to 0.
                    Assert.Equal(0, RegistryManager.Instance.UpdatedVersion);
                    TroubleshooterRun.WaitFor(() => RegistryManager.Instance.PartnerServerPort == port);
                    TroubleshooterRun.WaitFor(() =>
                    {
                        // A WebException means the server is not answering yet, so the poll goes
                        // on.
                        try { return new System.Net.WebClient().DownloadString("http://127.0.0.1:" + port + "/isGMVisible").Contains("success"); }
                        catch (System.Net.WebException) { return false; }
                    });
                }
                finally
                {
                    /* the stand-in is no child of ours: wait until it is gone, so no later test sees a BrilaLix running */
                    foreach (var product in System.Diagnostics.Process.GetProcessesByName("BrilaLix"))
                        product.Kill();
                    // Kill only asks for termination; waiting until no process is left keeps later
                    // tests from seeing one still running.
                    TroubleshooterRun.WaitFor(() => System.Diagnostics.Process.GetProcessesByName("BrilaLix").Length == 0);
                    Directory.Delete(setup, true);
                    Directory.Delete(dataDir, true);
                    // The second run was an upgrade, so it may have left the data backup in the
                    // .old folder.
                    if (Directory.Exists(dataDir + ".old"))
                        Directory.Delete(dataDir + ".old", true);
                }
            }
        }
    }
}
