/*
 * Fills the shared RegistryManager instance with the settings for an Android virtual machine, and
 * writes registry keys for autorun and for opening APK files. CreateRegistry is the main path. It
 * reads paths and flags from its InstallerProperties argument, OEM values from Oem.Instance and
 * feature bits from Features. It builds the kernel boot-parameter string one token at a time, then
 * sets block devices, ports, shared folders, log rotation and the update manifest URL, and finally
 * calls SetAccessPermissions. For some OEMs it first calls RestoreUserInfoRegistry to copy saved
 * sign-in values from a temp file, while the other two public methods use the properties stored by
 * the constructor.
 */
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using HTTP = BrilaLix.renviNo.Common.HTTP;

using CodeTitans.JSon;

using Microsoft.Win32;

using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrilaLix.renviNo.Installer
{
    /// <summary>
    /// Keeps the InstallerProperties given at construction; SetAutorunReg and
    /// SetApkHandlerOpenWithRegistry read InstallDir from it, while CreateRegistry ignores it and
    /// uses the argument it is passed.
    /// </summary>
    class CreateBrilalixRegistry
    {
        #region DLLIMPORTS

        /// <summary>
        /// Native export whose result CreateRegistry only compares against zero; if the DLL cannot
        /// be loaded the exception reaches CreateRegistry's catch and it returns false.
        /// </summary>
        [DllImport("HD-CpuInfo.dll", EntryPoint = "GetAmdInfo")]
        private static extern int GetAmdInfo();

        #endregion DLLIMPORTS

        /// <summary>
        /// CSIDL identifiers handed to InstallerUtils.GetFolderPath to get the common documents and
        /// common pictures folders for the shared-folder entries.
        /// </summary>
        private const int CSIDL_COMMON_DOCUMENTS = 0x2e;
        private const int CSIDL_COMMON_PICTURES = 0x36;
        /// <summary>
        /// Feature masks tested with Features.IsFeatureEnabled: one forces the guest language to
        /// zh-CN, the other picks the alternate host for the updater manifest URL.
        /// </summary>
        private const ulong ForceChinaLanguagesFeature = 4194304UL;
        private const ulong SettingCdnUrlsToDefaultFeature = 536870912UL;
        InstallerProperties installerProperties;

        public CreateBrilalixRegistry(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Sets every value in order and returns true only after SetAccessPermissions(false)
        /// completes; any exception is logged and turned into false, and the RegistryManager
        /// assignments made before it are not undone here.
        /// </summary>
        public bool CreateRegistry(InstallerProperties installerProperties)
        {
            try
            {
                string userGUID = Utils.GetUserGUID();
                string logPath = Path.Combine(installerProperties.DataDir, "Logs\\");
                // With a DataDir such as C:\X\Data this yields C:\X; a DataDir that is a drive
                // root has no parent, so ToString on null throws and the method returns false.
                string userDefinedDir = Directory.GetParent(installerProperties.DataDir).ToString();
                // One version string feeds the numeric parts below, the VERSION boot parameter and
                // the manifest URL, so all three stay in step.
                string version = "2.5.83.6332";
                string[] verList = version.Split('.');

                // A trailing backslash is added only to the stored values; the paths built later
                // with Path.Combine use the properties without it.
                RegistryManager.Instance.InstallDir = installerProperties.InstallDir + "\\";
                RegistryManager.Instance.DataDir = installerProperties.DataDir + "\\";
                RegistryManager.Instance.UserDefinedDir = userDefinedDir;
                RegistryManager.Instance.LogDir = logPath;
                RegistryManager.Instance.InstallPlatform = "Desktop";
                RegistryManager.Instance.Version = version;
                // For "2.5.83.6332" the four parts become Major 2, Minor 5, Patch 83 and Build
                // 6332; a version with fewer than four dot-separated parts would throw here.
                RegistryManager.Instance.VersionMajor = int.Parse(verList[0]);
                RegistryManager.Instance.VersionMinor = int.Parse(verList[1]);
                RegistryManager.Instance.VersionPatch = int.Parse(verList[2]);
                RegistryManager.Instance.VersionBuild = int.Parse(verList[3]);
                RegistryManager.Instance.UserGuid = userGUID;


                if (Oem.Instance.IsSetEngineToSkipRaw)
                {
                    Logger.Info("setting engine value in registry to skipraw");
                    RegistryManager.Instance.Engine = "skipraw";
                }

                string troubleshooterPath = Path.Combine(installerProperties.DataDir, "BrilalixGameManager\\HD-Troubleshooter.exe");
                if (File.Exists(troubleshooterPath))
                {
                    Logger.Info("Troubleshooter exe found");
                    // GetAssemblyName throws on a file that is not a managed assembly, which ends
                    // the whole method with false rather than just skipping this value.
                    Version troubleshooterVersion = AssemblyName.GetAssemblyName(troubleshooterPath).Version;
                    RegistryManager.Instance.TroubleshooterVersion = Convert.ToString(troubleshooterVersion);
                }
                else
                {
                    Logger.Info("Troubleshooter exe not present");
                }

                RegistryManager.Instance.TroubleshooterConfigJsonUrl = "http://cdn.example/newtroubleshooter/test/TroubleshooterConfig";
                RegistryManager.Instance.Host = "https://cloud.example";
                RegistryManager.Instance.Host2 = "https://203.0.113.10";

                // Only this OEM case sets GMInstallDir and restores the saved user details from
                // the temp file.
                if (Oem.Instance.IsOemWithGameManagerData)
                {
                    Logger.Info("creating gamemanager directory");
                    RegistryManager.Instance.GMInstallDir = Path.Combine(installerProperties.DataDir, "BrilalixGameManager");
                    RestoreUserInfoRegistry();
                }

                RegistryManager.Instance.TroubleshooterDuration = 10;
                RegistryManager.Instance.TroubleshooterFrequency = 2;
                RegistryManager.Instance.AgentServerPort = 2861;
                RegistryManager.Instance.SystemInfoStats2 = 1;
                RegistryManager.Instance.EnableMethodEntryExitLogging = 0;


                // CampaignName is left as it was when no installer file name is known.
                if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
                {
                    RegistryManager.Instance.CampaignName = installerProperties.InstallerExeName;
                }

                //bootparams
                string bootParams = "ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 SDCARD=/dev/sdc1 PREBUNDLEDAPPSFS=/dev/sdd1 armApps=true HOST=WIN" +
                    " bstandroidport=9999" + " GlMode=1";
                // Fixed start of the boot string; the ROOT, DATA, SDCARD and PREBUNDLEDAPPSFS
                // device names must match BlockDevice0 to BlockDevice3 set further down.
                string armSwitch = "true";

                string strOem = Oem.Instance.OEM;
                string language = CultureInfo.CurrentCulture.Name;

                // The forced language replaces the current culture before GetCodesAndCountryInfo
                // runs, so the returned codes are derived from zh-CN as well.
                if (Features.IsFeatureEnabled(ForceChinaLanguagesFeature))
                {
                    language = "zh-CN";
                }

                // These initial values are always overwritten, because the out parameters must be
                // assigned by GetCodesAndCountryInfo.
                string caCode = "";
                string caSelector = "";
                string country = "";
                string pcode = "";
                string noDroidG = "";
                string upgradeParam = "";

                // Only the literal "upgrade" or an empty string is passed to the lookup, depending
                // on the upgrade flag.
                if (installerProperties.IsUpgradeScenario)
                {
                    upgradeParam = "upgrade";
                }

                Utils.GetCodesAndCountryInfo(out caCode, out pcode, out country, out caSelector, out noDroidG, language, upgradeParam);

                string dnsvalue = Oem.Instance.DNSValue;
                string pOEMFeatures = Oem.Instance.AndroidFeatureBits.ToString();

                // Tokens are appended in a fixed order, each prefixed by a space, e.g. "
                // armSwitch=true VERSION=2.5.83.6332 OEM=... LANG=en-US ..." follows the GlMode=1
                // token.
                bootParams = bootParams +
                    string.Format(" armSwitch={0} VERSION={1} OEM={2} LANG={3} country={4} caCode={5} pcode={6} OEMFEATURES={7} DNS2={8} GUID={9}",
                    armSwitch, version, strOem, language, country, caCode, pcode, pOEMFeatures, dnsvalue, userGUID);

                // Empty results add no token; a null result from the lookup would make Equals
                // throw and the method return false.
                if (!caSelector.Equals(""))
                {
                    Logger.Info("caSelector value present, appending in bootparams");
                    bootParams = string.Format("{0} caSelector={1}", bootParams, caSelector);
                }

                if (!noDroidG.Equals(""))
                {
                    Logger.Info("noDroidG value present, appending in bootparams");
                    bootParams = string.Format("{0} noChangesDroidG={1}", bootParams, noDroidG);
                }

                bootParams = string.Format("{0} appsfeatures={1}",
                    bootParams, Oem.Instance.AppsOEMFeaturesBits.ToString());

                // A zero result adds amd=1 and any other value adds amd=0.
                int amdInfo = GetAmdInfo();

                if (amdInfo == 0)
                {
                    bootParams = string.Format("{0} amd=1", bootParams);
                }
                else
                {
                    bootParams = string.Format("{0} amd=0", bootParams);
                }

                bootParams = string.Format("{0} nosmap nosmep", bootParams);

                // The UPGRADE device name sde1 pairs with BlockDevice4, which is registered only
                // under the same flag further down.
                if (installerProperties.IsPartialUpgrade)
                {
                    bootParams = string.Format("{0} UPGRADE=/dev/sde1", bootParams);
                }

                // DPI is added only when the OEM supplies a non-empty value, so the guest default
                // applies otherwise.
                if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
                {
                    bootParams = string.Format("{0} DPI={1}", bootParams, Oem.Instance.CustomDPI);
                }

                // GlTransport=3 is always the last token, so the string ends "... nosmap nosmep
                // [UPGRADE=/dev/sde1] [DPI=n] GlTransport=3".
                bootParams = string.Format("{0} GlTransport=3", bootParams);

                string initRD = Path.Combine(installerProperties.DataDir, "Android\\initrd.img");
                string kernel = Path.Combine(installerProperties.DataDir, "Android\\kernel.elf");

                //set gl parameters 
                RegistryManager.Instance.BootParameters = bootParams;
                // The memory size comes from Utils.GetAndroidVMMemory, and the kernel and initrd
                // paths point into DataDir\Android.
                RegistryManager.Instance.Memory = Utils.GetAndroidVMMemory();
                RegistryManager.Instance.Kernel = kernel;
                RegistryManager.Instance.Initrd = initRD;

                RegistryManager.Instance.DisableRobustness = 1;
                RegistryManager.Instance.VirtType = "legacy";

                string bstAndroidDir = Path.Combine(installerProperties.DataDir, "Android");
                bstAndroidDir += "\\";

                //root vdi
                RegistryManager.Instance.BlockDevice0Name = "sda1";
                // Device names sda1 to sdd1 correspond to the /dev paths in the boot string; each
                // image path is the Android folder with a trailing backslash plus a file name.
                RegistryManager.Instance.BlockDevice0Path = bstAndroidDir + "Root.vdi";

                //data vdi
                RegistryManager.Instance.BlockDevice1Name = "sdb1";
                RegistryManager.Instance.BlockDevice1Path = bstAndroidDir + "Data.vdi";

                //sdcard vdi
                RegistryManager.Instance.BlockDevice2Name = "sdc1";
                RegistryManager.Instance.BlockDevice2Path = bstAndroidDir + "SDCard.vdi";

                //prebundledapps vdi
                RegistryManager.Instance.BlockDevice3Name = "sdd1";
                RegistryManager.Instance.BlockDevice3Path = bstAndroidDir + "Prebundled.vdi";

                if (installerProperties.IsPartialUpgrade)
                {
                    Logger.Info("Making partial upgrade block device 4");
                    // This path is built from Strings.BstAndroidDir rather than from the
                    // bstAndroidDir local used for the other four devices.
                    string updatePath = Path.Combine(Strings.BstAndroidDir, "Update.vdi");
                    RegistryManager.Instance.BlockDevice4Name = "sde1";
                    RegistryManager.Instance.BlockDevice4Path = updatePath;
                }

                uint features;
                uint featuresHigh;
                // The OEM Windows feature value is split into two uint outputs, and each is cast
                // to int for storage.
                Features.GetHighLowFeatures(Oem.Instance.WindowsOEMFeatures, out featuresHigh, out features);
                RegistryManager.Instance.Features = (int)features;
                RegistryManager.Instance.FeaturesHigh = (int)featuresHigh;

                RegistryManager.Instance.GlRenderMode = installerProperties.GlRenderMode;
                RegistryManager.Instance.GlMode = installerProperties.GlMode;
                RegistryManager.Instance.Camera = 1;
                RegistryManager.Instance.ConfigSynced = 0;
                RegistryManager.Instance.HScroll = 1;
                RegistryManager.Instance.GpsMode = 1;
                RegistryManager.Instance.FileSystem = 1;
                RegistryManager.Instance.UsbAutoMount = 1;
                RegistryManager.Instance.StopZygoteOnClose = 0;
                RegistryManager.Instance.FenceSyncType = 1;
                RegistryManager.Instance.FrontendNoClose = 0;
                RegistryManager.Instance.GpsSource = 0;
                RegistryManager.Instance.GpsLatitude = "";
                RegistryManager.Instance.GpsLongitude = "";
                RegistryManager.Instance.GlPort = 2901;
                RegistryManager.Instance.HostSensorPort = 2866;
                RegistryManager.Instance.FEControlBar = 0;
                RegistryManager.Instance.SoftControlBarHeightLandscape = 0;
                RegistryManager.Instance.SoftControlBarHeightPortrait = 0;
                RegistryManager.Instance.GrabKeyboard = 0;
                RegistryManager.Instance.DisableDWM = 0;
                RegistryManager.Instance.DisablePcIme = 0;
                RegistryManager.Instance.CustomLauncher = "";
                RegistryManager.Instance.IsFrontendFirstLaunch = 1;
                // Stored as 1 or 0 according to the installer's system-info flag.
                RegistryManager.Instance.SystemStats = installerProperties.IsSystemInfoStatsSent ? 1 : 0;
                RegistryManager.Instance.EnableBSTVC = 0;
                RegistryManager.Instance.Oem = Oem.Instance.OEM;
                RegistryManager.Instance.ServiceStoppedGracefully = 1;
                RegistryManager.Instance.GlHotAttach = 0;
                RegistryManager.Instance.ForceVMLegacyMode = 1;
                RegistryManager.Instance.OemControlBarHeight = 40;
                RegistryManager.Instance.FrontendServerPort = 2871;
                RegistryManager.Instance.BstAndroidPort = 9999;
                RegistryManager.Instance.TriggerMemoryTrimThreshold = 700;
                RegistryManager.Instance.TriggerMemoryTrimTimerInterval = 60000;
                uint androidFeaturesBits = Oem.Instance.AndroidFeatureBits;
                int softControlEnabled = 1;

                // Bit 0 of the Android feature bits turns the soft control bar off; for bits 5
                // (binary 101) it is 0, and for bits 4 (binary 100) it stays 1.
                if ((androidFeaturesBits & 0x1) == 0x1)
                {
                    softControlEnabled = 0;
                }

                RegistryManager.Instance.SoftControlBarEnabled = softControlEnabled;

                int windowWidth = 0;
                int windowHeight = 0;
                int guestWidth = 0;
                int guestHeight = 0;

                // The window and guest sizes come from InstallerUtils.GetScreenResolution and are
                // stored unchanged below.
                InstallerUtils.InstallerUtils.GetScreenResolution(out windowWidth, out windowHeight, out guestWidth, out guestHeight);

                RegistryManager.Instance.Depth = 16;
                RegistryManager.Instance.FullScreen = 0;
                RegistryManager.Instance.WindowState = 1;
                RegistryManager.Instance.HideBootProgress = 1;

                RegistryManager.Instance.WindowWidth = windowWidth;
                RegistryManager.Instance.WindowHeight = windowHeight;
                RegistryManager.Instance.GuestWidth = guestWidth;
                RegistryManager.Instance.GuestHeight = guestHeight;

                //Firewall exceptions
                RegistryManager.Instance.NetworkInboundRules = new string[] { "tcp:5555:5555", "tcp:6666:6666", "tcp:7777:7777", "tcp:9999:9999", "udp:12000:12000" };

                //Network redirect rules
                RegistryManager.Instance.NetworkRedirectTcp5555 = 5555;
                // Each redirect keeps its port number except TCP 9999, which is stored as 8888.
                RegistryManager.Instance.NetworkRedirectTcp6666 = 6666;
                RegistryManager.Instance.NetworkRedirectTcp7777 = 7777;
                RegistryManager.Instance.NetworkRedirectTcp9999 = 8888;
                RegistryManager.Instance.NetworkRedirectUdp12000 = 12000;

                //Shared Folder rules
                string sharedFolderPath = Path.Combine(installerProperties.DataDir, "UserData\\SharedFolder\\");
                // Six shared folders, 0 to 5, are registered and all of them are writable; folders
                // 0 and 5 sit under DataDir\UserData.
                RegistryManager.Instance.SharedFolder0Name = "BstSharedFolder";
                RegistryManager.Instance.SharedFolder0Path = sharedFolderPath;
                RegistryManager.Instance.SharedFolder0Writable = 1;

                // Per-user folders come from Environment.GetFolderPath, while the common ones come
                // from the CSIDL lookup below.
                string picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                RegistryManager.Instance.SharedFolder1Name = "Pictures";
                RegistryManager.Instance.SharedFolder1Path = picturesPath;
                RegistryManager.Instance.SharedFolder1Writable = 1;

                string publicPicturesPath = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_PICTURES);
                RegistryManager.Instance.SharedFolder2Name = "PublicPictures";
                RegistryManager.Instance.SharedFolder2Path = publicPicturesPath;
                RegistryManager.Instance.SharedFolder2Writable = 1;

                string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                RegistryManager.Instance.SharedFolder3Name = "Documents";
                RegistryManager.Instance.SharedFolder3Path = documentsPath;
                RegistryManager.Instance.SharedFolder3Writable = 1;

                string publicDocumentsPath = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DOCUMENTS);
                RegistryManager.Instance.SharedFolder4Name = "PublicDocuments";
                RegistryManager.Instance.SharedFolder4Path = publicDocumentsPath;
                RegistryManager.Instance.SharedFolder4Writable = 1;

                string inputMapperSharedFolderPath = Path.Combine(installerProperties.DataDir, "UserData\\InputMapper");
                RegistryManager.Instance.SharedFolder5Name = "InputMapper";
                RegistryManager.Instance.SharedFolder5Path = inputMapperSharedFolderPath;
                RegistryManager.Instance.SharedFolder5Writable = 1;

                // Each rule is "log file|rotated name with %NUM%|EVENT:" followed by
                // comma-separated event names; five backlog files are kept.
                RegistryManager.Instance.LogRotatorBacklogCount = 5;
                RegistryManager.Instance.LogRotatorMaxSize = 8192;
                RegistryManager.Instance.LogRotatorRules = new string[]
                {
                    "Core.log|Core-%NUM%.log|EVENT:Global\\BrilaLix_Core_Service_LogRotate_Event",
                    "BrilaLixUsers.log|BrilaLixUsers-%NUM%.log|EVENT:Global\\BrilaLix_LogRotate_Frontend,Global\\BrilaLix_LogRotate_Agent",
                    "BrilaLixUpdater.log|BrilaLixUpdater-%NUM%.log|EVENT:Global\\BrilaLix_LogRotate_Updater"
                };
                RegistryManager.Instance.LogRotatorInterval = 1;

                // The manifest URL is the host path plus "manifest_", the version, "_" and the OEM
                // name, e.g. manifest_2.5.83.6332_ followed by the OEM value.
                if (Features.IsFeatureEnabled(SettingCdnUrlsToDefaultFeature))
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://cdn-cn.example/updates/manifest_" + version + "_" + Oem.Instance.OEM;
                }
                else
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://cdn.example/updates/manifest_" + version + "_" + Oem.Instance.OEM;
                }
                // Called last, after every value has been assigned, and only then does the method
                // report success.
                RegistryManager.Instance.SetAccessPermissions(false);
                return true;
            }
            catch (Exception ex)
            {
                // The full exception text is logged, and callers only see the false result.
                Logger.Error("Got error in creating registry err:{0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Fetches a "latlong" value such as "12.5,77.6" from the current Host and writes latitude
        /// "12.5" and longitude "77.6" to the given key; any failure is logged and the key is left
        /// unchanged.
        /// </summary>
        private void SetLatLongInRegistry(RegistryKey guestsAndroidConfigKey)
        {
            //Download from current host only
            try
            {
                string url = string.Format("{0}/{1}",
                    RegistryManager.Instance.Host, Strings.GetCountryUrl);

                // Only RegistryManager.Instance.Host is queried; Host2 is not tried.
                string response = HTTP.Client.Get(url, null, false);
                Logger.Info("Got resp: " + response);
                JSonReader jsonReader = new JSonReader();
                IJSonObject jsonObject = jsonReader.ReadAsJSonObject(response);

                // A response without "latlong", or one that is not JSON, throws here and is caught
                // below.
                string latLong = jsonObject["latlong"].StringValue.Trim();
                if (!string.IsNullOrEmpty(latLong))
                {
                    // Splits at the first comma; a value with no comma gives IndexOf -1, so
                    // Substring throws and nothing is written.
                    string latitude = latLong.Substring(0, latLong.IndexOf(","));
                    string longitude = latLong.Substring(latLong.IndexOf(",") + 1);

                    guestsAndroidConfigKey.SetValue("GpsLatitude", latitude);
                    guestsAndroidConfigKey.SetValue("GpsLongitude", longitude);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("got exception when setting lat and lang ex :{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Registers the agent to start at logon for the current user; errors are logged at info
        /// level and not rethrown.
        /// </summary>
        public void SetAutorunReg()
        {
            Logger.Info("SetAutorunReg called");
            try
            {
                String subKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
                // The path is quoted so that an install directory with spaces is read as one
                // executable path.
                String value = "\"" + Path.Combine(installerProperties.InstallDir, "HD-Agent.exe") + "\"";

                // CreateSubKey opens the Run key if it exists or creates it, so this works on a
                // fresh profile.
                RegistryKey k = Registry.CurrentUser.CreateSubKey(subKey);

                k.SetValue("BrilaLix Agent", value);
                k.Close();
            }
            catch (Exception exception)
            {
                Logger.Info(exception.ToString());
            }

            Logger.Info("SetAutorunReg end.");
        }

        /// <summary>
        /// Creates a file type under HKEY_CLASSES_ROOT with a description, icon and default "open"
        /// verb; unlike SetAutorunReg it has no catch, so exceptions reach the caller.
        /// </summary>
        public void SetApkHandlerOpenWithRegistry()
        {
            Logger.Info("SetApkHanderOpenWithRegistry start");
            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey("Brilalix.Apk"))
            {
                regKey.SetValue("", "BrilaLix Android Package File");
            }
            // Each key is created and closed by its own using block, so a failure leaves the keys
            // written so far in place.
            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey("Brilalix.Apk\\DefaultIcon"))
            {
                string iconPath = Path.Combine(installerProperties.InstallDir, "ProductLogo.ico");
                regKey.SetValue("", iconPath);
            }
            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey("Brilalix.Apk\\Shell"))
            {
                regKey.SetValue("", "open");
            }
            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey("Brilalix.Apk\\Shell\\open"))
            {
                regKey.SetValue("", "Open with BrilaLix APK Installer");
            }
            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey("Brilalix.Apk\\Shell\\open\\command"))
            {
                string apkHandlerPath = Path.Combine(installerProperties.InstallDir, "HD-ApkHandler.exe");
                // Builds "\"<InstallDir>\HD-ApkHandler.exe\" \"%1\"", where the shell replaces %1
                // with the opened file's path; the quotes keep paths with spaces intact.
                string commandValue = string.Format(@"""{0}"" ""%1""", apkHandlerPath);
                regKey.SetValue("", commandValue);
            }
            Logger.Info("SetApkHanderOpenWithRegistry end");
        }

        /// <summary>
        /// Copies saved user details from a temp file into RegistryManager, then deletes the file
        /// so it is applied only once.
        /// </summary>
        private void RestoreUserInfoRegistry()
        {
            string path = Environment.GetEnvironmentVariable("TEMP");
            string tempFile = System.IO.Path.Combine(path, Strings.UserInfoBackupFileName);

            if (System.IO.File.Exists(tempFile))
            {
                Logger.Info("the user info temp file exists : " + tempFile);
                // Reading happens outside the try, so a read error propagates to CreateRegistry
                // and makes it return false.
                string[] lines = System.IO.File.ReadAllLines(tempFile);
                try
                {
                    string registeredEmail = null;
                    string token = null;
                    foreach (string line in lines)
                    {
                        // Each line is "Key value" split on single spaces; only the first two
                        // words are used, so a value with spaces keeps only its first word, and
                        // unknown keys are ignored.
                        string[] words = line.Split(' ');
                        string keyString = words[0];
                        string value = words[1];
                        switch (keyString)
                        {
                            case "RegisteredEmail":
                                RegistryManager.Instance.RegisteredEmail = value;
                                registeredEmail = value;
                                Logger.Info("email : " + value);
                                break;
                            case "Token":
                                RegistryManager.Instance.Token = value;
                                token = value;
                                Logger.Info("token restored");
                                break;
                            case "IsPremium":
                                RegistryManager.Instance.IsPremium = Convert.ToInt32(value);
                                Logger.Info("ispremium : " + value);
                                break;
                            case "AvatarUrl":
                                RegistryManager.Instance.AvatarUrl = value;
                                Logger.Info("avatar url : " + value);
                                break;
                            case "Nickname":
                                RegistryManager.Instance.Nickname = value;
                                Logger.Info("nickname : " + value);
                                break;
                            case "IsUserSignedIn":
                                RegistryManager.Instance.IsUserSignedIn = Convert.ToInt32(value);
                                Logger.Info("IsUserSignedIn : " + value);
                                break;
                        }
                    }
                    // IsUpgraded is set only when both an email and a token were restored and
                    // neither is empty.
                    if (!string.IsNullOrEmpty(registeredEmail) && !string.IsNullOrEmpty(token))
                    {
                        RegistryManager.Instance.IsUpgraded = 1;
                    }
                    // Reached only when every line parsed; a line with no space (words[1] out of
                    // range) or a non-numeric flag (Convert.ToInt32) jumps to the catch, skips the
                    // remaining lines and keeps the file.
                    System.IO.File.Delete(tempFile);
                }
                catch (Exception exception)
                {
                    Logger.Info(string.Format("Error Occured, Err: {0}", exception.ToString()));
                }
            }
            else
            {
                Logger.Info("the user info file does not exist : " + tempFile);
            }
        }
    }
}
