/*
 * Lays out one data folder: the log, the extracted native loader, the browser's profile and the
 * game's file store each get a folder under the root. Nothing is created here; each user creates
 * its own folder.
 */
using System.IO;

namespace TorriFen
{
    internal sealed class DataPaths
    {
        public readonly string Root;
        public readonly string Logs;
        public readonly string Bin;
        public readonly string WebView;
        public readonly string Cache;

        public DataPaths(string root)
        {
            Root = root;
            Logs = Path.Combine(root, "logs");
            Bin = Path.Combine(root, "bin");
            WebView = Path.Combine(root, "webview");
            Cache = Path.Combine(root, "cache");
        }
    }
}
