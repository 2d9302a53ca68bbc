/*
 * Turns the command-line arguments into a flat set of launcher switches that Program.Run reads
 * once at startup. Flags may come in any order and unknown arguments are skipped silently. A flag
 * that takes a value but has nothing after it keeps its default.
 */
using System.IO;

namespace TorriFen
{
    internal sealed class Options
    {
        public bool SelfTest;
        public bool NetworkOnly;
        public bool DevTools;
        public bool NoInstall;
        public bool Uninstall;
        public bool Restarted;
        public string DataDir;
        public string OutDir;
        /// <summary>
        /// Default wait in seconds. Only a positive integer after --timeout replaces it, so
        /// "--timeout 0" or "--timeout abc" keeps 90.
        /// </summary>
        public int TimeoutSeconds = 90;

        public static Options Parse(string[] args)
        {
            var options = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // Self-test and restart both force NoInstall, so those runs never go down the
                    // installer path in Program.Run.
                    case "--selftest":
                        options.SelfTest = true;
                        options.NoInstall = true;
                        break;
                    case "--network":
                        options.NetworkOnly = true;
                        break;
                    case "--devtools":
                        options.DevTools = true;
                        break;
                    case "--no-install":
                        options.NoInstall = true;
                        break;
                    case "--uninstall":
                        options.Uninstall = true;
                        break;
                    case "--restarted":
                        options.Restarted = true;
                        options.NoInstall = true;
                        break;
                    case "--data":
                        // The index moves past the value only when one exists. A trailing "--data"
                        // is ignored and DataDir stays null, which makes Run use the default data
                        // folder and run legacy migration.
                        if (i + 1 < args.Length)
                        {
                            options.DataDir = Path.GetFullPath(args[++i]);
                        }
                        break;
                    case "--out":
                        if (i + 1 < args.Length)
                        {
                            options.OutDir = Path.GetFullPath(args[++i]);
                        }
                        break;
                    case "--timeout":
                        int seconds;
                        // The pre-increment uses up the next argument even when it fails to parse,
                        // so in "--timeout x --devtools" the last argument is still read as a
                        // flag.
                        if (i + 1 < args.Length && int.TryParse(args[++i], out seconds) && seconds > 0)
                        {
                            options.TimeoutSeconds = seconds;
                        }
                        break;
                }
            }
            return options;
        }
    }
}
