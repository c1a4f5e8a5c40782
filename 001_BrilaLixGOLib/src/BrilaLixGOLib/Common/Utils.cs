using System;
using System.Diagnostics;
using System.Threading;

namespace BrilaLix.renviNo.Common
{
    public static class Utils
    {
        public static string GetUserGUID()
        {
            string guid = RegistryManager.Instance.UserGuid;
            return string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid;
        }

        public static bool IsAlreadyRunning(string name, out Mutex lck)
        {
            bool createdNew;
            lck = new Mutex(true, name, out createdNew);
            return !createdNew;
        }

        public static bool FindProcessByName(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        /* The host port that the guest's adb port 5555 is redirected to */
        public static int GetAdbPort()
        {
            return RegistryManager.Instance.NetworkRedirectTcp5555;
        }

        public static void RunCmdAsync(string prog, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(prog, args);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process.Start(info).Dispose();
        }
    }
}
