/*
 * Talks to the game's server for the launcher: the live release (version.json), the maintenance
 * flag (maintenance.json), the release's service worker and pages.json, whole files, and the
 * launcher's own update notice (launcher.json). Every call is bounded by its timeout and fails
 * quietly with null, so a slow or missing network never holds up the window. The origin is
 * https://torrifen.com unless TORRIFEN_SERVER names another one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TorriFen
{
    internal sealed class ServerClient : IDisposable
    {
        /// <summary>
        /// One check of the live release, started by StartProbe. Neither task faults: a failed
        /// request gives null.
        /// </summary>
        public sealed class Probe
        {
            public DateTime Started;
            public Task<string> Version;
            public Task<bool?> Maintenance;
        }

        /// <summary>
        /// A launcher newer than this one, and the https address it is downloaded from.
        /// </summary>
        public sealed class LauncherUpdate
        {
            public string Version;
            public string Url;
        }

        readonly string origin;
        readonly HttpClient http = new HttpClient();

        public ServerClient()
        {
            var setting = Environment.GetEnvironmentVariable("TORRIFEN_SERVER");
            origin = string.IsNullOrEmpty(setting) ? "https://torrifen.com" : setting.TrimEnd('/');
        }

        /// <summary>
        /// Returns at once; both requests run side by side, each bounded by timeoutMs.
        /// </summary>
        public Probe StartProbe(int timeoutMs)
        {
            return new Probe
            {
                Started = DateTime.UtcNow,
                Version = GetVersionAsync(timeoutMs),
                Maintenance = GetMaintenanceAsync(timeoutMs),
            };
        }

        async Task<string> GetVersionAsync(int timeoutMs)
        {
            var version = Field(Json(await GetTextAsync("/version.json", timeoutMs)), "version") as string;
            return ReleaseInfo.IsVersion(version) ? version : null;
        }

        async Task<bool?> GetMaintenanceAsync(int timeoutMs)
        {
            var value = Field(Json(await GetTextAsync("/maintenance.json", timeoutMs)), "maintenance");
            return value is bool ? (bool?)value : null;
        }

        public Task<string> GetServiceWorkerAsync(int timeoutMs)
        {
            return GetTextAsync("/sw.js", timeoutMs);
        }

        public Task<string> GetPagesTextAsync(int timeoutMs)
        {
            return GetTextAsync("/pages.json", timeoutMs);
        }

        /// <summary>
        /// The whole body, read within timeoutMs, as a stream positioned at its start.
        /// </summary>
        public async Task<Stream> DownloadAsync(string path, int timeoutMs)
        {
            var body = await GetBytesAsync(path, timeoutMs);
            return body == null ? null : new MemoryStream(body, false);
        }

        /// <summary>
        /// Null unless launcher.json names a version newer than 1.3.0 with an https address.
        /// </summary>
        public async Task<LauncherUpdate> GetLauncherUpdateAsync(int timeoutMs)
        {
            var json = Json(await GetTextAsync("/launcher.json", timeoutMs));
            var version = Field(json, "version") as string;
            var url = Field(json, "url") as string;
            Uri uri;
            if (version == null || AppInfo.CompareVersions(version, "1.3.0") <= 0
                || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }
            return new LauncherUpdate { Version = version, Url = url };
        }

        async Task<string> GetTextAsync(string path, int timeoutMs)
        {
            var body = await GetBytesAsync(path, timeoutMs);
            return body == null ? null : System.Text.Encoding.UTF8.GetString(body);
        }

        async Task<byte[]> GetBytesAsync(string path, int timeoutMs)
        {
            try
            {
                using (var cancel = new CancellationTokenSource(timeoutMs))
                using (var request = new HttpRequestMessage(HttpMethod.Get, origin + path))
                {
                    // Asks every cache on the way for a fresh answer.
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (var response = await http.SendAsync(request, cancel.Token).ConfigureAwait(false))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            return null;
                        }
                        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The JSON object in the text, or null when the text is missing, not an object or not JSON.
        /// </summary>
        static Dictionary<string, object> Json(string text)
        {
            try { return text == null ? null : new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        static object Field(Dictionary<string, object> json, string name)
        {
            object value;
            return json != null && json.TryGetValue(name, out value) ? value : null;
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
