/*
 * Install, uninstall and legacy migration, each in a per-user data folder of its own. The install
 * is not blocked by a running game, and the copy it starts is ended here by its id; the uninstall's
 * dialogs are answered here, and none is left open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TorriFen.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// The uninstall entry is under HKCU, and Installed deletes it again whatever the test's
        /// outcome.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorriFen";

        static void InOwnDataHome(Action test)
        {
            // The previous value may be null. Setting null back removes the variable again.
            var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Points XDG_DATA_HOME at a fresh temp folder, so each test works in a data home of
            // its own.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Ui.Temp());
            try { test(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
        }

        static Process[] Running(string exe)
        {
            return Process.GetProcesses().Where(p =>
            {
                // Matches a process when /proc/<pid>/cmdline contains the exe path. A process that
                // exits or can't be read while the list is scanned is skipped.
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(exe); }
                catch (Exception) { return false; }
            }).ToArray();
        }

        /// <summary>
        /// The desktop shortcut and the Start-menu one. Mono has no Start-menu folder, so that
        /// shortcut lands in the working folder.
        /// </summary>
        static string[] Shortcuts()
        {
            // Both shortcuts share one file name and differ only in their folder.
            return new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.CurrentDirectory }
                .Select(dir => Path.Combine(dir, "Hồn Việt Ký.lnk")).ToArray();
        }

        /// <summary>
        /// Installs from a temporary working folder, waits for the started copy, runs the test on the
        /// installed exe's path, then ends the copy and removes the uninstall entry.
        /// </summary>
        static void Installed(Action<string> test)
        {
            var workingDir = Environment.CurrentDirectory;
            // A fresh working folder keeps the Start-menu shortcut away from other runs. The old
            // folder is restored in finally.
            Environment.CurrentDirectory = Ui.Temp();
            var exe = Path.Combine(AppInfo.InstallDir, "TorriFen.exe");
            // Starts empty, so the kill loop in finally has nothing to do if the install fails
            // before the copy is found.
            Process[] started = { };
            try
            {
                Assert.True(Installer.InstallAndLaunch());
                // The assignment inside the lambda keeps the processes found by the last poll, so
                // finally can kill them.
                Ui.Until(() => (started = Running(exe)).Length > 0);
                test(exe);
            }
            finally
            {
                foreach (var process in started) process.Kill();
                Environment.CurrentDirectory = workingDir;
                // The false argument means a missing key throws nothing, for example when the
                // install failed.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }

        [Fact]
        public void InstallCopiesTheExeWritesShortcutsAndTheEntryAndStartsTheCopy()
        {
            InOwnDataHome(() =>
            {
                // Seeds legacy data, which the install is expected to move into the default data
                // folder and then delete.
                Directory.CreateDirectory(Legacy.DataDir);
                File.WriteAllText(Path.Combine(Legacy.DataDir, "window.txt"), "old");
                Assert.True(Installer.ShouldInstall());
                Installed(exe =>
                {
                    Assert.Equal("old", File.ReadAllText(Path.Combine(AppInfo.DefaultDataDir, "window.txt")));
                    Assert.False(Directory.Exists(Legacy.DataDir));
                    // The installed exe must be byte for byte the assembly that holds Installer.
                    Assert.Equal(File.ReadAllBytes(typeof(Installer).Assembly.Location), File.ReadAllBytes(exe));
                    foreach (var shortcut in Shortcuts())
                        Assert.Contains("target=" + exe, File.ReadAllText(shortcut));
                    using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    {
                        // The uninstall command quotes the exe path and adds --uninstall.
                        Assert.Equal("\"" + exe + "\" --uninstall", key.GetValue("UninstallString"));
                        Assert.Equal("1.3.0", key.GetValue("DisplayVersion"));
                    }
                });
            });
        }

        /// <summary>Runs Uninstall as the program does, answering each dialog it opens in turn.</summary>
        static bool Uninstall(params DialogResult[] answers)
        {
            // Uninstall runs on the UI thread through Ui.Run inside a task, so this thread stays
            // free to answer its dialogs.
            var uninstall = Task.Run(() => Ui.Run(() => Installer.Uninstall()));
            Form box = null;
            foreach (var answer in answers)
            {
                var last = box;
                // Waits for a visible modal form other than the one just answered. Without that
                // check the closing box could be answered twice.
                Ui.Until(() => (box = Ui.Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f != last))) != null);
                // Setting DialogResult closes the modal box with that answer.
                Ui.Run(() => box.DialogResult = answer);
            }
            Assert.True(uninstall.Wait(30000));
            Assert.Empty(Ui.Run(() => Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToArray()));
            return uninstall.Result;
        }

        [Fact]
        public void UninstallKeepsEverythingOnNoAndRemovesTheShortcutsAndTheEntryOnYes()
        {
            InOwnDataHome(() => Installed(exe =>
            {
                var shortcuts = Shortcuts();
                // Answering No to the first dialog returns false and leaves the shortcuts and the
                // entry in place.
                Assert.False(Uninstall(DialogResult.No));
                Assert.All(shortcuts, file => Assert.True(File.Exists(file)));
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.NotNull(key);

                // Yes and then OK answer two dialogs. The call returns true and removes the
                // shortcuts and the entry.
                Assert.True(Uninstall(DialogResult.Yes, DialogResult.OK));
                Assert.All(shortcuts, file => Assert.False(File.Exists(file)));
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Null(key);
            }));
        }

        [Fact]
        public void MigrationMovesLegacyDataOnlyWhenThereIsNoneAndRemovesTheOldInstall()
        {
            InOwnDataHome(() =>
            {
                Directory.CreateDirectory(Legacy.DataDir);
                File.WriteAllText(Path.Combine(Legacy.DataDir, "window.txt"), "old");
                Directory.CreateDirectory(Legacy.InstallDir);
                // When only legacy data exists, migration moves window.txt into the default data
                // folder and deletes both legacy folders.
                Installer.MigrateLegacy();
                Assert.Equal("old", File.ReadAllText(Path.Combine(AppInfo.DefaultDataDir, "window.txt")));
                Assert.False(Directory.Exists(Legacy.DataDir));
                Assert.False(Directory.Exists(Legacy.InstallDir));

                Directory.CreateDirectory(Legacy.DataDir);
                File.WriteAllText(Path.Combine(Legacy.DataDir, "window.txt"), "older");
                // Now that current data exists, a second migration leaves both copies untouched:
                // "old" stays current and "older" stays in the legacy folder.
                Installer.MigrateLegacy();
                Assert.Equal("old", File.ReadAllText(Path.Combine(AppInfo.DefaultDataDir, "window.txt")));
                Assert.Equal("older", File.ReadAllText(Path.Combine(Legacy.DataDir, "window.txt")));
            });
        }
    }
}
