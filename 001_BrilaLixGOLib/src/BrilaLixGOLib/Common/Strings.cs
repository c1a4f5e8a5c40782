namespace BrilaLix.renviNo.Common
{
    public static class Strings
    {
        public const string TroubleshooterTitle = "BrilaLix Troubleshooter";
        public const string TroubleshooterLockName = "Global\\BrilaLix_Troubleshooter_Lock";
        /* paths on the product's local partner and frontend servers */
        public const string IsGMVisible = "isGMVisible";
        public const string IsAppDisplayed = "isAppDisplayed";
        public const string SendFrontendReadyStats = "sendFrontendReadyStats";
    }
}
