/*
 * Holds fixed names, paths and URL fragments, plus two properties derived from registry values on
 * each read.
 */
using System.IO;

namespace BrilaLix.renviNo.Common
{
    public static class Strings
    {
        public const string TroubleshooterTitle = "BrilaLix Troubleshooter";
        /// <summary>
        /// The Global\ prefix places a named kernel object in the namespace shared by all sessions.
        /// </summary>
        public const string TroubleshooterLockName = "Global\\BrilaLix_Troubleshooter_Lock";
        /* paths on the product's local partner and frontend servers */
        public const string IsGMVisible = "isGMVisible";
        public const string IsAppDisplayed = "isAppDisplayed";
        public const string SendFrontendReadyStats = "sendFrontendReadyStats";
        /* paths on the product's cloud host */
        public const string GetCountryUrl = "api/getcountryforip";
        public const string UserInfoBackupFileName = "BrilaLixUserInfo.txt";

        /// <summary>
        /// Read fresh on each access; a null DataDir makes Path.Combine throw
        /// ArgumentNullException.
        /// </summary>
        public static string BstAndroidDir { get { return Path.Combine(RegistryManager.Instance.DataDir, "Android"); } }
        public static string ChannelsUrl { get { return RegistryManager.Instance.Host; } }
    }
}
