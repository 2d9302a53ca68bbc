/*
 * Intercepts the embedded browser's requests to the game host and decides, per request, whether to
 * answer from the local AssetStore or let the request reach the network. Attach registers URL
 * filters and two handlers: OnRequest classifies each path with Routing against the current
 * release and serves pages through a deferred, time-bounded decision, while OnResponse saves fresh
 * 200 responses through Capture, CapturePage and DownloadWhole. The state these share is the
 * parsed release, the version of the page in view, and whether the live version probe confirmed
 * that version. EnsureReleaseAsync replaces the release whenever either side sees a new version,
 * and pages reloaded too often are sent to the network for a while.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace TorriFen
{
    /// <summary>
    /// Construct it, then call Attach once; no handler runs before Attach, and the first
    /// EnsureReleaseAsync consumes the parse that the constructor started.
    /// </summary>
    internal sealed class GameHost
    {
        private const int ProbeTimeoutMs = 4000;
        /// <summary>
        /// A page may be served from disk at most this many times within PageLoopWindow, so the
        /// fifth serve inside one window trips the pause.
        /// </summary>
        private const int PageLoopLimit = 4;
        private const int ReleaseFetchTimeoutMs = 6000;
        private const int DownloadTimeoutMs = 120000;
        /// <summary>
        /// Pages larger than 512 KiB are not captured, and CapturePage stops reading as soon as its
        /// buffer passes this size.
        /// </summary>
        private const long MaxPageBytes = 512 * 1024;
        private const long MaxAssetBytes = 96L * 1024 * 1024;
        private static readonly TimeSpan PageLoopWindow = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan PageLoopPause = TimeSpan.FromMinutes(5);
        // An early probe older than this is not reused.
        private static readonly TimeSpan EarlyProbeMaxAge = TimeSpan.FromSeconds(10);
        private const string ServiceWorkerFilter = "https://torrifen.com/sw.js*";
        /// <summary>
        /// These filters are limited to requests made by documents rather than by workers, while
        /// the service worker filter covers every source kind, so its script is caught wherever the
        /// fetch starts.
        /// </summary>
        private static readonly string[] PageFilters =
        {
            "https://torrifen.com/",
            "https://torrifen.com/?den=*",
            "https://torrifen.com/index.html*",
            "https://torrifen.com/auth.html*",
            "https://torrifen.com/mining.html*",
            "https://torrifen.com/race.html*",
            "https://torrifen.com/rooster-yard.html*",
            "https://torrifen.com/assets/*",
            "https://torrifen.com/fonts/*",
        };

        private readonly CoreWebView2 web;
        private readonly CoreWebView2Environment env;
        private readonly AssetStore store;
        private readonly ServerClient server;
        /// <summary>
        /// For each page file, the times of its recent disk serves, oldest first.
        /// </summary>
        private readonly Dictionary<string, Queue<DateTime>> pageServes =
            new Dictionary<string, Queue<DateTime>>(StringComparer.Ordinal);
        /// <summary>
        /// The time until which a page that tripped the loop limit goes to the network.
        /// </summary>
        private readonly Dictionary<string, DateTime> pagePausedUntil =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Paths whose whole download has already started; entries are never removed, so each path
        /// is tried at most once per session.
        /// </summary>
        private readonly HashSet<string> wholeDownloads =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HostStats Stats = new HostStats();

        /// <summary>
        /// Cleared after its first use, so only the first page decision can reuse it.
        /// </summary>
        private ServerClient.Probe earlyProbe;
        private Task<ReleaseInfo> preloadedRelease;
        /// <summary>
        /// Null until the first successful EnsureReleaseAsync, so Routing.Classify can receive
        /// null.
        /// </summary>
        private ReleaseInfo release;
        /// <summary>
        /// Version of the page in view, set by DecidePageAsync and by CapturePage.
        /// </summary>
        private string activeVersion;
        /// <summary>
        /// True only when the latest probe returned a live version; CapturePage resets it when a
        /// page of another release arrives.
        /// </summary>
        private bool activeConfirmed;
        private bool pruned;
        /// <summary>
        /// Raised with true when a page is served from disk and with false when it goes to the
        /// network, which includes timeouts.
        /// </summary>
        public event Action<bool> PageSource;

        public GameHost(CoreWebView2 web, CoreWebView2Environment env, AssetStore store, ServerClient server, ServerClient.Probe earlyProbe)
        {
            this.web = web;
            this.env = env;
            this.store = store;
            this.server = server;
            this.earlyProbe = earlyProbe;

            // Runs only when a live version was stored earlier; the parse runs on a worker thread
            // and yields null if the stored service worker names another version.
            string live = store.LiveVersion();
            if (live != null)
                preloadedRelease = Task.Run(() => Parse(live, store.LoadRelease(live), store.LoadPagesJson(live)));
        }

        public string ActiveVersion { get { return activeVersion; } }

        public void Attach()
        {
            foreach (string filter in PageFilters)
                AddFilter(filter, CoreWebView2WebResourceRequestSourceKinds.Document);
            AddFilter(ServiceWorkerFilter, CoreWebView2WebResourceRequestSourceKinds.All);
            web.WebResourceRequested += OnRequest;
            web.WebResourceResponseReceived += OnResponse;
        }

        /// <summary>
        /// If the overload that takes source kinds throws, the filter is registered without them; a
        /// failure in that second call propagates out of Attach.
        /// </summary>
        private void AddFilter(string uri, CoreWebView2WebResourceRequestSourceKinds kinds)
        {
            try
            {
                web.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All, kinds);
            }
            catch (Exception ex)
            {
                Log.Error("filter " + uri + " (falling back)", ex);
                web.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All);
            }
        }

        private void OnRequest(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                Uri uri;
                // Only absolute HTTPS GET requests to the game host on the default port are
                // handled; everything else is left to the network untouched.
                if (!IsGameUri(e.Request.Uri, out uri) || e.Request.Method != "GET")
                    return;

                string path = uri.AbsolutePath;
                AssetKind kind = Routing.Classify(path, release);
                switch (kind)
                {
                    case AssetKind.Bypass:
                        return;

                    case AssetKind.Page:
                        // Subframe requests go to the network; the response
                        // handler still records fresh copies.
                        if (e.ResourceContext == CoreWebView2WebResourceContext.Document)
                            ServePage(e, path);
                        return;

                    case AssetKind.ServiceWorker:
                        // The service worker's script is answered with a 404.
                        e.Response = env.CreateWebResourceResponse(null, 404, "Not Found",
                            "Content-Type: text/plain\r\nCache-Control: no-store");
                        Stats.ServiceWorkerBlocked++;
                        return;
                }

                // Anything but Hashed is answered locally only while the parsed release matches
                // the page's version, so files of one release are not mixed into a page of
                // another.
                if (kind != AssetKind.Hashed && !ReleaseMatchesPage())
                    return;

                string file = store.FileFor(kind, path, release);
                // A null file means the store maps no file to this path, and a null stream means
                // the copy is absent; both fall through to the network.
                Stream stream = file == null ? null : store.OpenRead(file);
                if (stream == null)
                {
                    Stats.NetworkMisses++;
                    Stats.MissesByKind[(int)kind]++;
                    if (Log.Verbose)
                        Log.Info("network " + kind + " " + path);
                    // Ranged requests never yield a whole body; fetch art
                    // whole in the background.
                    if (kind == AssetKind.Art && e.Request.Headers.Contains("Range"))
                        DownloadWhole(path, file);
                    return;
                }

                Stats.LocalHits++;
                Stats.HitsByKind[(int)kind]++;
                Stats.LocalBytes += stream.Length;
                // The opened stream is handed to the response, with headers derived from the
                // path's MIME type.
                e.Response = env.CreateWebResourceResponse(stream, 200, "OK", Headers(path));
            }
            catch (Exception ex)
            {
                Log.Error("request", ex);
            }
        }

        // The deferral stays open until the page is decided; the wait is
        // bounded so a slow or missing network cannot strand the window.
        private async void ServePage(CoreWebView2WebResourceRequestedEventArgs e, string path)
        {
            // The deferral lets the event handler return while the decision runs; Complete in
            // finally releases the request even after an exception, leaving e.Response unset so
            // the network answers.
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                Task<byte[]> decision = DecidePageAsync(path);
                // If 15 seconds pass first, the decision keeps running but its result is dropped
                // and the page loads from the network; a faulted decision makes Result throw,
                // which the catch turns into a network load.
                Task done = await Task.WhenAny(decision, Task.Delay(15000));
                byte[] page = ReferenceEquals(done, decision) ? decision.Result : null;
                Action<bool> observe = PageSource;
                if (observe != null)
                    observe(page != null);
                if (page != null)
                {
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(page, false), 200, "OK",
                        Headers("/index.html") + "\r\nReferrer-Policy: strict-origin-when-cross-origin");
                    Stats.PagesLocal++;
                    Log.Info("page " + path + " from disk, release " + activeVersion);
                }
                else
                {
                    Stats.PagesNetwork++;
                    Log.Info("page " + path + " from network, release " + (activeVersion ?? "unknown"));
                }
            }
            catch (Exception ex)
            {
                Log.Error("page " + path, ex);
            }
            finally
            {
                deferral.Complete();
            }
        }

        private async Task<byte[]> DecidePageAsync(string path)
        {
            // A probe started early at launch is reused while it is recent.
            ServerClient.Probe probe = earlyProbe != null
                && DateTime.UtcNow - earlyProbe.Started < EarlyProbeMaxAge
                ? earlyProbe : server.StartProbe(ProbeTimeoutMs);
            Task<string> live = probe.Version;
            Task<bool?> maintenance = probe.Maintenance;
            // Cleared so that later navigations start fresh probes.
            earlyProbe = null;
            // Both probe tasks are awaited together; a null version means the manifest check
            // failed.
            await Task.WhenAll(live, maintenance);
            string version = live.Result;
            bool? underMaintenance = maintenance.Result;
            // A failed manifest confirms nothing: scripts must not be frozen
            // on a cached copy of a release that may have changed.
            activeConfirmed = version != null;
            if (version != null)
                store.SetLiveVersion(version);
            else
            {
                version = store.LiveVersion();
                Log.Info("version.json unavailable; last live release " + (version ?? "none"));
            }
            if (version == null)
                return null;
            await EnsureReleaseAsync(version);
            activeVersion = version;
            // Under maintenance the page comes from the network; with no
            // answer, so does it whenever the release was confirmed.
            if (underMaintenance == null ? activeConfirmed : underMaintenance.Value)
                return null;
            byte[] page = store.ReadPage(version, path);
            // IsLooping is reached only when a disk copy exists, so only disk serves count toward
            // the loop limit.
            return page == null || IsLooping(path) ? null : page;
        }

        private bool IsLooping(string path)
        {
            // Counts are kept per Routing.PageFile name rather than per raw path.
            string page = Routing.PageFile(path);
            DateTime now = DateTime.UtcNow;
            DateTime pausedUntil;
            if (pagePausedUntil.TryGetValue(page, out pausedUntil) && now < pausedUntil)
                return true;
            Queue<DateTime> times;
            if (!pageServes.TryGetValue(page, out times))
                pageServes[page] = times = new Queue<DateTime>();
            // With a limit of 4, serves at 0s, 10s, 20s, 30s and 40s leave five entries, so the
            // fifth returns true, clears the queue and pauses the page for five minutes; a serve
            // at 70s would first drop the 0s entry.
            while (times.Count > 0 && now - times.Peek() > PageLoopWindow)
                times.Dequeue();
            times.Enqueue(now);
            if (times.Count <= PageLoopLimit)
                return false;
            times.Clear();
            pagePausedUntil[page] = now + PageLoopPause;
            Log.Info("page " + page + " reloaded " + (PageLoopLimit + 1) + " times in a minute: network for " +
                (int)PageLoopPause.TotalMinutes + " minutes");
            return true;
        }

        private async Task EnsureReleaseAsync(string version)
        {
            // Returns at once when the current release already has this version.
            if (release != null && release.Version == version)
                return;

            // A cold start hands its already-running parse of the local copies
            // to the first request; a release change during the session
            // downloads or reads local copies.
            ReleaseInfo prepared = null;
            if (preloadedRelease != null)
            {
                // The preload is awaited and then dropped even when its version differs, so it is
                // consumed only once.
                ReleaseInfo info = await preloadedRelease;
                preloadedRelease = null;
                if (info != null && info.Version == version)
                    prepared = info;
            }

            if (prepared == null)
            {
                string swFetched = null, pagesFetched = null;
                string sw = store.LoadRelease(version);
                string pages = store.LoadPagesJson(version);
                // Missing local copies are fetched in parallel, and swFetched and pagesFetched
                // keep only what came from the network, so the save step writes back just those.
                Task<string> getSw = sw != null ? Task.FromResult(sw) : server.GetServiceWorkerAsync(ReleaseFetchTimeoutMs);
                Task<string> getPages = pages != null ? Task.FromResult(pages) : server.GetPagesTextAsync(ReleaseFetchTimeoutMs);
                await Task.WhenAll(getSw, getPages);
                if (sw == null) swFetched = getSw.Result;
                if (pages == null) pagesFetched = getPages.Result;
                sw = getSw.Result;
                pages = getPages.Result;
                // Parsing and saving run on a worker thread; nothing is saved unless the service
                // worker parses to this exact version, and pages.json with its pages is saved only
                // when LauncherPages can parse it.
                prepared = await Task.Run(() =>
                {
                    ReleaseInfo info = Parse(version, sw, pages);
                    if (info == null)
                        return null;
                    if (swFetched != null) store.SaveRelease(version, swFetched);
                    LauncherPages lp = LauncherPages.Parse(pages, version);
                    if (lp != null)
                    {
                        if (pagesFetched != null) store.SavePagesJson(version, pagesFetched);
                        int saved = 0;
                        foreach (KeyValuePair<string, string> page in lp.Pages)
                            if (store.SavePage(version, page.Key, System.Text.Encoding.UTF8.GetBytes(page.Value), true))
                                saved++;
                        Interlocked.Add(ref Stats.PagesSaved, saved);
                    }
                    return info;
                });
                if (prepared == null)
                    Log.Info("no file list for release " + version);
            }
            // When nothing parsed, release keeps its previous value, so Classify and
            // ReleaseMatchesPage still see the old release.
            if (prepared != null)
            {
                release = prepared;
                Log.Info("release " + version + ": " + prepared.Art.Count + " hashed files" +
                    (prepared.AllFilesHashed ? " (pages.json)" : " (sw.js only)"));
                // Pruning starts once per session, with the first release prepared, and is not
                // awaited.
                if (!pruned)
                {
                    pruned = true;
                    store.PruneAsync(prepared);
                }
            }
        }

        private static ReleaseInfo Parse(string version, string serviceWorker, string pagesJson)
        {
            // Null when the service worker names a different version, so local copies of another
            // release are never adopted.
            ReleaseInfo info = ReleaseInfo.ParseServiceWorker(serviceWorker);
            if (info == null || info.Version != version)
                return null;
            return info.WithFileHashes(LauncherPages.Parse(pagesJson, version));
        }

        // File hashes are only meaningful for pages whose scripts they describe;
        // a page from another release occasionally slips through.
        private bool ReleaseMatchesPage()
        {
            // False until a release has been parsed, and also after CapturePage switches
            // activeVersion but before the matching release has loaded.
            return release != null && release.Version == activeVersion;
        }

        private void OnResponse(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                Uri uri;
                if (!IsGameUri(e.Request.Uri, out uri) || e.Request.Method != "GET")
                    return;

                string path = uri.AbsolutePath;
                AssetKind kind = Routing.Classify(path, release);
                // Bypassed paths and the service worker script are never saved.
                if (kind == AssetKind.Bypass || kind == AssetKind.ServiceWorker)
                    return;

                if (e.Response.StatusCode != 200)
                {
                    if (Log.Verbose)
                        Log.Info("status " + e.Response.StatusCode + " " + path);
                    return;
                }

                if (kind == AssetKind.Page)
                {
                    // A response without a Content-Type header counts as an empty type, so it is
                    // not captured.
                    string contentType = e.Response.Headers.Contains("Content-Type")
                        ? e.Response.Headers.GetHeader("Content-Type") : "";
                    if (contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                        CapturePage(e.Response.GetContentAsync(), path);
                    return;
                }

                if (kind != AssetKind.Hashed && !ReleaseMatchesPage())
                    return;

                // Only confirmed current releases freeze the versioned scripts.
                if (kind == AssetKind.Versioned && !activeConfirmed)
                    return;

                string file = store.FileFor(kind, path, release);
                // Files already stored or being written are skipped, so parallel responses for one
                // file are saved only once.
                if (file == null || store.Has(file) || store.IsSaving(file))
                    return;

                string hash = null;
                // Only Art carries an expected hash; every other kind is saved with a null hash.
                if (kind == AssetKind.Art)
                    release.Art.TryGetValue(path, out hash);

                Capture(e.Response.GetContentAsync(), file, hash, path);
            }
            catch (Exception ex)
            {
                Log.Error("response", ex);
            }
        }

        // The body may be missing; hashed art is then fetched whole.
        private async void Capture(Task<Stream> content, string file, string hash, string path)
        {
            Stream stream = null;
            try
            {
                // A body fetch that throws is treated the same as a missing body.
                stream = await content;
            }
            catch (Exception ex)
            {
                if (Log.Verbose)
                    Log.Error("body for " + path, ex);
            }

            if (stream == null)
            {
                if (hash != null)
                    DownloadWhole(path, file);
                return;
            }

            // A false result counts as a rejection only when the store still has no copy of the
            // file.
            bool saved = await store.SaveAsync(file, stream, hash, MaxAssetBytes);
            if (saved)
                Interlocked.Increment(ref Stats.Saved);
            else if (!store.Has(file))
            {
                Interlocked.Increment(ref Stats.SaveRejected);
                Log.Info("not kept " + path + (hash == null ? "" : " (expected " + hash + ")"));
            }
        }

        private async void DownloadWhole(string path, string file)
        {
            // wholeDownloads.Add is checked last, so a path is marked only after the other checks
            // pass; once marked, it is never retried, even after a failed download.
            if (file == null || store.Has(file) || store.IsSaving(file) || !wholeDownloads.Add(path))
                return;
            try
            {
                string hash;
                // Only paths with a hash in the release are downloaded, and SaveAsync receives
                // that hash.
                if (!release.Art.TryGetValue(path, out hash))
                    return;
                Stream stream = await server.DownloadAsync(path, DownloadTimeoutMs);
                if (stream != null)
                {
                    bool saved = await store.SaveAsync(file, stream, hash, MaxAssetBytes);
                    if (saved)
                        Interlocked.Increment(ref Stats.WholeDownloads);
                }
            }
            catch (Exception ex)
            {
                Log.Error("download " + path, ex);
            }
        }

        private async void CapturePage(Task<Stream> content, string path)
        {
            try
            {
                byte[] html = null;
                // The copy runs on a worker thread and yields null once it grows past
                // MaxPageBytes; a 600 KiB page, for example, gives null and is not saved.
                using (Stream stream = await content)
                    if (stream != null)
                        html = await Task.Run(() =>
                        {
                            using (MemoryStream memory = new MemoryStream())
                            {
                                byte[] buf = new byte[16384];
                                int read;
                                while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                                {
                                    memory.Write(buf, 0, read);
                                    if (memory.Length > MaxPageBytes)
                                        return null;
                                }
                                return memory.ToArray();
                            }
                        });
                // A page whose HTML names no release version is not saved and changes no state.
                string version = html == null ? null : ReleaseInfo.PageVersion(System.Text.Encoding.UTF8.GetString(html));
                if (version == null)
                    return;
                if (await Task.Run(() => store.SavePage(version, path, html, false)))
                    Interlocked.Increment(ref Stats.PagesSaved);
                // A page of a new release makes that version active but unconfirmed, so versioned
                // scripts are not frozen until a probe confirms the version.
                if (version != activeVersion)
                {
                    activeVersion = version;
                    activeConfirmed = false;
                    await EnsureReleaseAsync(version);
                }
            }
            catch (Exception ex)
            {
                Log.Error("capture " + path, ex);
            }
        }

        private static bool IsGameUri(string text, out Uri uri)
        {
            // The host is matched case-insensitively, and a URL with a non-default port or a
            // scheme other than HTTPS is rejected.
            return Uri.TryCreate(text, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.Host, "torrifen.com", StringComparison.OrdinalIgnoreCase)
                && uri.IsDefaultPort;
        }

        private static string Headers(string path)
        {
            // Cache-Control no-store keeps the browser from holding its own cached copy of local
            // answers, and nosniff makes it trust the given content type.
            return "Content-Type: " + Routing.MimeType(path)
                + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff";
        }
    }
}
