using System;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    /* The product's settings, each a value under HKEY_LOCAL_MACHINE\<BaseKeyPath>.
     * The key is opened afresh on each access, so other processes see every change. */
    public class RegistryManager
    {
        public static RegistryManager Instance { get; } = new RegistryManager();

        public string BaseKeyPath { get { return @"Software\BrilaLix"; } }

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

        private void Set(object value, [CallerMemberName] string name = null)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BaseKeyPath))
            {
                key.SetValue(name, value ?? "");
            }
        }

        public string InstallDir { get { return Get<string>(); } set { Set(value); } }
        public string DataDir { get { return Get<string>(); } set { Set(value); } }
        public string GMInstallDir { get { return Get<string>(); } set { Set(value); } }
        public string LogDir { get { return Get<string>(); } set { Set(value); } }
        public string Version { get { return Get<string>(); } set { Set(value); } }
        public string UserGuid { get { return Get<string>(); } set { Set(value); } }
        public string Host { get { return Get<string>(); } set { Set(value); } }
        public int PartnerServerPort { get { return Get<int>(); } set { Set(value); } }
        public int FrontendServerPort { get { return Get<int>(); } set { Set(value); } }
        public int NetworkRedirectTcp5555 { get { return Get<int>(); } set { Set(value); } }
        public string TroubleshooterLogsReadingJson { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterExecutedIssues { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterFrequencyJson { get { return Get<string>(); } set { Set(value); } }
        public int TroubleshooterDuration { get { return Get<int>(); } set { Set(value); } }
        public int TroubleshooterFrequency { get { return Get<int>(); } set { Set(value); } }
        public string TroubleshooterTestRPC { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterTestStuckAtLoading { get { return Get<string>(); } set { Set(value); } }
        public string TroubleshooterUpdateDateUTC { get { return Get<string>(); } set { Set(value); } }
    }
}
