/*
 * Entry point that picks uninstall, install-and-launch, or running the game window, in that
 * priority. For a normal run it resolves the data folder and opens the log. It then takes a named
 * mutex for that folder, so a second launch on the same folder only brings the existing window
 * forward. The static constructor hooks assembly resolution before Run is compiled, and the native
 * browser loader is extracted before the form is built. The exit code is 0 on success and 1 on any
 * failure.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorriFen
{
    internal static class Program
    {
        static Program()
        {
            // Resolve the embedded assemblies at the first assembly reference, before GameForm can JIT —
            // the handler must be in place by then.
            AppDomain.CurrentDomain.AssemblyResolve += EmbeddedAssemblies.Resolve;
        }


        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The process exit code is whatever Run returns.
            return Run(Options.Parse(args));
        }


        // NoInlining keeps Run (and therefore GameForm) a separate JIT unit that is compiled only when first
        // executed — i.e. after the AssemblyResolve handler above is in place.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(Options options)
        {
            if (options.Uninstall)
            {
                // Uninstall outranks every other switch and ends the process without opening the
                // log or the game.
                return Installer.Uninstall() ? 0 : 1;
            }

            // NoInstall, which --selftest and --restarted also set, skips the installer check.
            // When an install happens, the installed copy is launched and this process exits.
            if (!options.NoInstall && Installer.ShouldInstall())
            {
                return Installer.InstallAndLaunch() ? 0 : 1;
            }

            // Legacy migration runs only for the default data folder. A folder given with --data
            // is used as is.
            if (options.DataDir == null)
            {
                Installer.MigrateLegacy();
            }

            var paths = new DataPaths(options.DataDir ?? AppInfo.DefaultDataDir);
            Log.Open(paths.Logs);
            // Verbose logging is on only in self-test runs.
            Log.Verbose = options.SelfTest;

            bool owned;
            // Because initiallyOwned is true, owned comes back true only when this process created
            // the mutex and so holds it.
            using (var mutex = new Mutex(true, MutexName(paths.Root), out owned))
            {
                if (!owned && options.Restarted)
                {
                    // The instance that asked to be restarted may still be shutting down; wait for it
                    // instead of immediately handing focus to the old one.
                    try { owned = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { owned = true; }
                }

                if (!owned)
                {
                    // The game is already running; just bring its window forward.
                    NativeMethods.ActivateWindow("Hồn Việt Ký");
                    return 0;
                }

                Log.Info("start 1.3.0" + (options.SelfTest ? " selftest" : "") + (options.NetworkOnly ? " network-only" : ""));
                try
                {
                    // Materialize the architecture-correct WebView2Loader from embedded bytes first.
                    var loaderDir = EmbeddedAssemblies.ExtractLoader(paths.Bin);
                    // Application.Run blocks until the form closes, so the mutex is held for the
                    // whole game session.
                    Application.Run(new GameForm(options, paths, loaderDir));
                }
                catch (Exception e)
                {
                    Log.Error("fatal", e);
                    // Self-test runs report a failure only through the log and the exit code,
                    // never through a modal dialog.
                    if (!options.SelfTest)
                    {
                        MessageBox.Show("Không mở được game: " + e.Message, "Hồn Việt Ký",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return 1;
                }
                return 0;
            }
        }


        // One instance per data root: each distinct data root gets its own mutex name.
        public static string MutexName(string dataRoot, string prefix = "TorriFen")
        {
            // The path is lowercased before hashing, so paths that differ only in case share one
            // mutex. Only the first 8 of the 32 SHA-256 bytes are used, giving "Local\TorriFen-"
            // plus 16 uppercase hex digits. The "Local\" prefix scopes the name to the current
            // session.
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(dataRoot.ToLowerInvariant()));
                return "Local\\" + prefix + "-" + BitConverter.ToString(bytes, 0, 8).Replace("-", "");
            }
        }
    }
}
