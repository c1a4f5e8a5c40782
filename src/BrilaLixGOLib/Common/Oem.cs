/*
 * Reads the OEM settings file once, on first use of Oem, into typed properties. Each line's name
 * is matched to a property by reflection. Features tests and splits the WindowsOEMFeatures mask.
 */
using System;
using System.IO;
using System.Reflection;

namespace BrilaLix.renviNo.Common
{
    /* The OEM's settings, read from Oem.cfg beside the program: one Name=Value a line */
    public class Oem
    {
        /// <summary>
        /// If Oem.cfg is missing, File.ReadAllLines throws inside this initializer, and any use of
        /// Oem then fails with a TypeInitializationException.
        /// </summary>
        public static Oem Instance { get; } = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Oem.cfg"));

        public string OEM { get; set; }
        public bool IsShowUIDuringInstallationUninstallation { get; set; }
        public bool IsOemWithGameManagerData { get; set; }
        public bool IsSendInstallationStats { get; set; }
        public bool IsSetEngineToSkipRaw { get; set; }
        public string DNSValue { get; set; }
        public uint AndroidFeatureBits { get; set; }
        public uint AppsOEMFeaturesBits { get; set; }
        public string CustomDPI { get; set; }
        public ulong WindowsOEMFeatures { get; set; }

        private static Oem Load(string path)
        {
            Oem oem = new Oem();
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=', or with '=' first, are skipped. Only the first '=' splits the
                // line, so "DNSValue=a=b" gives "a=b".
                if (eq <= 0)
                    continue;
                PropertyInfo property = typeof(Oem).GetProperty(line.Substring(0, eq).Trim());
                if (property == null)
                    continue;
                string value = line.Substring(eq + 1).Trim();
                // Names match case-sensitively. Bools are true only for "1" or "true" in any
                // casing. Other types go through Convert.ChangeType, which throws on text like
                // "abc" for a uint.
                property.SetValue(oem, property.PropertyType == typeof(bool) ? value == "1" || value.ToLower() == "true" : Convert.ChangeType(value, property.PropertyType));
            }
            return oem;
        }
    }

    public static class Features
    {
        public static bool IsFeatureEnabled(ulong feature)
        {
            // True when any bit of feature is set, so a mask of several bits needs only one of
            // them.
            return (Oem.Instance.WindowsOEMFeatures & feature) != 0;
        }

        public static void GetHighLowFeatures(ulong features, out uint high, out uint low)
        {
            // For example, 0x0000000500000003 gives high 5 and low 3.
            high = (uint)(features >> 32);
            low = (uint)(features & 0xFFFFFFFF);
        }
    }
}
