/*
 * What the tests share: one UI thread with a message loop for every form (Mono's Windows Forms
 * runs its loop on one thread), per-user folders moved into a temporary home, and an HTTP
 * listener of the tests' own on 127.0.0.1 that TORRIFEN_SERVER points at, serving the files of
 * the game-server stand-in (stubs/server). GameForm is opened the way Program.Run joins it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorriFen.Tests
{
    static class Ui
    {
        /// <summary>
        /// A fresh folder made when the class first initialises; the per-user folders below are
        /// moved into it.
        /// </summary>
        public static readonly string Home = Temp();
        /// <summary>
        /// Four levels up from the test output folder to stubs/server.
        /// </summary>
        public static readonly string ServerFiles = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/server"));
        public static readonly TestServer Server;
        /// <summary>
        /// Created on the loop thread, so Invoke on it runs work there.
        /// </summary>
        static readonly Control marshal;

        static Ui()
        {
            // The static constructor runs before the first use of Ui, so these are set before any
            // test reads per-user folders; only Desktop is created here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(Home, "Desktop")).FullName);
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(Home, "Pictures"));
            Server = new TestServer(ServerFiles);
            Environment.SetEnvironmentVariable("TORRIFEN_SERVER", Server.Origin);
            // The loop's thread touches no static field of this class while this constructor runs.
            var created = new TaskCompletionSource<Control>();
            var thread = new Thread(() =>
            {
                // CreateControl makes the window handle now, which Invoke needs; Invoke calls made
                // before Application.Run starts wait in the queue.
                var control = new Control();
                control.CreateControl();
                created.SetResult(control);
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms needs an STA thread, and a background thread does not keep the test
            // process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks the constructor until the control exists.
            marshal = created.Task.Result;
        }

        public static string Temp()
        {
            // A new GUID per call, so no two callers share a folder.
            var dir = Path.Combine(Path.GetTempPath(), "torrifen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Invoke blocks the caller until the work ends on the loop thread, and an exception thrown
        /// there reaches the caller.
        /// </summary>
        public static T Run<T>(Func<T> work) { return (T)marshal.Invoke(work); }

        public static void Run(Action work) { marshal.Invoke(work); }

        public static void Until(Func<bool> done, int seconds = 30)
        {
            // Polls every 50 ms and throws TimeoutException once the deadline passes with done
            // still false.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        /// <summary>Opens the game window on a data folder as Program.Run does.</summary>
        public static GameForm Open(string dataDir, params string[] args)
        {
            // The --data pair goes after the caller's arguments; logging and the loader are set up
            // before the form is built and shown on the loop thread.
            var options = Options.Parse(args.Concat(new[] { "--data", dataDir }).ToArray());
            var paths = new DataPaths(options.DataDir);
            Log.Open(paths.Logs);
            Log.Verbose = options.SelfTest;
            var loaderDir = EmbeddedAssemblies.ExtractLoader(paths.Bin);
            return Run(() => { var form = new GameForm(options, paths, loaderDir); form.Show(); return form; });
        }

        public static CoreWebView2 Core(GameForm form)
        {
            CoreWebView2 core = null;
            // CoreWebView2 is polled, each read on the loop thread, until it is non-null; Single
            // throws unless the form holds exactly one WebView2.
            Until(() => (core = Run(() => form.Controls.OfType<WebView2>().Single().CoreWebView2)) != null);
            return core;
        }

        /// <summary>One line of the stand-in's driver, as the page or the user acts.</summary>
        public static void Drive(CoreWebView2 core, string line)
        {
            // The task starts on the loop thread but is waited on here, leaving the loop free to
            // run it; the line is the failure message after 30 seconds.
            Assert.True(Run(() => core.DriveAsync(line)).Wait(30000), line);
        }

        public static void Close(GameForm form)
        {
            Run(() => form.Close());
        }

        public static string LogText(string dataDir)
        {
            var file = Path.Combine(dataDir, "logs", "launcher.log");
            // An empty string stands for a log not yet written.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }

    /// <summary>
    /// Serves a folder's files, or a fixed answer for a path, on a free port of 127.0.0.1.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        public readonly string Origin;
        /// <summary>
        /// Fixed status and body per path, checked before files; tests change it under its lock,
        /// which Answer also takes.
        /// </summary>
        public readonly Dictionary<string, Tuple<int, string>> Answers = new Dictionary<string, Tuple<int, string>>();
        /// <summary>
        /// Every path asked for, added under its own lock.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public TestServer(string folder)
        {
            this.folder = folder;
            // Port 0 lets the system pick a free port, whose number is kept for the HttpListener
            // once the probe stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Origin + "/");
            listener.Start();
            new Thread(() =>
            {
                // Each request is answered on the thread pool; the loop ends when GetContext
                // throws after Dispose closes the listener.
                try { while (true) { var context = listener.GetContext(); Task.Run(() => Answer(context)); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            lock (Requests) Requests.Add(path);
            var status = 404;
            var body = new byte[0];
            Tuple<int, string> answer;
            // "/" serves index.html; with no folder only fixed answers exist and everything else
            // is 404.
            var file = folder == null ? null : Path.Combine(folder, path == "/" ? "index.html" : path.TrimStart('/'));
            lock (Answers) Answers.TryGetValue(path, out answer);
            if (answer != null)
            {
                status = answer.Item1;
                body = System.Text.Encoding.UTF8.GetBytes(answer.Item2);
            }
            else if (file != null && File.Exists(file))
            {
                status = 200;
                body = File.ReadAllBytes(file);
            }
            context.Response.StatusCode = status;
            // The type comes from Routing.MimeType with "/" typed as index.html; a 404 sends an
            // empty body of length 0.
            context.Response.ContentType = Routing.MimeType(path == "/" ? "/index.html" : path);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }
}
