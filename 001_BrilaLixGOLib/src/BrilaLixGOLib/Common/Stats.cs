using System;
using System.Collections.Generic;

namespace BrilaLix.renviNo.Common
{
    public static class Stats
    {
        /* Posts one miscellaneous stat to the product's cloud host */
        public static void SendMiscellaneousStatsSync(string tag, string guid, string arg1, string arg2, string version, string arg3)
        {
            try
            {
                Dictionary<string, string> data = new Dictionary<string, string>
                {
                    { "tag", tag }, { "guid", guid }, { "arg1", arg1 }, { "arg2", arg2 }, { "version", version }, { "arg3", arg3 }
                };
                string url = string.Format("{0}/stats/miscellaneousstats", RegistryManager.Instance.Host);
                Logger.Info("Sending {0} stats: {1} {2}", tag, arg1, arg2);
                HTTP.Client.Post(url, null, data, false);
            }
            catch (Exception e)
            {
                Logger.Error("Could not send {0} stats: {1}", tag, e.Message);
            }
        }
    }
}
