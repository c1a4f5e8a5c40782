/*
 * Reads Tag=Text lines into one shared dictionary whose keys ignore case. The English set comes
 * from the embedded en-US.txt when the class is first used. InitLocalization then overlays a file
 * named after the current culture, such as fr-FR.txt, from the given folder, replacing or adding
 * tags. The properties and GetLocalizedString look tags up there and give back the tag itself when
 * it has no text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BrilaLix.renviNo.Locale
{
    /* Localized text: the English strings shipped in this assembly, overlaid by
     * <folder>\<culture>.txt when InitLocalization finds one. Each line is Tag=Text. */
    public static class Strings
    {
        public static Dictionary<string, string> sLocalizedString = Load(typeof(Strings).Assembly.GetManifestResourceStream("en-US.txt"));

        public static string TROUBLESHOOTER_TEXT { get { return GetLocalizedString("TROUBLESHOOTER_TEXT"); } }
        public static string STUCK_AT_INITIALIZING_FORM_TEXT { get { return GetLocalizedString("STUCK_AT_INITIALIZING_FORM_TEXT"); } }

        public static Dictionary<string, string> InitLocalization(string folder)
        {
            string path = Path.Combine(folder, CultureInfo.CurrentCulture.Name + ".txt");
            if (File.Exists(path))
            {
                foreach (KeyValuePair<string, string> pair in Load(File.OpenRead(path)))
                    sLocalizedString[pair.Key] = pair.Value;
            }
            return sLocalizedString;
        }

        public static string GetLocalizedString(string tag)
        {
            string text;
            return tag != null && sLocalizedString.TryGetValue(tag, out text) ? text : tag;
        }

        private static Dictionary<string, string> Load(Stream stream)
        {
            Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only the first '=' splits, so "A=b=c" gives tag A and text "b=c". Lines with
                    // no '=', or with '=' first, are skipped, both sides are trimmed, and a tag
                    // repeated in one file keeps its last text.
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        strings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return strings;
        }
    }
}
