/*
 * Names the folders of the earlier edition, FenveLia, which Installer.MigrateLegacy moves data
 * from and removes the old install of.
 */
using System;
using System.IO;

namespace TorriFen
{
    internal static class Legacy
    {
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenveLia"); }
        }

        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenveLia"); }
        }
    }
}
