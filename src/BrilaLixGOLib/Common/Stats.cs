using System;
using System.Collections.Generic;

namespace BrilaLix.renviNo.Common
{
    public static class Stats
    {
        /* Posts one miscellaneous stat to the product's cloud host */
        public static void SendMiscellaneousStatsSync(string tag, string guid, string arg1, string arg2, string version, string arg3)
        {
            Post("stats/miscellaneousstats", new Dictionary<string, string>
            {
                { "tag", tag }, { "guid", guid }, { "arg1", arg1 }, { "arg2", arg2 }, { "version", version }, { "arg3", arg3 }
            });
        }

        /* Posts to a path on the product's cloud host, the Host registry value; false when it can't be reached */
        public static bool Post(string path, Dictionary<string, string> data)
        {
            try
            {
                // Logs only the values, in dictionary order, without their keys.
                Logger.Info("Sending {0}: {1}", path, string.Join(",", data.Values));
                // Any exception, including an unreachable or unset Host, is logged and becomes
                // false; callers never see it.
                HTTP.Client.Post(string.Format("{0}/{1}", RegistryManager.Instance.Host, path), null, data, false);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Could not send {0}: {1}", path, e.Message);
                return false;
            }
        }
    }
}
