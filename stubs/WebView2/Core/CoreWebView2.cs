/*
 * Stand-in for WebView2's CoreWebView2 on this Linux machine, where Windows and the Edge runtime
 * are missing: a plain renderer that runs no JavaScript. Navigate raises NavigationStarting, then
 * requests the document and each file it names through src= or href= (a sound asks for
 * "Range: bytes=0-", as a browser does), then raises NavigationCompleted. A request goes first to
 * WebResourceRequested when a filter matches, and a Response set there answers it. Otherwise
 * https://torrifen.com and www.torrifen.com are fetched from $TORRIFEN_SERVER, anything else
 * fails as offline, and WebResourceResponseReceived shows the answer. Events are raised on the UI
 * thread. The page and the user act through driver lines, read from standard input or handed to
 * DriveAsync: navigate, click, popup, popup-user, download, fullscreen and crash. Each request and
 * each line's outcome is printed on standard output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient();
        static readonly Regex TitlePattern = new Regex("<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex ReferencePattern = new Regex("<(\\w+)\\b[^>]*?\\s(?:src|href)\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
        /// <summary>
        /// The view that standard input drives: the one created last.
        /// </summary>
        static CoreWebView2 driven;

        readonly Control host;
        readonly List<Tuple<Regex, CoreWebView2WebResourceContext, CoreWebView2WebResourceRequestSourceKinds>> filters =
            new List<Tuple<Regex, CoreWebView2WebResourceContext, CoreWebView2WebResourceRequestSourceKinds>>();
        readonly List<string> scripts = new List<string>();
        /// <summary>
        /// The navigation running or done last, which a driver line waits for.
        /// </summary>
        Task navigation = Task.FromResult(0);

        internal CoreWebView2(Control host)
        {
            this.host = host;
            if (Interlocked.Exchange(ref driven, this) == null)
            {
                new Thread(ReadDriverLines) { IsBackground = true }.Start();
            }
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        public void Navigate(string uri) { navigation = NavigateAsync(uri, false); }

        public void Reload() { Navigate(Source); }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            AddWebResourceRequestedFilter(uri, resourceContext, CoreWebView2WebResourceRequestSourceKinds.Document);
        }

        /// <summary>
        /// The uri matches with * standing for any run of characters.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext,
            CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            var pattern = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            filters.Add(Tuple.Create(pattern, resourceContext, requestSourceKinds));
        }

        /// <summary>
        /// Kept but never run: there is no script engine.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult("script-" + scripts.Count);
        }

        /// <summary>
        /// Always gives the string "null" without running anything, whereas WebView2 runs the
        /// script in the page and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        /// <summary>
        /// The control as drawn: its background and the page's title.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // WebView2 captures the rendered web content, but this stub draws the host control
            // through DrawToBitmap, so no page layout or images appear, and the task is already
            // complete when it returns.
            using (var bitmap = new Bitmap(Math.Max(1, host.Width), Math.Max(1, host.Height)))
            {
                host.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        async Task NavigateAsync(string uri, bool userInitiated)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Console.WriteLine("navigation " + uri + " cancelled");
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            Source = uri;
            var document = await RequestAsync(uri, CoreWebView2WebResourceContext.Document);
            var html = document == null ? "" : Encoding.UTF8.GetString(document.Item2);
            var title = TitlePattern.Match(html);
            DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : uri;
            DocumentTitleChanged?.Invoke(this, null);
            foreach (Match reference in ReferencePattern.Matches(html))
            {
                Uri file;
                if (reference.Groups[1].Value.ToLowerInvariant() != "a"
                    && Uri.TryCreate(new Uri(uri), WebUtility.HtmlDecode(reference.Groups[2].Value), out file)
                    && (file.Scheme == Uri.UriSchemeHttps || file.Scheme == Uri.UriSchemeHttp))
                {
                    await RequestAsync(file.AbsoluteUri, ContextOf(file.AbsolutePath));
                }
            }
            var ok = document != null && document.Item1 >= 200 && document.Item1 < 400;
            Console.WriteLine("navigation " + uri + (ok ? " ok" : " failed"));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok,
                document == null ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown));
        }

        static CoreWebView2WebResourceContext ContextOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".js": case ".mjs": return CoreWebView2WebResourceContext.Script;
                case ".css": return CoreWebView2WebResourceContext.Stylesheet;
                case ".png": case ".jpg": case ".jpeg": case ".gif": case ".webp": case ".svg": case ".ico": return CoreWebView2WebResourceContext.Image;
                case ".ogg": case ".mp3": case ".wav": case ".m4a": return CoreWebView2WebResourceContext.Media;
                case ".woff": case ".woff2": case ".ttf": return CoreWebView2WebResourceContext.Font;
                default: return CoreWebView2WebResourceContext.Other;
            }
        }

        /// <summary>
        /// The status and body that answered, or null when the request failed.
        /// </summary>
        async Task<Tuple<int, byte[]>> RequestAsync(string uri, CoreWebView2WebResourceContext context)
        {
            var request = new CoreWebView2WebResourceRequest(uri);
            if (context == CoreWebView2WebResourceContext.Media) request.Headers.SetHeader("Range", "bytes=0-");
            if (filters.Any(f => f.Item1.IsMatch(uri) && (f.Item2 == CoreWebView2WebResourceContext.All || f.Item2 == context)
                && (f.Item3 & CoreWebView2WebResourceRequestSourceKinds.Document) != 0))
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs(request, context);
                WebResourceRequested?.Invoke(this, requested);
                if (requested.Deferral != null) await requested.Deferral.Completed.Task;
                var answer = requested.Response;
                if (answer != null)
                {
                    var body = new MemoryStream();
                    if (answer.Content != null) using (answer.Content) answer.Content.CopyTo(body);
                    Console.WriteLine("request " + uri + " " + answer.StatusCode + " handler");
                    return Tuple.Create(answer.StatusCode, body.ToArray());
                }
            }

            var server = Environment.GetEnvironmentVariable("TORRIFEN_SERVER");
            Uri parsed;
            // WebView2 fetches any address itself. Here, plain http, any other host, or an unset
            // TORRIFEN_SERVER gives null, which NavigateAsync reports as CannotConnect for a
            // document and skips for a file.
            if (string.IsNullOrEmpty(server) || !Uri.TryCreate(uri, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps
                || (parsed.Host != "torrifen.com" && parsed.Host != "www.torrifen.com"))
            {
                Console.WriteLine("request " + uri + " failed: offline");
                return null;
            }
            try
            {
                using (var message = new HttpRequestMessage(HttpMethod.Get, server.TrimEnd('/') + parsed.PathAndQuery))
                {
                    foreach (var header in request.Headers.Values) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    using (var response = await Http.SendAsync(message))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync();
                        var view = new CoreWebView2WebResourceResponseView((int)response.StatusCode, body);
                        foreach (var header in response.Headers.Concat(response.Content.Headers))
                            view.Headers.Values[header.Key] = string.Join(", ", header.Value);
                        Console.WriteLine("request " + uri + " " + view.StatusCode + " network");
                        WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs(request, view));
                        return Tuple.Create(view.StatusCode, body);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("request " + uri + " failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs one driver line on the UI thread once the page in progress has loaded, and
        /// completes when it and the navigation it started have finished.
        /// </summary>
        public async Task DriveAsync(string line)
        {
            await navigation;
            var parts = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            var argument = parts.Length > 1 ? parts[1] : "";
            switch (parts.Length > 0 ? parts[0] : "")
            {
                case "navigate":
                case "click":
                    navigation = NavigateAsync(argument, parts[0] == "click");
                    break;
                case "popup":
                case "popup-user":
                    var popup = new CoreWebView2NewWindowRequestedEventArgs(argument, parts[0] == "popup-user");
                    NewWindowRequested?.Invoke(this, popup);
                    Console.WriteLine(line + ": " + (popup.Handled ? "handled" : "not handled"));
                    break;
                case "download":
                    if (parts.Length < 4) goto default;
                    Download(argument, parts[2], parts[3]);
                    break;
                case "fullscreen":
                    ContainsFullScreenElement = argument == "on";
                    ContainsFullScreenElementChanged?.Invoke(this, null);
                    Console.WriteLine(line + ": done");
                    break;
                case "crash":
                    ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(argument == "browser"
                        ? CoreWebView2ProcessFailedKind.BrowserProcessExited : CoreWebView2ProcessFailedKind.RenderProcessExited));
                    Console.WriteLine(line + ": raised");
                    break;
                default:
                    Console.WriteLine(line + ": not understood");
                    return;
            }
            await navigation;
        }

        void Download(string uri, string name, string file)
        {
            var operation = new CoreWebView2DownloadOperation(uri);
            var starting = new CoreWebView2DownloadStartingEventArgs(operation,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name));
            DownloadStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Console.WriteLine("download " + uri + ": cancelled");
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(starting.ResultFilePath));
                File.WriteAllBytes(starting.ResultFilePath, File.ReadAllBytes(file));
            }
            catch (Exception ex)
            {
                Console.WriteLine("download " + uri + ": interrupted, " + ex.Message);
                operation.Finish(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.FileFailed);
                return;
            }
            Console.WriteLine("download " + uri + ": saved " + starting.ResultFilePath);
            operation.Finish(CoreWebView2DownloadState.Completed, CoreWebView2DownloadInterruptReason.None);
        }

        /// <summary>
        /// Standard input's driver: each line runs on the UI thread of the view created last,
        /// after the one before it has finished.
        /// </summary>
        static void ReadDriverLines()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var view = driven;
                if (line.Trim().Length == 0 || view.host.IsDisposed) continue;
                var done = new TaskCompletionSource<bool>();
                try
                {
                    view.host.BeginInvoke((Action)(async () =>
                    {
                        try { await view.DriveAsync(line); }
                        catch (Exception ex) { Console.WriteLine(line + ": " + ex.Message); }
                        done.TrySetResult(true);
                    }));
                }
                catch (Exception) { continue; }
                done.Task.Wait();
            }
        }
    }
}
