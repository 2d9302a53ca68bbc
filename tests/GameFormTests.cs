/*
 * The game window's jobs, each through GameForm as Program.Run joins it, with the WebView2
 * stand-in's driver standing in for the page and the user, and the tests' listener for the game's
 * server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace TorriFen.Tests
{
    public class GameFormTests
    {
        const string Challenge = "abcdefghijabcdefghijabcdefghijabcdefghij123";

        /// <summary>
        /// Opens the window with the caller's arguments plus a one-unit timeout and an out folder
        /// inside the data folder. It waits for the self-test run to dispose the form by itself,
        /// then parses out/report-&lt;mode&gt;.json. For example, mode "launcher" reads
        /// out/report-launcher.json.
        /// </summary>
        static Dictionary<string, object> SelfTest(string data, string mode, params string[] args)
        {
            var outDir = Path.Combine(data, "out");
            var form = Ui.Open(data, args.Concat(new[] { "--selftest", "--out", outDir, "--timeout", "1" }).ToArray());
            // The form is polled on the UI thread through Ui.Run, since IsDisposed is read from a
            // form that thread owns.
            Ui.Until(() => Ui.Run(() => form.IsDisposed), 60);
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object>, so nested
            // parts such as "stats" and "marks" are cast the same way. Small JSON numbers come
            // back as int, which is why the stats are compared with int literals.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(outDir, "report-" + mode + ".json")));
        }

        [Fact]
        public void SelfTestReportsTakesAScreenshotAndCloses()
        {
            var data = Ui.Temp();
            var report = SelfTest(data, "launcher");
            Assert.Equal(true, report["navigationOk"]);
            // The one-unit --timeout ends the run, so a successful self-test reports both
            // navigationOk and timedOut.
            Assert.Equal(true, report["timedOut"]);
            Assert.Equal("ben-dua-5e1f0a2c9b7d", report["release"]);
            Assert.Contains("navigationCompleted", ((Dictionary<string, object>)report["marks"]).Keys);
            var png = File.ReadAllBytes(Path.Combine(data, "out", "screenshot-launcher.png"));
            // A PNG file always starts with the byte 0x89 followed by the letters PNG, so the
            // first four bytes show that the screenshot is a real PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        }

        [Fact]
        public void NetworkModeLeavesEveryRequestToTheServer()
        {
            var data = Ui.Temp();
            // The request list is read under its own lock because the listener shares it; only
            // requests for /index.html are counted.
            Func<int> pagesAsked = () => { lock (Ui.Server.Requests) return Ui.Server.Requests.Count(r => r == "/index.html"); };
            var before = pagesAsked();
            var form = Ui.Open(data, "--network");
            Ui.Drive(Ui.Core(form), "navigate https://torrifen.com/index.html");
            Assert.Equal(before + 2, pagesAsked());
            Assert.DoesNotContain("release", Ui.LogText(data));
            Ui.Close(form);
        }

        [Fact]
        public void SecondRunServesTheStartPageFromDiskAndTheFilesLocally()
        {
            var data = Ui.Temp();
            // The first self-test run in an empty data folder saves 2 pages and fetches 4 files
            // from the server.
            var first = (Dictionary<string, object>)SelfTest(data, "launcher")["stats"];
            Assert.Equal(2, first["pagesSaved"]);
            Assert.Equal(4, first["filesNetwork"]);
            // The second run reuses the same data folder. It is expected to read 1 page from disk
            // and all 4 files locally, with 0 from the network.
            var second = SelfTest(data, "launcher");
            var stats = (Dictionary<string, object>)second["stats"];
            Assert.Equal("ben-dua-5e1f0a2c9b7d", second["release"]);
            Assert.Equal(1, stats["pagesLocal"]);
            Assert.Equal(4, stats["filesLocal"]);
            Assert.Equal(0, stats["filesNetwork"]);
            Assert.Contains("page /index.html from disk", Ui.LogText(data));
        }

        [Fact]
        public void AFailedStartIsReportedWithoutADialog()
        {
            var data = Ui.Temp();
            // These options are built without the extra arguments Ui.Open adds, so the report goes
            // straight into the data folder. The form is built directly, and the WebView2 start is
            // expected to fail on WebView2Loader.dll.
            var options = Options.Parse(new[] { "--selftest", "--out", data, "--data", data });
            var form = Ui.Run(() => { var f = new GameForm(options, new DataPaths(data), Ui.Temp()); f.Show(); return f; });
            // The failed start has to close the form by itself, because no dialog waits for an
            // answer.
            Ui.Until(() => Ui.Run(() => form.IsDisposed), 30);
            var report = File.ReadAllText(Path.Combine(data, "report-launcher.json"));
            Assert.Contains("\"error\":\"webview2-start: WebView2Loader.dll", report);
            // After a failed start a report is written but no screenshot.
            Assert.False(File.Exists(Path.Combine(data, "screenshot-launcher.png")));
        }

        [Fact]
        public void WindowLoadsTheStartPageAndReopensWherePlacementWasSaved()
        {
            var data = Ui.Temp();
            var form = Ui.Open(data, "--network");
            // Leaves full screen before closing, so the placement written to window.txt comes from
            // a sizable window.
            Ui.Drive(Ui.Core(form), "fullscreen off");
            Assert.Equal("https://torrifen.com/index.html", Ui.Run(() => Ui.Core(form).Source));
            Ui.Close(form);
            // Maximizing needs a window manager, which Xvfb alone doesn't run, so only the shape is checked.
            Assert.Matches("^-?\\d+,-?\\d+,\\d+,\\d+,[01]$", File.ReadAllText(Path.Combine(data, "window.txt")));
            // Writes a known placement, so the reopened window must have bounds 100,80,900,600
            // and, because the flag is 0, the Normal state.
            File.WriteAllText(Path.Combine(data, "window.txt"), "100,80,900,600,0");
            form = Ui.Open(data, "--network");
            Assert.Equal(new Rectangle(100, 80, 900, 600), Ui.Run(() => form.Bounds));
            Assert.Equal(FormWindowState.Normal, Ui.Run(() => form.WindowState));
            Ui.Close(form);
        }

        [Fact]
        public void UpdateNoticeFollowsTheFirstPage()
        {
            var form = Ui.Open(Ui.Temp(), "--network");
            // The notice shows up only after the first page, so the test waits for a Panel before
            // reading its single Label.
            Ui.Until(() => Ui.Run(() => form.Controls.OfType<Panel>().Any()));
            var text = Ui.Run(() => form.Controls.OfType<Panel>().Single().Controls.OfType<Label>().Single().Text);
            Assert.Contains("1.4.0", text);
            Ui.Close(form);
        }

        [Fact]
        public void GuardKeepsGamePagesAndHandsOnlyUserStartedLinksOutAtMostOnePerTwoSeconds()
        {
            var form = Ui.Open(Ui.Temp(), "--network");
            var core = Ui.Core(form);
            var cancelled = new Dictionary<string, bool>();
            // Records the Cancel value each navigation ends with, keyed by URI. A later navigation
            // to the same URI overwrites its entry.
            Ui.Run(() => core.NavigationStarting += (s, e) => cancelled[e.Uri] = e.Cancel);
            // The private lastExternalOpen field is read by reflection. DateTime.MinValue means no
            // link has been handed out yet.
            var field = typeof(GameForm).GetField("lastExternalOpen", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<DateTime> lastOpen = () => Ui.Run(() => (DateTime)field.GetValue(form));

            // A page on the www host of the game's domain stays in the window and is not
            // cancelled.
            Ui.Drive(core, "navigate https://www.torrifen.com/auth.html");
            Assert.False(cancelled["https://www.torrifen.com/auth.html"]);
            // A navigation to another site is cancelled. It is not user-started, so it is not
            // opened outside either, and the timestamp stays at MinValue.
            Ui.Drive(core, "navigate https://example.org/");
            Assert.True(cancelled["https://example.org/"]);
            Assert.Equal(DateTime.MinValue, lastOpen());
            // A user click on a game-domain link that is not a game page is cancelled and opened
            // outside, which sets the timestamp.
            Ui.Drive(core, "click http://torrifen.com/news");
            Assert.True(cancelled["http://torrifen.com/news"]);
            var opened = lastOpen();
            Assert.NotEqual(DateTime.MinValue, opened);
            // A second click inside the two-second gap is not opened, so the timestamp does not
            // change.
            Ui.Drive(core, "click https://example.org/again");
            Assert.Equal(opened, lastOpen());

            // Waits 2.1 seconds, just past the gap, so a user-started link could be opened again.
            System.Threading.Thread.Sleep(2100);
            // A popup the user did not start is never handed out, even after the gap.
            Ui.Drive(core, "popup https://example.org/popup");
            Assert.Equal(opened, lastOpen());
            Ui.Drive(core, "popup-user https://example.org/popup");
            Assert.NotEqual(opened, lastOpen());
            Ui.Close(form);
        }

        [Fact]
        public void GoogleSignInReturnsThroughTheLoopbackIntoTheWindow()
        {
            var data = Ui.Temp();
            var form = Ui.Open(data, "--network");
            var core = Ui.Core(form);
            var started = new List<string>();
            Ui.Run(() => core.NavigationStarting += (s, e) => { if (!e.Cancel) started.Add(e.Uri); });
            Ui.Drive(core, "click https://torrifen.com/auth/v1/authorize?provider=google&code_challenge=" + Challenge + "&code_challenge_method=s256");
            var port = Regex.Match(Ui.LogText(data), @"waiting on 127\.0\.0\.1:(\d+)").Groups[1].Value;
            // Plays the browser coming back to the loopback with a code. The reply page must
            // mention Google, and the window must then load auth.html carrying the same code as
            // google_code.
            var page = new WebClient().DownloadString("http://127.0.0.1:" + port + "/google-login?code=abcdefgh1234");
            Assert.Contains("Google", page);
            Ui.Until(() => Ui.Run(() => started.Contains("https://torrifen.com/auth.html?google_code=abcdefgh1234")));
            Assert.Contains("google: back with a code", Ui.LogText(data));
            Ui.Close(form);
        }

        [Fact]
        public void PhotosFromTheGameAreSavedUnderPicturesAndOthersRefused()
        {
            var form = Ui.Open(Ui.Temp(), "--network");
            var core = Ui.Core(form);
            var photo = Path.Combine(Ui.ServerFiles, "assets", "hero.png");
            // Both blob downloads from the game's origin with the same name are kept, and the
            // second gets " (2)" before its extension.
            Ui.Drive(core, "download blob:https://torrifen.com/1 torrifen-20261215-101010.png " + photo);
            Ui.Drive(core, "download blob:https://torrifen.com/2 torrifen-20261215-101010.png " + photo);
            // A blob from another origin, a name without the torrifen- prefix, and a plain https
            // download are each refused.
            Ui.Drive(core, "download blob:https://example.org/3 torrifen-20261215-101011.png " + photo);
            Ui.Drive(core, "download blob:https://torrifen.com/4 photo.png " + photo);
            Ui.Drive(core, "download https://torrifen.com/5 torrifen-20261215-101012.png " + photo);
            var saved = Directory.GetFiles(GameForm.PhotoDir).Select(Path.GetFileName).OrderBy(n => n);
            Assert.Equal(new[] { "torrifen-20261215-101010 (2).png", "torrifen-20261215-101010.png" }, saved);
            // The saved photo has the same length as the source file.
            Assert.Equal(new FileInfo(photo).Length, new FileInfo(Path.Combine(GameForm.PhotoDir, "torrifen-20261215-101010.png")).Length);
            Ui.Close(form);
        }

        [Fact]
        public void RenderCrashesReloadTwiceInFiveMinutesButNotAThirdTime()
        {
            var form = Ui.Open(Ui.Temp(), "--network");
            var core = Ui.Core(form);
            var reloads = 0;
            // Counts every navigation start. Three quick render crashes must give two reloads, and
            // the third crash must not reload.
            Ui.Run(() => core.NavigationStarting += (s, e) => reloads++);
            Ui.Drive(core, "crash render");
            Ui.Drive(core, "crash render");
            Ui.Drive(core, "crash render");
            Assert.Equal(2, Ui.Run(() => reloads));
            Ui.Close(form);
        }

        [Fact]
        public void FullScreenCoversTheScreenAndGivesBackBoundsAndState()
        {
            var form = Ui.Open(Ui.Temp(), "--network");
            var core = Ui.Core(form);
            var normal = new Rectangle(50, 40, 800, 500);
            // Sets a known normal placement first, so the test can check that leaving full screen
            // gives it back.
            Ui.Run(() => { form.WindowState = FormWindowState.Normal; form.Bounds = normal; });
            Ui.Drive(core, "fullscreen on");
            Assert.Equal(FormBorderStyle.None, Ui.Run(() => form.FormBorderStyle));
            // Full screen removes the border and sets the bounds to those of the screen the form
            // is on.
            Assert.Equal(Ui.Run(() => Screen.FromControl(form).Bounds), Ui.Run(() => form.Bounds));
            Ui.Drive(core, "fullscreen off");
            Assert.Equal(FormBorderStyle.Sizable, Ui.Run(() => form.FormBorderStyle));
            Assert.Equal(normal, Ui.Run(() => form.Bounds));
            Assert.Equal(FormWindowState.Normal, Ui.Run(() => form.WindowState));
            Ui.Close(form);
        }
    }
}
