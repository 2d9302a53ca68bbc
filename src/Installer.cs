/*
 * Installs the running executable for the current user and starts the installed copy, or removes
 * it again. InstallAndLaunch refuses while either the current or the legacy game holds its mutex.
 * Otherwise it runs MigrateLegacy and starts an installed newer version as it is. Failing that, it
 * copies the exe into AppInfo.InstallDir, creates desktop and Start-menu shortcuts through COM,
 * and writes a per-user uninstall entry whose command reruns the installed exe with --uninstall.
 * Uninstall removes the shortcuts and that entry, then hands deletion of the data and install
 * folders to a hidden PowerShell script that waits for this process to exit. Whether a game is
 * running is judged only by probing named mutexes from Program.MutexName.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorriFen
{
    /// First-run install into the per-user install folder, with shortcuts and an
    /// uninstall entry, then the installed copy is started.
    internal static class Installer
    {
        /// <summary>
        /// Same name in both folders, so Uninstall deletes exactly what InstallAndLaunch created.
        /// </summary>
        const string ShortcutName = "Hồn Việt Ký.lnk";

        static string InstalledExe { get { return Path.Combine(AppInfo.InstallDir, "TorriFen.exe"); } }
        static string CurrentExe
        {
            get { return Path.GetFullPath(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// True unless the running exe sits in the install folder, compared case-insensitively with
        /// trailing backslashes trimmed, so "C:\X\" and "c:\x" match.
        /// </summary>
        public static bool ShouldInstall()
        {
            string dir = Path.GetDirectoryName(CurrentExe).TrimEnd('\\');
            return !string.Equals(dir, AppInfo.InstallDir.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }

        public static bool InstallAndLaunch()
        {
            var paths = new DataPaths(AppInfo.DefaultDataDir);
            // Both mutex names are checked because migration moves the legacy data folder and
            // deletes the legacy install.
            if (IsRunning(paths.Root, "TorriFen")
             || IsRunning(Legacy.DataDir, "FenveLia"))
            {
                MessageBox.Show(
                    "Hồn Việt Ký đang mở. Hãy đóng game rồi chạy lại file cài đặt.",
                    "Hồn Việt Ký", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                // Runs before the version check, so migration also happens when a newer install is
                // only started.
                MigrateLegacy();
                // The log opens only now, since creating its folder would keep MigrateLegacy from
                // moving the legacy data; later failures are still recorded.
                Log.Open(paths.Logs);

                var installed = InstalledVersion();
                // A result above 0 means the installed version is newer. Example: "1.4.0" is
                // started as it is and nothing is copied; an equal, older or unreadable version is
                // overwritten.
                if (installed != null && AppInfo.CompareVersions(installed, "1.3.0") > 0)
                {
                    Log.Info("installed " + installed + " is newer than 1.3.0; starting it");
                    // UseShellExecute false starts the exe directly, with the install folder as
                    // its working directory.
                    Process.Start(new ProcessStartInfo(InstalledExe)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = AppInfo.InstallDir,
                    });
                    return true;
                }

                Directory.CreateDirectory(AppInfo.InstallDir);
                CopyWithRetry(CurrentExe, InstalledExe);

                string desktop = Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory);
                string programs = Environment.GetFolderPath(
                    Environment.SpecialFolder.Programs);
                CreateShortcut(Path.Combine(desktop, ShortcutName), InstalledExe);
                CreateShortcut(Path.Combine(programs, ShortcutName), InstalledExe);

                // CreateSubKey opens an existing key, so a reinstall overwrites the values.
                var key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorriFen");
                try
                {
                    key.SetValue("DisplayName", "Hồn Việt Ký");
                    key.SetValue("DisplayVersion", "1.3.0");
                    key.SetValue("Publisher", "Hồn Việt Ký");
                    key.SetValue("DisplayIcon", InstalledExe + ",0");
                    key.SetValue("InstallLocation", AppInfo.InstallDir);
                    // Quoted because the path may contain spaces; --uninstall is the argument
                    // passed back when this entry runs the exe.
                    key.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
                    key.SetValue("URLInfoAbout", "https://torrifen.com/");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Size in KB as a DWORD; a 2,560,000-byte exe gives 2500.
                    key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024),
                        RegistryValueKind.DWord);
                }
                finally { key.Close(); }

                Log.Info("installed 1.3.0 to " + AppInfo.InstallDir);
                Process.Start(new ProcessStartInfo(InstalledExe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppInfo.InstallDir,
                });
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a copy that failed on every retry, ends here; shortcuts
                // or keys already made are left in place.
                Log.Error("install", ex);
                MessageBox.Show(
                    "Cài đặt không thành công: " + ex.Message,
                    "Hồn Việt Ký", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// Removes the program, its shortcuts and its local data. Server
        /// accounts and progress are untouched; only this machine's copy goes.
        public static bool Uninstall()
        {
            var paths = new DataPaths(AppInfo.DefaultDataDir);
            Log.Open(paths.Logs);
            var answer = MessageBox.Show(
                "Gỡ Hồn Việt Ký khỏi máy này?\n\nTài khoản và tiến trình chơi vẫn nằm trên máy chủ. Các file game đã lưu trên máy và phiên đăng nhập trong launcher sẽ bị xoá.",
                "Hồn Việt Ký", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Nothing is removed unless the user answers Yes.
            if (answer != DialogResult.Yes) return false;
            // Only the current edition's mutex is checked here.
            if (IsRunning(paths.Root))
            {
                MessageBox.Show(
                    "Hãy đóng game trước khi gỡ.",
                    "Hồn Việt Ký", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string desktop = Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory);
            string programs = Environment.GetFolderPath(
                Environment.SpecialFolder.Programs);
            // Missing shortcuts are skipped; delete failures are logged and the uninstall goes on.
            TryDeleteFile(Path.Combine(desktop, ShortcutName));
            TryDeleteFile(Path.Combine(programs, ShortcutName));
            try
            {
                // With throwOnMissingSubKey false, an absent key is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorriFen", false);
            }
            catch (Exception ex) { Log.Error("uninstall registry", ex); }

            MessageBox.Show(
                "Đã gỡ Hồn Việt Ký.",
                "Hồn Việt Ký", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Both the data folder and the install folder go once this process has exited.
            var dirs = new[] { paths.Root, AppInfo.InstallDir };
            // The script waits up to 30 s for this process to exit, then retries Remove-Item on
            // each folder up to 20 times at 500 ms intervals while the folder still exists. Each
            // path is a single-quoted literal with its quotes doubled, so C:\O'Neil becomes
            // 'C:\O''Neil'.
            var script = "Wait-Process -Id " + Process.GetCurrentProcess().Id
                + " -Timeout 30 -ErrorAction SilentlyContinue;foreach($f in @("
                + string.Join(",", Array.ConvertAll(dirs, f => "'" + f.Replace("'", "''") + "'"))
                + ")){for($i=0;$i -lt 20 -and (Test-Path -LiteralPath $f);$i++){Remove-Item -LiteralPath $f -Recurse -Force -ErrorAction SilentlyContinue;Start-Sleep -Milliseconds 500}}";
            // -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no quoting on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            try
            {
                // The temp folder as working directory keeps the child from holding the install
                // folder open.
                Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath(),
                });
            }
            catch (Exception ex) { Log.Error("uninstall cleanup", ex); }
            // True even if the cleanup script failed to start, since the shortcuts and the
            // uninstall entry are already gone.
            return true;
        }

        /// <summary>
        /// Null when there is no installed exe or its version cannot be read.
        /// </summary>
        static string InstalledVersion()
        {
            try
            {
                return File.Exists(InstalledExe)
                    ? FileVersionInfo.GetVersionInfo(InstalledExe).ProductVersion : null;
            }
            catch (Exception) { return null; }
        }

        /// Moves the legacy data folder over and removes the old install and its uninstall entry.
        public static void MigrateLegacy()
        {
            try
            {
                // Does nothing while the legacy game is running.
                if (IsRunning(Legacy.DataDir, "FenveLia")) return;
                // Moves data only if the new data folder does not exist yet, so existing data is
                // never overwritten; a failed move leaves the legacy folder where it is.
                if (Directory.Exists(Legacy.DataDir) && !Directory.Exists(AppInfo.DefaultDataDir))
                {
                    try { Directory.Move(Legacy.DataDir, AppInfo.DefaultDataDir); }
                    catch (Exception) { }
                }
                if (Directory.Exists(Legacy.InstallDir))
                {
                    // The old folder is kept when this copy runs from it.
                    string mine = Path.GetDirectoryName(CurrentExe).TrimEnd('\\');
                    if (!string.Equals(mine, Legacy.InstallDir.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        try { Directory.Delete(Legacy.InstallDir, true); }
                        catch (Exception) { }
                    }
                }
                // Otherwise the old uninstall entry would remain.
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FenveLia", false);
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// If the mutex can be opened, some process still holds that name; the handle is released
        /// at once.
        /// </summary>
        static bool IsRunning(string dataRoot, string prefix = "TorriFen")
        {
            Mutex probe;
            if (!Mutex.TryOpenExisting(Program.MutexName(dataRoot, prefix), out probe)) return false;
            probe.Dispose();
            return true;
        }

        static void CopyWithRetry(string source, string target)
        {
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target),
                StringComparison.OrdinalIgnoreCase)) return;
            // Up to six tries, 500 ms apart (about 2.5 s in all), and only for IO or access errors
            // such as a locked target; other errors and the last failure propagate.
            const int attempts = 6;
            for (int i = 0; ; i++)
            {
                try
                {
                    // Stage then rename, so a failed copy never leaves a partial target.
                    string stage = target + ".new";
                    File.WriteAllBytes(stage, File.ReadAllBytes(source));
                    // The old target is deleted only after the staged copy is fully written.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(stage, target);
                    return;
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
                    if (i == attempts - 1) throw;
                    Thread.Sleep(500);
                }
            }
        }

        static void CreateShortcut(string file, string target)
        {
            object link = null;
            try
            {
                // The COM class with this CLSID is used only through the IShellLinkW and
                // IPersistFile interfaces declared below.
                link = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
                var shortcut = (IShellLinkW)link;
                shortcut.SetPath(target);
                shortcut.SetWorkingDirectory(Path.GetDirectoryName(target));
                // Icon index 0 of the target exe.
                shortcut.SetIconLocation(target, 0);
                shortcut.SetDescription("Mở game Hồn Việt Ký");
                ((IPersistFile)link).Save(file, true);
            }
            catch (Exception ex)
            {
                // Shortcut failures are logged and never fail the install.
                Log.Error("shortcut " + Path.GetFileName(file), ex);
            }
            finally
            {
                // Releases the COM object on every path, including a failure partway through.
                if (link != null) Marshal.FinalReleaseComObject(link);
            }
        }

        static void TryDeleteFile(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception ex) { Log.Error("delete " + Path.GetFileName(file), ex); }
        }

        // Minimal COM surface for creating a .lnk shortcut.
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            /// <summary>
            /// Methods must stay in this exact order, because COM calls through the vtable by
            /// position, even though only a few are used.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int length, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int length);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int length);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int length);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int length, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr window, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        [ComImport]
        [Guid("0000010B-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IPersistFile
        {
            void GetClassID(out Guid classId);
            /// <summary>
            /// PreserveSig returns the raw HRESULT instead of turning it into an exception.
            /// </summary>
            [PreserveSig]
            int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string file, uint mode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.Bool)] bool remember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string file);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string file);
        }
    }
}
