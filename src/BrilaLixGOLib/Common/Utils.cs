/*
 * Small helpers over the registry settings, processes, the screen and the file system.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BrilaLix.renviNo.Common
{
    public static class Utils
    {
        public static string GetUserGUID()
        {
            string guid = RegistryManager.Instance.UserGuid;
            // An unset UserGuid gives a new random GUID that isn't stored, so each such call
            // returns a different one.
            return string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid;
        }

        public static bool IsAlreadyRunning(string name, out Mutex lck)
        {
            bool createdNew;
            // The mutex is owned only when it is newly created. The caller must keep lck alive to
            // go on holding it. When the mutex already existed, lck refers to it but doesn't own
            // it.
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
            // Dispose frees only the process handle; the started program keeps running and nothing
            // waits for it.
            Process.Start(info).Dispose();
        }

        /* The country the user is in; the codes are set by the cloud later */
        public static void GetCodesAndCountryInfo(out string caCode, out string pcode, out string country, out string caSelector,
            out string noDroidG, string language, string upgradeParam)
        {
            caCode = pcode = caSelector = noDroidG = "";
            // Taken from the user's regional settings, such as "US". language and upgradeParam are
            // only logged.
            country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            Logger.Info("country {0} for language {1} {2}", country, language, upgradeParam);
        }

        /* Memory in MB given to the Android VM */
        public static int GetAndroidVMMemory()
        {
            // 2048 on a 64-bit OS, otherwise 1024.
            return Environment.Is64BitOperatingSystem ? 2048 : 1024;
        }

        public static int GetSystemHeight()
        {
            // Full primary-screen height in pixels, with the taskbar included.
            return Screen.PrimaryScreen.Bounds.Height;
        }

        public static bool IsBrilaLixInstalled()
        {
            return !string.IsNullOrEmpty(RegistryManager.Instance.Version);
        }

        public static bool CheckWritePermissionForFolder(string folder)
        {
            try
            {
                // A random file name avoids touching existing files. Any failure, including a
                // missing folder, counts as no permission.
                string probe = Path.Combine(folder, Path.GetRandomFileName());
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                Logger.Info("No write permission for {0}: {1}", folder, e.Message);
                return false;
            }
        }

        public static Icon GetApplicationIcon()
        {
            // Returns the icon of the running executable.
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
    }
}
