/*
 * Collects a startup timeline and a page check for the launcher's browser view, then saves them as
 * a report. AttachAsync injects a marking script and starts a 100 ms poll. On each tick a probe
 * script runs, its timings are copied into the marks relative to process start, and the run ends
 * once the login panel is visible or the ready event has fired. Finish runs once: it tries a
 * service worker registration, waits for it to settle, adds host cache statistics, writes a
 * screenshot and a JSON report, then closes the form. Fail and the timeout both lead into the same
 * Finish path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TorriFen
{
    // Measures the page instead of trusting it: load marks, a challenge check and the
    // service worker outcome are written to a report with a screenshot, then the form closes.
    sealed class SelfTest
    {
        /// <summary>
        /// Runs before page scripts in every new document. It stores epoch-millisecond times in
        /// window.__vmk for DOM content loaded, for the first time an auth-panel element appears in
        /// the tree, and for the ben-dua:ready event.
        /// </summary>
        const string MarkScript = @"(function(){var w=window.__vmk={};var t=function(){return performance.timeOrigin+performance.now()};document.addEventListener('DOMContentLoaded',function(){w.dcl=t();var seen=function(){if(!w.auth&&document.querySelector('.auth-panel'))w.auth=t()};seen();new MutationObserver(seen).observe(document.documentElement,{childList:true,subtree:true})});addEventListener('ben-dua:ready',function(){w.ready=t()});})();";

        /// <summary>
        /// Returns a JSON string in which missing marks read as 0. An element counts as shown only
        /// if it has layout boxes and is not hidden by display, visibility or zero opacity. The
        /// challenge flag comes from the page title or from known challenge elements.
        /// </summary>
        const string ProbeScript = @"(function(){var w=window.__vmk||{};var a=document.querySelector('.auth-panel');var shown=function(el){if(!el)return false;var s=getComputedStyle(el);return el.getClientRects().length>0&&s.display!=='none'&&s.visibility!=='hidden'&&s.opacity!=='0'};var title=document.title||'';var nav=performance.getEntriesByType('navigation')[0]||{};return JSON.stringify({url:location.href,title:title,origin:performance.timeOrigin,dcl:w.dcl||0,auth:w.auth||0,ready:w.ready||0,authVisible:shown(a),loadingVisible:shown(document.getElementById('loading')),challenge:/just a moment|attention required/i.test(title)||!!document.querySelector('#challenge-form,.cf-turnstile,#challenge-stage,[name=""cf-turnstile-response""]'),resources:performance.getEntriesByType('resource').length,responseEnd:nav.responseEnd||0});})()";

        /// <summary>
        /// Calls register once through the container instance and once through the prototype method
        /// directly. Each outcome is stored in window.__vmkSw as "registered" or "rejected:" plus
        /// the error name, followed by the registration count. The script returns nothing, so
        /// Finish reads the results later.
        /// </summary>
        const string ServiceWorkerCheckScript = @"(function(){var c=navigator.serviceWorker,out=window.__vmkSw={};if(!c){out.none=true;return}var name=function(e){return e&&e.name||String(e)};c.register('/sw.js').then(function(){out.page='registered'},function(e){out.page='rejected:'+name(e)});ServiceWorkerContainer.prototype.register.call(c,'/sw.js').then(function(){out.original='registered'},function(e){out.original='rejected:'+name(e)}).then(function(){return c.getRegistrations()}).then(function(r){out.registrations=r.length})})();";

        readonly Form form;
        readonly Options options;
        /// <summary>
        /// Process start in epoch milliseconds, the base that every mark is measured from.
        /// </summary>
        readonly double processStart;
        CoreWebView2 core;
        GameHost host;
        bool challengeSeen;
        /// <summary>
        /// Set by the first Finish call; it stops further probes and repeated reports.
        /// </summary>
        bool finishing;
        readonly Dictionary<string, object> report = new Dictionary<string, object>();
        readonly Dictionary<string, double> marks = new Dictionary<string, double>();
        /// <summary>
        /// A Windows Forms timer, so ticks and probes run on the UI thread.
        /// </summary>
        readonly Timer poll = new Timer { Interval = 100 };
        readonly Stopwatch clock = Stopwatch.StartNew();

        public SelfTest(Form form, Options options)
        {
            this.form = form;
            this.options = options;
            // For example, a start 1 second after the epoch gives 1000, and a page event at
            // browser time 1850.4 becomes mark 850.
            processStart = Epoch(Process.GetCurrentProcess().StartTime.ToUniversalTime());
            report["mode"] = options.NetworkOnly ? "network" : "launcher";
            report["launcher"] = "1.3.0";
        }

        /// <summary>
        /// The first call for a name wins; later calls with the same name are ignored.
        /// </summary>
        public void Mark(string name) { if (!marks.ContainsKey(name)) marks[name] = Math.Round(Epoch(DateTime.UtcNow) - processStart); }

        /// <summary>
        /// Must be called before the first navigation so the marking script is in place for the
        /// document being measured.
        /// </summary>
        public async Task AttachAsync(CoreWebView2 core, GameHost host)
        {
            this.core = core;
            this.host = host;
            await core.AddScriptToExecuteOnDocumentCreatedAsync(MarkScript);
            core.NavigationStarting += delegate { Mark("navigationStarting"); };
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) { Mark("navigationCompleted"); report["navigationOk"] = e.IsSuccess; };
            // Ticks keep coming while an earlier probe awaits; only the finishing flag stops them
            // from acting after the run ends.
            poll.Tick += async delegate { await ProbeAsync(); };
            poll.Start();
        }

        /// <summary>
        /// Ends the run without a screenshot and keeps the reason in the report.
        /// </summary>
        public void Fail(string reason)
        {
            report["error"] = reason;
            Finish(false);
        }

        async Task ProbeAsync()
        {
            if (finishing || core == null) return;
            // A timeout still finishes normally, with a screenshot, and is flagged as timedOut.
            if (clock.Elapsed.TotalSeconds > options.TimeoutSeconds) { report["timedOut"] = true; Finish(true); return; }
            string json;
            try
            {
                json = await core.ExecuteScriptAsync(ProbeScript);
            }
            catch (Exception) { return; /* page not ready for script yet */ }
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // ExecuteScriptAsync returns the script result as JSON, so the probe's string arrives
            // quoted and is decoded twice: first to the inner string, then to a dictionary.
            string inner = json == null ? null : serializer.Deserialize<string>(json);
            var value = inner == null ? null : serializer.DeserializeObject(inner) as Dictionary<string, object>;
            if (value == null) return;
            // Sticky: once any probe sees a challenge, the report records it even if the challenge
            // later clears.
            if (true.Equals(value["challenge"])) challengeSeen = true;
            report["lastProbe"] = value;
            double auth = Convert.ToDouble(value["auth"]);
            double ready = Convert.ToDouble(value["ready"]);
            double dcl = Convert.ToDouble(value["dcl"]);
            // Unlike Mark, these lines overwrite on every probe, but the page values are fixed
            // once set, so the result stays the same.
            if (dcl > 0) marks["domContentLoaded"] = Math.Round(dcl - processStart);
            // Either signal ends the run; the login panel mark is written only if the observer
            // recorded it.
            if (true.Equals(value["authVisible"]) || ready > 0)
            {
                if (auth > 0) marks["loginPanel"] = Math.Round(auth - processStart);
                if (ready > 0) marks["gameReady"] = Math.Round(ready - processStart);
                Mark("probeSawUi");
                Finish(true);
            }
        }

        /// <summary>
        /// Declared async void, so callers do not wait for it; the form closes at the end whatever
        /// happens inside.
        /// </summary>
        async void Finish(bool screenshot)
        {
            if (finishing) return;
            finishing = true;
            poll.Stop();
            try
            {
                if (core != null)
                {
                    try
                    {
                        await core.ExecuteScriptAsync(ServiceWorkerCheckScript);
                    }
                    catch (Exception) { }
                }
                // Gives both register promises time to settle before their results are read.
                await Task.Delay(2500);
                if (core != null)
                {
                    try
                    {
                        // Yields null when the check script did not run.
                        string json = await core.ExecuteScriptAsync("JSON.stringify(window.__vmkSw||null)");
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        string inner = json == null ? null : serializer.Deserialize<string>(json);
                        report["serviceWorker"] = inner == null ? null : serializer.DeserializeObject(inner);
                    }
                    catch (Exception) { }
                }
                report["marks"] = marks;
                report["challengeSeen"] = challengeSeen;

                if (host != null)
                {
                    HostStats stats = host.Stats;
                    report["release"] = host.ActiveVersion;
                    report["stats"] = new Dictionary<string, object>
                    {
                        { "pagesLocal", stats.PagesLocal }, { "pagesNetwork", stats.PagesNetwork },
                        { "pagesSaved", stats.PagesSaved },
                        { "filesLocal", stats.LocalHits }, { "filesNetwork", stats.NetworkMisses },
                        { "localKB", stats.LocalBytes / 1024 }, { "saved", stats.Saved },
                        { "rejected", stats.SaveRejected },
                        { "backgroundDownloads", stats.WholeDownloads }, { "serviceWorkerBlocked", stats.ServiceWorkerBlocked },
                        { "hitsByKind", stats.HitsByKind }, { "missesByKind", stats.MissesByKind }
                    };
                }

                // With no output folder set, files go into a fixed folder under the temp path.
                string outDir = options.OutDir ?? Path.Combine(Path.GetTempPath(), "torrifen-selftest");
                Directory.CreateDirectory(outDir);
                string scenario = (string)report["mode"];
                // File names carry the mode, so network and launcher runs write separate files
                // side by side.
                if (screenshot && core != null)
                {
                    using (var file = new FileStream(Path.Combine(outDir, "screenshot-" + scenario + ".png"), FileMode.Create))
                        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                }
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(Path.Combine(outDir, "report-" + scenario + ".json"),
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Error("selftest report", ex); }
            // Also runs after a logged error, so the window always closes.
            form.Close();
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, matching performance.timeOrigin in the page.
        /// </summary>
        static double Epoch(DateTime utc)
        {
            return (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
