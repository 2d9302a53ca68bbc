/*
 * Names the per-user folders of this edition and compares dotted version numbers. The data folder
 * and the install folder both sit under the user's local application data, so nothing here needs
 * administrator rights.
 */
using System;
using System.IO;

namespace TorriFen
{
    internal static class AppInfo
    {
        /// <summary>
        /// Data of the default run: logs, the browser profile, the game's file store and window.txt.
        /// </summary>
        public static string DefaultDataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriFen"); }
        }

        /// <summary>
        /// Where Installer copies TorriFen.exe.
        /// </summary>
        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TorriFen"); }
        }

        /// <summary>
        /// Compares dotted numbers part by part, a missing or unreadable part counting as 0, so
        /// "1.4" is above "1.3.9" and "1.3" equals "1.3.0". Below zero when a is older, zero when
        /// equal, above zero when a is newer.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            var left = (a ?? "").Split('.');
            var right = (b ?? "").Split('.');
            for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int x, y;
                int.TryParse(i < left.Length ? left[i] : "0", out x);
                int.TryParse(i < right.Length ? right[i] : "0", out y);
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }
            return 0;
        }
    }
}
