/*
 * Hosts the game in a WebView2 control inside a resizable window and controls everything that
 * tries to leave it. Startup runs from OnShown into StartAsync, which creates the WebView2
 * environment and, unless run with --network, attaches GameHost to serve the pages. It then
 * wires the navigation, popup, crash, download and full-screen handlers, injects the page scripts
 * and finally navigates to the game's start page. Navigations away from the game's host are
 * cancelled and sent to the default browser. Google sign-in is rewritten to return to a
 * LoopbackReceiver, and the result is then replayed into the view. The window's bounds are read
 * from window.txt in the constructor and written back on closing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorriFen
{
    // The whole game in one window.
    sealed class GameForm : Form
    {
        /// <summary>
        /// Shared by the form's background, the view's default background and local pages, so all
        /// three match before any content draws.
        /// </summary>
        static readonly Color Night = Color.FromArgb(0x17, 0x14, 0x3C);
        /// <summary>
        /// Minimum spacing between two external opens. OpenExternalLink drops any request that
        /// arrives sooner than this after the last one that went through.
        /// </summary>
        static readonly TimeSpan PopupGap = TimeSpan.FromSeconds(2);
        /// <summary>
        /// How long a Google sign-in listener is left waiting for the browser to come back.
        /// </summary>
        static readonly TimeSpan GoogleWait = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Span over which render crashes are counted. Timestamps older than this are discarded
        /// before counting.
        /// </summary>
        static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Only photo names of exactly this shape are accepted for download: the prefix, eight
        /// digits, a dash, six digits and one of three image extensions, e.g.
        /// torrifen-12345678-123456.png.
        /// </summary>
        static readonly Regex PhotoName = new Regex("^torrifen-\\d{8}-\\d{6}\\.(png|jpg|webp)$", RegexOptions.CultureInvariant);

        const string PageScript =
            "addEventListener('keydown',function(e){if(e.key!=='F11')return;e.preventDefault();if(document.fullscreenElement)document.exitFullscreen();else document.documentElement.requestFullscreen().catch(function(){});},true);";
        /// <summary>
        /// Injected only when GameHost serves the pages. It turns navigator.serviceWorker.register
        /// into a rejected promise and unregisters any worker already registered, so no service
        /// worker sits between the page and the host.
        /// </summary>
        const string NoServiceWorkerScript =
            "(function(){try{var c=navigator.serviceWorker;if(!c)return;c.register=function(){return Promise.reject(new DOMException('The launcher stores the game files itself','NotSupportedError'))};c.getRegistrations().then(function(r){r.forEach(function(x){x.unregister()})}).catch(function(){})}catch(e){}})();";

        // Tells the game's own pages that Google's sign-in screen goes
        // through the user's own browser, since it usually refuses to run
        // inside a control.
        const string GoogleMarkerScript =
            "if(location.hostname==='torrifen.com'||location.hostname==='www.torrifen.com')window.__vmkGoogleViaBrowser=1;";

        readonly Options options;
        readonly DataPaths data;
        readonly ServerClient server = new ServerClient();
        readonly string loaderDir;
        readonly WebView2 view;
        readonly string settingsFile;
        /// <summary>
        /// Times of recent render-process reloads, oldest first. OnProcessFailed trims entries
        /// older than CrashWindow and refuses a reload while two remain.
        /// </summary>
        readonly System.Collections.Generic.Queue<DateTime> crashReloads = new System.Collections.Generic.Queue<DateTime>();
        /// <summary>
        /// Null under --network, and until StartAsync attaches it. Every use checks for null.
        /// </summary>
        GameHost host;
        SelfTest selfTest;

        /// <summary>
        /// Saved by SetFullScreen on entering full screen and put back on leaving it.
        /// </summary>
        FormWindowState stateBeforeFullScreen;
        Rectangle boundsBeforeFullScreen;
        bool fullScreen;
        /// <summary>
        /// Set by the first successful navigation, so the update check runs at most once per run.
        /// </summary>
        bool updateChecked;
        /// <summary>
        /// MinValue makes the first external open always pass the PopupGap test.
        /// </summary>
        DateTime lastExternalOpen = DateTime.MinValue;
        /// <summary>
        /// Listener of the sign-in in progress, or null. StartGoogle sets it; StopGoogle disposes
        /// and clears it.
        /// </summary>
        LoopbackReceiver google;
        /// <summary>
        /// Page the Google result is replayed to, taken from the authorize request. FinishGoogle
        /// falls back to the auth page when this is null.
        /// </summary>
        string googleReturnPage;

        public GameForm(Options options, DataPaths data, string loaderDir)
        {
            this.options = options;
            this.data = data;
            this.loaderDir = loaderDir;
            // Window placement lives beside the rest of the launcher data, under data.Root.
            settingsFile = Path.Combine(data.Root, "window.txt");

            Text = "Hồn Việt Ký";
            BackColor = Night;
            MinimumSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen;
            // Defaults for when no saved placement is usable. RestoreWindow runs after them, so
            // saved values win.
            Size = new Size(1280, 760);
            // A missing or unreadable icon is ignored, and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            RestoreWindow();

            view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Night };
            Controls.Add(view);

            // Created here, before OnShown, so it can mark formShown and observe the whole
            // start-up.
            if (options.SelfTest) selfTest = new SelfTest(this, options);
        }

        protected override async void OnShown(EventArgs e)
        {
            // StartAsync runs only once the form is on screen, so setting up the environment never
            // delays the window appearing.
            base.OnShown(e);
            if (selfTest != null) selfTest.Mark("formShown");
            await StartAsync();
        }

        // Without --network the game host serves the pages. With
        // --network the view is a bare bridge to the live site and
        // every file comes from the network.
        async System.Threading.Tasks.Task StartAsync()
        {
            // Started before anything else, so by the time the host is
            // attached this has been waiting in the background the whole
            // time.
            var probe = options.NetworkOnly ? null : server.StartProbe(4000);

            CoreWebView2Environment env;
            try
            {
                // This has to come before CreateAsync. The loader location is fixed once an
                // environment exists.
                CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir);
                // User data goes to data.WebView. The switches keep timers and rendering at full
                // rate when the window is hidden or behind others, and the page language is
                // Vietnamese.
                env = await CoreWebView2Environment.CreateAsync(
                    null, data.WebView,
                    new CoreWebView2EnvironmentOptions(
                        "--force_high_performance_gpu --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows",
                        "vi", null, false));
                await view.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // The one thing the game needs that can't ship inside the
                // folder: Microsoft's own runtime, already on every Windows 11
                // and most offices' PCs. Say what's missing instead of dying.
                Log.Info("WebView2 runtime missing");
                // Under the self-test no dialog is shown: the failure is reported to the test and
                // the method stops.
                if (selfTest != null) { selfTest.Fail("webview2-runtime-missing"); return; }
                var go = MessageBox.Show(this,
                    "Máy chưa có Microsoft Edge WebView2 Runtime, phần Windows cần để chạy game.\n\nMở trang tải của Microsoft ngay bây giờ?",
                    "Hồn Việt Ký", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (go == DialogResult.Yes) OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // The window closes whichever button was pressed: without the runtime there is
                // nothing to show.
                Close();
                return;
            }
            catch (Exception ex)
            {
                Log.Error("webview2 start", ex);
                if (selfTest != null) { selfTest.Fail("webview2-start: " + ex.Message); return; }
                MessageBox.Show(this, "Không khởi động được trình hiển thị game: " + ex.Message,
                    "Hồn Việt Ký", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            if (selfTest != null) selfTest.Mark("webviewReady");

            var core = view.CoreWebView2;
            var webSettings = core.Settings;
            // DevTools stays out of a pupil's reach. The self-test drives
            // the page over the DevTools protocol, so it turns them on too.
            webSettings.AreDevToolsEnabled = options.DevTools || options.SelfTest;
            // Right-click menus appear only with DevTools, not under the self-test alone.
            webSettings.AreDefaultContextMenusEnabled = options.DevTools;
            webSettings.IsStatusBarEnabled = false;
            webSettings.IsZoomControlEnabled = false;
            webSettings.IsBuiltInErrorPageEnabled = true;

            if (!options.NetworkOnly)
            {
                // The probe started at the top is handed over here, together with the cache store
                // and the server client.
                host = new GameHost(core, env, new AssetStore(data.Cache), server, probe);
                // The window colour follows what the most recent page is
                // actually drawn on, and the choice of page is made entirely
                // in GameHost: this class never decides it.
                host.PageSource += local =>
                {
                    view.DefaultBackgroundColor = local
                        ? Night
                        : Color.White;
                };
                host.Attach();
            }

            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ContainsFullScreenElementChanged += (s, a) => SetFullScreen(core.ContainsFullScreenElement);
            core.ProcessFailed += OnProcessFailed;
            // A failure to attach any one of these handlers is logged and the rest of the setup
            // goes on. External schemes are always refused, and certificate errors cancel the
            // request and are logged.
            TrySubscribe("external schemes", () => core.LaunchingExternalUriScheme +=
                (s, a) => a.Cancel = true);
            TrySubscribe("downloads", () => core.DownloadStarting += OnDownloadStarting);
            TrySubscribe("certificates", () => core.ServerCertificateErrorDetected +=
                (s, a) => { a.Action = CoreWebView2ServerCertificateErrorAction.Cancel; Log.Info("certificate error " + a.ErrorStatus + " for " + a.RequestUri); });

            // F11 toggles full screen from inside the page. WebView2's own
            // F11 reaches the page as an ordinary key, so it answers nothing.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(PageScript);
            // See GoogleMarkerScript.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(GoogleMarkerScript);
            // Service workers are blocked only when GameHost serves the files. Workers stored by
            // earlier runs are also cleared, and a failure there is only logged.
            if (host != null)
            {
                await core.AddScriptToExecuteOnDocumentCreatedAsync(NoServiceWorkerScript);
                try { await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.ServiceWorkers); }
                catch (Exception ex) { Log.Error("clear service workers", ex); }
            }

            // The self-test attaches before the first navigation, so it sees the game page from
            // the start.
            if (selfTest != null) await selfTest.AttachAsync(core, host);

            // Navigation comes last so the document-created scripts and all the handlers are in
            // place for the very first page.
            core.Navigate("https://torrifen.com/index.html");
        }

        // Only the game's own addresses open inside the window. Google's
        // sign-in screen is the exception, and never inside the window either:
        // it goes to the child's own browser, the same way it would at home.
        // Anything else is launched on the child's own browser, and only
        // when the user started it.
        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            // An address that does not parse as absolute is cancelled outright.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) { e.Cancel = true; return; }
            // Only https on the two game host names counts as the game. Plain http on the same
            // host is sent out like any other link.
            bool gameOrigin = uri.Scheme == Uri.UriSchemeHttps
                && (string.Equals(uri.Host, "torrifen.com", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Host, "www.torrifen.com", StringComparison.OrdinalIgnoreCase));
            // Checked before the origin test, so a Google authorize request is always caught here
            // and handed to StartGoogle.
            if (GoogleLogin.IsAuthorize(uri))
            {
                e.Cancel = true;
                StartGoogle(uri);
                return;
            }
            // about:blank also stays inside the view.
            if (gameOrigin || uri.AbsoluteUri == "about:blank") return;

            e.Cancel = true;
            // Navigations the page starts by itself are cancelled silently; only the user's own
            // click reaches the browser.
            if (e.IsUserInitiated) OpenExternalLink(uri);
        }

        // A sign-in still waiting is dropped the moment a new one starts.
        void StartGoogle(Uri authorize)
        {
            // Drops any earlier listener first, so only one sign-in waits at a time.
            StopGoogle();
            LoopbackReceiver receiver;
            // The callback posts FinishGoogle to the form's thread with BeginInvoke, so
            // FinishGoogle can touch the view whatever thread the receiver calls back on. If the
            // listener itself cannot be created, the sign-in is abandoned.
            try { receiver = new LoopbackReceiver(result => { try { BeginInvoke((Action)(() => FinishGoogle(result))); } catch (Exception ex) { Log.Error("google back", ex); } }); }
            catch (Exception ex) { Log.Error("google listener", ex); return; }

            // The authorize request is rebuilt to come back to this loopback port. Rebuild returns
            // null for anything that is not a Google PKCE sign-in.
            var url = GoogleLogin.Rebuild(authorize, "http://127.0.0.1:" + receiver.Port + "/google-login");
            if (url == null)
            {
                receiver.Dispose();
                Log.Info("google: refused an authorize request that is not a Google PKCE sign-in");
                return;
            }
            // Stored only after the request is accepted, so a refused request leaves no listener
            // behind.
            google = receiver;
            googleReturnPage = GoogleLogin.ReturnPage(authorize);
            // Started with GoogleWait as its limit.
            receiver.Start(GoogleWait);
            Log.Info("google: opened in the browser, waiting on 127.0.0.1:" + receiver.Port);
            OpenExternal(url);
        }

        void FinishGoogle(string query)
        {
            // The posted call may arrive after the form is disposed, and then nothing is done.
            if (IsDisposed) return;
            // Releases the listener before replaying the result.
            StopGoogle();
            // A successful result is logged only as "a code", so the code itself never reaches the
            // log. Any other query is logged in full.
            Log.Info("google: back with " + (query.StartsWith("google_code=", StringComparison.Ordinal) ? "a code" : query));
            // Same address, page and parameter names the site's own login.js
            // reads after a normal Google redirect, so auth.html neither knows
            // nor cares that the launcher is the one who caught it.
            try { view.CoreWebView2.Navigate((googleReturnPage ?? "https://torrifen.com/auth.html") + "?" + query); }
            catch (Exception ex) { Log.Error("google return", ex); }

            // The game's window comes back forward once the login is done.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Turning TopMost on and straight off again raises the window above the browser
            // without leaving it pinned on top.
            Activate();
            TopMost = true;
            TopMost = false;
        }

        void StopGoogle()
        {
            if (google == null) return;
            google.Dispose();
            google = null;
        }

        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // When GameHost is active, each navigation result is logged together with the host's
            // statistics.
            if (host != null)
                Log.Info("navigation " + (e.IsSuccess ? "ok" : "failed " + e.WebErrorStatus) + "; " + host.Stats.Summary());
            // Once per run, and only on a page that actually loaded, so an
            // offline city still opens. Not under the self-test: it waits on
            // network idle, and answering that request would hold its run
            // open against the real site instead of the checkout under test.
            if (!updateChecked && e.IsSuccess && selfTest == null)
            {
                updateChecked = true;
                CheckLauncherUpdate();
            }
        }

        void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled first, so WebView2 never opens a window of its own, even for a
            // request that is refused.
            e.Handled = true;
            Uri uri;
            // Popups the page opens by itself are dropped. One the user started goes through the
            // same checks as a link.
            if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) OpenExternalLink(uri);
        }

        void OpenExternalLink(Uri uri)
        {
            // Only http, https and mailto addresses are handed to the shell; every other scheme is
            // dropped.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp
                && uri.Scheme != Uri.UriSchemeMailto) return;
            var now = DateTime.UtcNow;
            // Example: a click 1.5 seconds after the last open is dropped and does not reset the
            // clock, while a click at 2.5 seconds goes through.
            if (now - lastExternalOpen < PopupGap) return;
            lastExternalOpen = now;
            OpenExternal(uri.AbsoluteUri);
        }

        // A crashed page is reloaded, but at most twice in five minutes:
        // more crashes than that can only have the same cause, so the page
        // is left as it is.
        void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Info("process failed: " + e.ProcessFailedKind + " " + e.Reason);
            // Example: crashes at 0:00 and 1:00 both reload. A third at 3:00 finds two entries
            // inside five minutes and leaves the page alone. At 5:30 the 0:00 entry has aged out,
            // so a crash then reloads again.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                DateTime now = DateTime.UtcNow;
                while (crashReloads.Count > 0 && now - crashReloads.Peek() > CrashWindow) crashReloads.Dequeue();
                if (crashReloads.Count >= 2) return;
                crashReloads.Enqueue(now);
                try { view.CoreWebView2.Reload(); }
                catch (Exception ex) { Log.Error("reload", ex); }
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited && selfTest == null)
            {
                // Whatever killed the viewer gets one fresh start, and not a
                // second one if that fails too, or a child gets a loop.
                if (options.Restarted)
                {
                    // A copy that was already restarted meets a second browser exit with this
                    // message and closes.
                    MessageBox.Show(this, "Trình hiển thị game bị dừng. Hãy mở lại Hồn Việt Ký.",
                        "Hồn Việt Ký", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }
                // Starts a new launcher with --restarted so that copy takes the branch above on
                // its own browser exit. This window closes whether or not the start succeeded.
                try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--no-install --restarted") { UseShellExecute = false }); }
                catch (Exception ex) { Log.Error("restart", ex); }
                Close();
            }
        }

        /// <summary>
        /// Runs one subscription and logs its failure instead of letting it abort StartAsync.
        /// </summary>
        static void TrySubscribe(string what, Action subscribe)
        {
            try { subscribe(); }
            catch (Exception ex) { Log.Error("subscribe " + what, ex); }
        }

        async void CheckLauncherUpdate()
        {
            var update = await server.GetLauncherUpdateAsync(5000);
            // Null means there is nothing to offer. The form may also have closed during the wait,
            // and then nothing is added to it.
            if (update == null || IsDisposed) return;

            // Builds a bar along the top holding the message, a button that opens update.Url in
            // the browser, and a close button that removes and disposes the bar.
            var bar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(0xFF, 0xF1, 0xCF) };
            var label = new Label
            {
                Text = "Đã có Hồn Việt Ký " + update.Version + ". Tải bản mới, đóng game rồi chạy file vừa tải để cập nhật.",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(0x28, 0x4B, 0x35),
                Padding = new Padding(10, 0, 0, 0)
            };
            var open = new Button { Text = "Tải bản mới", Dock = DockStyle.Right, Width = 110 };
            var close = new Button { Text = "×", Dock = DockStyle.Right, Width = 34 };
            open.Click += (s, a) => OpenExternal(update.Url);
            close.Click += (s, a) => { Controls.Remove(bar); bar.Dispose(); };
            bar.Controls.Add(label); bar.Controls.Add(open); bar.Controls.Add(close);
            Controls.Add(bar);
        }

        void SetFullScreen(bool on)
        {
            // Repeated notifications with the same state do nothing, so the saved bounds are never
            // overwritten with full-screen ones.
            if (on == fullScreen) return;
            fullScreen = on;
            if (on)
            {
                stateBeforeFullScreen = WindowState;
                // When the window is maximized or minimized, RestoreBounds gives the normal
                // rectangle to come back to.
                boundsBeforeFullScreen = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                FormBorderStyle = FormBorderStyle.None;
                // Maximized state is dropped so the explicit bounds take effect and fill the whole
                // monitor the window is on, taskbar included.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                // Border first, then bounds, then the saved state, so a window that was maximized
                // maximizes again over its old normal rectangle.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = boundsBeforeFullScreen;
                WindowState = stateBeforeFullScreen;
            }
        }

        // Where photos go: under the child's own Pictures folder, one place
        // for every village.
        public static string PhotoDir
        {
            // Built on each read. The folder is not created here; OnDownloadStarting creates it.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Hồn Việt Ký"); }
        }

        void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                // The game saves a photograph as a blob from its own origin
                // under a fixed file name; any other download is refused.
                string source = e.DownloadOperation.Uri ?? "";
                // A null source or file path becomes empty, fails the checks below, and the
                // download is refused.
                string name = Path.GetFileName(e.ResultFilePath ?? "");
                // Both conditions must hold: a blob from the game's own origin, and a name
                // matching PhotoName.
                if (!source.StartsWith("blob:https://torrifen.com/", StringComparison.Ordinal) || !PhotoName.IsMatch(name))
                {
                    e.Cancel = true; return;
                }
                string dir = PhotoDir;
                Directory.CreateDirectory(dir);
                string target = Path.Combine(dir, name);
                int n = 2;
                // A name already taken gets a counter: x.png, then x (2).png, then x (3).png,
                // until a free name is found.
                while (File.Exists(target))
                {
                    target = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
                    n++;
                }
                e.ResultFilePath = target;
                // Handled, with the new path set, saves straight into the Pictures folder without
                // WebView2's own download UI.
                e.Handled = true;
                var download = e.DownloadOperation;
                download.StateChanged += (s, a) =>
                {
                    if (download.State == CoreWebView2DownloadState.Completed)
                    {
                        Log.Info("photo saved " + target);
                        // On completion, Explorer opens with the saved photo selected.
                        try { Process.Start("explorer.exe", "/select,\"" + target + "\""); }
                        catch (Exception ex2) { Log.Error("open photo folder", ex2); }
                    }
                    else if (download.State == CoreWebView2DownloadState.Interrupted)
                        Log.Info("photo download interrupted: " + download.InterruptReason);
                };
            }
            catch (Exception ex) { Log.Error("download", ex); e.Cancel = true; }
        }

        static void OpenExternal(string url)
        {
            // UseShellExecute hands the address to the user's default handler. A failure is only
            // logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("open link", ex); }
        }

        void RestoreWindow()
        {
            try
            {
                // No saved file means a first run, which opens maximized.
                if (!File.Exists(settingsFile)) { WindowState = FormWindowState.Maximized; return; }
                var parts = File.ReadAllText(settingsFile).Trim().Split(',');
                // A file of any other shape leaves the constructor's defaults in place, not
                // maximized.
                if (parts.Length != 5) return;
                // The format is X,Y,Width,Height,maximized, as OnFormClosing writes it. A parse
                // failure lands in the catch, and the defaults stay.
                var bounds = new Rectangle(
                    int.Parse(parts[0], CultureInfo.InvariantCulture),
                    int.Parse(parts[1], CultureInfo.InvariantCulture),
                    int.Parse(parts[2], CultureInfo.InvariantCulture),
                    int.Parse(parts[3], CultureInfo.InvariantCulture));
                // Saved bounds are used only if they overlap some screen's working area and are at
                // least the minimum size. A window saved on a monitor that is no longer present
                // therefore opens centred instead.
                foreach (var screen in Screen.AllScreens)
                {
                    if (screen.WorkingArea.IntersectsWith(bounds) && bounds.Width >= MinimumSize.Width && bounds.Height >= MinimumSize.Height)
                    {
                        StartPosition = FormStartPosition.Manual;
                        Bounds = bounds;
                        break;
                    }
                }
                // The maximized flag applies even when the saved bounds were rejected.
                if (parts[4] == "1") WindowState = FormWindowState.Maximized;
            }
            catch (Exception) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Nothing is saved under the self-test, nor in full screen, where Bounds is the whole
            // screen rather than the window's own rectangle.
            if (selfTest == null && !fullScreen)
            {
                try
                {
                    // A maximized window saves its normal rectangle with the flag set to 1, e.g.
                    // 100,80,1280,760,1.
                    var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    string maximized = WindowState == FormWindowState.Maximized ? "1" : "0";
                    // Creates data.Root in case it does not exist yet. Any write failure is
                    // ignored, and the close goes on.
                    Directory.CreateDirectory(data.Root);
                    File.WriteAllText(settingsFile, string.Join(",",
                        bounds.X, bounds.Y, bounds.Width, bounds.Height, maximized));
                }
                catch (Exception) { }
            }
            if (host != null) Log.Info("close; " + host.Stats.Summary());
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the server client and stops any waiting Google listener along with the
            // form.
            if (disposing) { server.Dispose(); StopGoogle(); }
            base.Dispose(disposing);
        }
    }
}
