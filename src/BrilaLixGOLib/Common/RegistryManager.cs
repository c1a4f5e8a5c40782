/*
 * Exposes the product's settings as typed properties, each read from or written to a value of the
 * same name under one HKEY_LOCAL_MACHINE key. Every getter calls Get and every setter calls Set.
 * Both take the value name from the calling property through CallerMemberName, so the property
 * name is the registry value name. SetAccessPermissions adds an access rule for the built-in Users
 * group to that key.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    /* The product's settings, each a value under HKEY_LOCAL_MACHINE\<BaseKeyPath>.
     * The key is opened afresh on each access, so other processes see every change. */
    public class RegistryManager
    {
        /// <summary>
        /// One shared instance with no state of its own, so every read goes to the registry.
        /// </summary>
        public static RegistryManager Instance { get; } = new RegistryManager();

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE. On 64-bit Windows, a 32-bit process is
        /// redirected to the WOW6432Node view of it.
        /// </summary>
        public string BaseKeyPath { get { return @"Software\BrilaLix"; } }

        /// <summary>
        /// The value name comes from the caller, so InstallDir's getter reads the value
        /// "InstallDir". A missing key or value gives default(T): null for strings and arrays, 0
        /// for ints. A value of another type is converted, so a string "5555" read as int gives
        /// 5555, while text that isn't a number throws FormatException.
        /// </summary>
        private T Get<T>([CallerMemberName] string name = null)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BaseKeyPath))
            {
                object value = key == null ? null : key.GetValue(name);
                if (value == null)
                    return default(T);
                return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, so the first write makes the key. Setting null
        /// deletes the value, and DeleteValue with false doesn't throw when the value is already
        /// gone; only string and array properties can pass null. SetValue picks the kind from the
        /// object: int is stored as a DWORD, string as a string value, string[] as a multi-string
        /// value. Writing under HKEY_LOCAL_MACHINE needs rights the calling user may lack, in which
        /// case the call throws.
        /// </summary>
        private void Set(object value, [CallerMemberName] string name = null)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BaseKeyPath))
            {
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Renaming any property here renames the registry value it reads and writes, so values
        /// stored under the old name are no longer found. InstallerUtils uses this folder to launch
        /// and to remove the program.
        /// </summary>
        public string InstallDir { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Strings.BstAndroidDir builds its path on this folder.
        /// </summary>
        public string DataDir { get { return Get<string>(); } set { Set(value); } }
        public string GMInstallDir { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Logger.InitLog uses this folder for its default log file.
        /// </summary>
        public string LogDir { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Utils.IsBrilaLixInstalled treats any non-empty value as installed.
        /// </summary>
        public string Version { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// When this is empty, Utils.GetUserGUID falls back to a newly made GUID.
        /// </summary>
        public string UserGuid { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Base URL for Stats.Post requests; Strings.ChannelsUrl returns it unchanged.
        /// </summary>
        public string Host { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Int settings read as 0 when absent, which can't be told apart from a stored 0.
        /// </summary>
        public int PartnerServerPort { get { return Get<int>(); } set { Set(value); } }
        public int FrontendServerPort { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Read by Utils.GetAdbPort.
        /// </summary>
        public int NetworkRedirectTcp5555 { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// The troubleshooter values are stored and returned as plain strings; nothing here parses
        /// them.
        /// </summary>
        public string TroubleshooterLogsReadingJson { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterExecutedIssues { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterFrequencyJson { get { return Get<string>(); } set { Set(value); } }
        public int TroubleshooterDuration { get { return Get<int>(); } set { Set(value); } }
        public int TroubleshooterFrequency { get { return Get<int>(); } set { Set(value); } }
        public string TroubleshooterTestRPC { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterTestStuckAtLoading { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterUpdateDateUTC { get { return Get<string>(); } set { Set(value); } }
        public string UserDefinedDir { get { return Get<string>(); } set { Set(value); } }
        public string InstallPlatform { get { return Get<string>(); } set { Set(value); } }
        public string Engine { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterVersion { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterConfigJsonUrl { get { return Get<string>(); } set { Set(value); } }
        public string Host2 { get { return Get<string>(); } set { Set(value); } }
        public string CampaignName { get { return Get<string>(); } set { Set(value); } }
        public string BootParameters { get { return Get<string>(); } set { Set(value); } }
        public string Kernel { get { return Get<string>(); } set { Set(value); } }
        public string Initrd { get { return Get<string>(); } set { Set(value); } }
        public string VirtType { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Five numbered name and path pairs, 0 to 4. The two halves of each pair are read and
        /// written as separate values, so nothing keeps them in step.
        /// </summary>
        public string BlockDevice0Name { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice0Path { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice1Name { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice1Path { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice2Name { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice2Path { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice3Name { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice3Path { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice4Name { get { return Get<string>(); } set { Set(value); } }
        public string BlockDevice4Path { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Coordinates are kept as strings, so parsing them is up to the caller.
        /// </summary>
        public string GpsLatitude { get { return Get<string>(); } set { Set(value); } }
        public string GpsLongitude { get { return Get<string>(); } set { Set(value); } }
        public string CustomLauncher { get { return Get<string>(); } set { Set(value); } }
        public string Oem { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Six shared folder slots, 0 to 5. Each is split over a Name, a Path and a
        /// SharedFolderNWritable int further down, matched by digit.
        /// </summary>
        public string SharedFolder0Name { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder0Path { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder1Name { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder1Path { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder2Name { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder2Path { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder3Name { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder3Path { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder4Name { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder4Path { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder5Name { get { return Get<string>(); } set { Set(value); } }
        public string SharedFolder5Path { get { return Get<string>(); } set { Set(value); } }
        public string UpdaterManifestUrl { get { return Get<string>(); } set { Set(value); } }
        public string RegisteredEmail { get { return Get<string>(); } set { Set(value); } }
        public string Token { get { return Get<string>(); } set { Set(value); } }
        public string AvatarUrl { get { return Get<string>(); } set { Set(value); } }
        public string Nickname { get { return Get<string>(); } set { Set(value); } }
        public string WelcomePageUrl { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Four int parts kept apart from the Version string above; nothing here keeps them in
        /// step.
        /// </summary>
        public int VersionMajor { get { return Get<int>(); } set { Set(value); } }
        public int VersionMinor { get { return Get<int>(); } set { Set(value); } }
        public int VersionPatch { get { return Get<int>(); } set { Set(value); } }
        public int VersionBuild { get { return Get<int>(); } set { Set(value); } }
        public int AgentServerPort { get { return Get<int>(); } set { Set(value); } }
        public int SystemInfoStats2 { get { return Get<int>(); } set { Set(value); } }
        public int EnableMethodEntryExitLogging { get { return Get<int>(); } set { Set(value); } }
        public int Memory { get { return Get<int>(); } set { Set(value); } }
        public int DisableRobustness { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Stored as a 32-bit int, so each of these holds at most 32 bits. A uint above
        /// int.MaxValue fits only after an unchecked cast to a negative int.
        /// </summary>
        public int Features { get { return Get<int>(); } set { Set(value); } }
        public int FeaturesHigh { get { return Get<int>(); } set { Set(value); } }
        public int GlRenderMode { get { return Get<int>(); } set { Set(value); } }
        public int GlMode { get { return Get<int>(); } set { Set(value); } }
        public int Camera { get { return Get<int>(); } set { Set(value); } }
        public int ConfigSynced { get { return Get<int>(); } set { Set(value); } }
        public int HScroll { get { return Get<int>(); } set { Set(value); } }
        public int GpsMode { get { return Get<int>(); } set { Set(value); } }
        public int FileSystem { get { return Get<int>(); } set { Set(value); } }
        public int UsbAutoMount { get { return Get<int>(); } set { Set(value); } }
        public int StopZygoteOnClose { get { return Get<int>(); } set { Set(value); } }
        public int FenceSyncType { get { return Get<int>(); } set { Set(value); } }
        public int FrontendNoClose { get { return Get<int>(); } set { Set(value); } }
        public int GpsSource { get { return Get<int>(); } set { Set(value); } }
        public int GlPort { get { return Get<int>(); } set { Set(value); } }
        public int HostSensorPort { get { return Get<int>(); } set { Set(value); } }
        public int FEControlBar { get { return Get<int>(); } set { Set(value); } }
        public int SoftControlBarHeightLandscape { get { return Get<int>(); } set { Set(value); } }
        public int SoftControlBarHeightPortrait { get { return Get<int>(); } set { Set(value); } }
        public int GrabKeyboard { get { return Get<int>(); } set { Set(value); } }
        public int DisableDWM { get { return Get<int>(); } set { Set(value); } }
        public int DisablePcIme { get { return Get<int>(); } set { Set(value); } }
        public int IsFrontendFirstLaunch { get { return Get<int>(); } set { Set(value); } }
        public int SystemStats { get { return Get<int>(); } set { Set(value); } }
        public int EnableBSTVC { get { return Get<int>(); } set { Set(value); } }
        public int ServiceStoppedGracefully { get { return Get<int>(); } set { Set(value); } }
        public int GlHotAttach { get { return Get<int>(); } set { Set(value); } }
        public int ForceVMLegacyMode { get { return Get<int>(); } set { Set(value); } }
        public int OemControlBarHeight { get { return Get<int>(); } set { Set(value); } }
        public int BstAndroidPort { get { return Get<int>(); } set { Set(value); } }
        public int TriggerMemoryTrimThreshold { get { return Get<int>(); } set { Set(value); } }
        public int TriggerMemoryTrimTimerInterval { get { return Get<int>(); } set { Set(value); } }
        public int SoftControlBarEnabled { get { return Get<int>(); } set { Set(value); } }
        public int Depth { get { return Get<int>(); } set { Set(value); } }
        public int FullScreen { get { return Get<int>(); } set { Set(value); } }
        public int WindowState { get { return Get<int>(); } set { Set(value); } }
        public int HideBootProgress { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Window size and guest size are four separate values; InstallerUtils.GetScreenResolution
        /// computes all four together.
        /// </summary>
        public int WindowWidth { get { return Get<int>(); } set { Set(value); } }
        public int WindowHeight { get { return Get<int>(); } set { Set(value); } }
        public int GuestWidth { get { return Get<int>(); } set { Set(value); } }
        public int GuestHeight { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// These follow the same pattern as NetworkRedirectTcp5555: one int value per name.
        /// </summary>
        public int NetworkRedirectTcp6666 { get { return Get<int>(); } set { Set(value); } }
        public int NetworkRedirectTcp7777 { get { return Get<int>(); } set { Set(value); } }
        public int NetworkRedirectTcp9999 { get { return Get<int>(); } set { Set(value); } }
        public int NetworkRedirectUdp12000 { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Flags matched by digit with the SharedFolderN name and path values; each reads as 0 when
        /// absent.
        /// </summary>
        public int SharedFolder0Writable { get { return Get<int>(); } set { Set(value); } }
        public int SharedFolder1Writable { get { return Get<int>(); } set { Set(value); } }
        public int SharedFolder2Writable { get { return Get<int>(); } set { Set(value); } }
        public int SharedFolder3Writable { get { return Get<int>(); } set { Set(value); } }
        public int SharedFolder4Writable { get { return Get<int>(); } set { Set(value); } }
        public int SharedFolder5Writable { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Log rotation numbers read as 0 when unset; LogRotatorRules further down holds the rule
        /// list.
        /// </summary>
        public int LogRotatorBacklogCount { get { return Get<int>(); } set { Set(value); } }
        public int LogRotatorMaxSize { get { return Get<int>(); } set { Set(value); } }
        public int LogRotatorInterval { get { return Get<int>(); } set { Set(value); } }
        public int IsPremium { get { return Get<int>(); } set { Set(value); } }
        public int IsUserSignedIn { get { return Get<int>(); } set { Set(value); } }
        public int IsUpgraded { get { return Get<int>(); } set { Set(value); } }
        public int UpdatedVersion { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Multi-string values. A missing value reads as null, not as an empty array.
        /// </summary>
        public string[] NetworkInboundRules { get { return Get<string[]>(); } set { Set(value); } }
        public string[] LogRotatorRules { get { return Get<string[]>(); } set { Set(value); } }

        /* Lets the product's other users change its settings; Mono has no registry ACLs */
        public void SetAccessPermissions(bool inherit)
        {
            // Grants the built-in Users group read and write rights on the key; subkeys inherit
            // the rule only when inherit is true. The rule is added to the key's existing ACL
            // rather than replacing it.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BaseKeyPath, true))
                {
                    RegistrySecurity security = key.GetAccessControl();
                    security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), RegistryRights.ReadKey | RegistryRights.WriteKey,
                        inherit ? InheritanceFlags.ContainerInherit : InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                    // AddAccessRule changes only the in-memory copy; SetAccessControl writes it
                    // back to the key.
                    key.SetAccessControl(security);
                }
            }
            catch (PlatformNotSupportedException)
            {
                // Only PlatformNotSupportedException is caught here; any other exception reaches
                // the caller.
                Logger.Info("Registry access control is not supported here");
            }
        }
    }
}
