/*
 * The rules the jobs rest on: switches, version order, the instance mutex, routing, the release's
 * file lists, the Google sign-in's checks and the loopback receiver's answers, and the embedded
 * WebView2 assemblies.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace TorriFen.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The first parse expects every flag set whatever their order, the non-numeric timeout
        /// dropped for the default 90, and a trailing --data with no value after it leaving DataDir
        /// null.
        /// </summary>
        [Fact]
        public void OptionsTakeFlagsInAnyOrderAndKeepDefaultsForBadValues()
        {
            var options = Options.Parse(new[] { "--network", "--timeout", "abc", "--devtools", "--selftest", "--data" });
            Assert.True(options.NetworkOnly && options.DevTools && options.SelfTest && options.NoInstall);
            Assert.Equal(90, options.TimeoutSeconds);
            Assert.Null(options.DataDir);
            // Zero counts as a bad timeout too and falls back to 90, while 7 is kept even with
            // another flag after it.
            Assert.Equal(90, Options.Parse(new[] { "--timeout", "0" }).TimeoutSeconds);
            Assert.Equal(7, Options.Parse(new[] { "--timeout", "7", "--restarted" }).TimeoutSeconds);
            // A bad value is still consumed, so "--devtools" after it is read as a flag.
            Assert.True(Options.Parse(new[] { "--timeout", "x", "--devtools" }).DevTools);
            // The token after --timeout is taken as its value even when it is itself a flag, so
            // DevTools stays false.
            Assert.False(Options.Parse(new[] { "--timeout", "--devtools" }).DevTools);
            // --restarted on its own is enough for NoInstall.
            Assert.True(Options.Parse(new[] { "--restarted" }).NoInstall);
        }

        /// <summary>
        /// Parts compare as integers from the left: 1.10 beats 1.9 since 10 &gt; 9, 1.3.9 loses to
        /// 1.4 on the second part before the third is reached, and 1.3 equals 1.3.0 because the
        /// absent part counts as 0.
        /// </summary>
        [Fact]
        public void VersionsCompareByNumberWithMissingPartsAsZero()
        {
            Assert.True(AppInfo.CompareVersions("1.4.0", "1.3.0") > 0);
            Assert.True(AppInfo.CompareVersions("1.3.9", "1.4") < 0);
            Assert.True(AppInfo.CompareVersions("1.10", "1.9") > 0);
            Assert.Equal(0, AppInfo.CompareVersions("1.3", "1.3.0"));
        }

        [Fact]
        public void MutexNameIsOnePerDataRootIgnoringCase()
        {
            // Expected form: Local\ plus a prefix, a dash and 16 uppercase hex digits from the
            // data root; the same root in another case gives the same name, another root another
            // name.
            var name = Program.MutexName(@"C:\Users\An\TorriFen");
            Assert.Matches(@"^Local\\TorriFen-[0-9A-F]{16}$", name);
            Assert.Equal(name, Program.MutexName(@"c:\users\an\torrifen"));
            Assert.NotEqual(name, Program.MutexName(@"C:\Users\Binh\TorriFen"));
            // A second argument replaces the default TorriFen prefix.
            Assert.StartsWith(@"Local\FenveLia-", Program.MutexName(@"C:\Users\An\TorriFen", "FenveLia"));
        }

        static ReleaseInfo Release()
        {
            return ReleaseInfo.ParseServiceWorker(File.ReadAllText(Path.Combine(Ui.ServerFiles, "sw.js")));
        }

        [Fact]
        public void ClassifyChecksInItsOrder()
        {
            var release = Release();
            // Expected in turn: the service worker and the root page by path, an asset name with a
            // space as Bypass, a listed art file as Art, a hashed bundle name as Hashed even with
            // no release, and a plain asset as Versioned only when a release is given.
            Assert.Equal(AssetKind.ServiceWorker, Routing.Classify("/sw.js", release));
            Assert.Equal(AssetKind.Page, Routing.Classify("/", release));
            Assert.Equal(AssetKind.Bypass, Routing.Classify("/assets/a b.png", release));
            Assert.Equal(AssetKind.Art, Routing.Classify("/assets/hero.png", release));
            Assert.Equal(AssetKind.Hashed, Routing.Classify("/assets/index-Q7mK2xPa.js", null));
            Assert.Equal(AssetKind.Versioned, Routing.Classify("/assets/style.css", release));
            Assert.Equal(AssetKind.Bypass, Routing.Classify("/assets/style.css", null));
            // Paths outside the asset folders are Bypass.
            Assert.Equal(AssetKind.Bypass, Routing.Classify("/api/login", release));
        }

        [Fact]
        public void SafeAssetPathsStayUnderAssetsAndFonts()
        {
            // Fonts count as well as assets, and '@' and several dots in a name are allowed.
            Assert.True(Routing.IsSafeAssetPath("/fonts/be-vietnam@2x.woff2"));
            // Refused in turn: an empty name, a '..' segment, a segment ending in a dot, a Windows
            // reserved device name even with extensions, a percent-escaped slash and a
            // 240-character name.
            Assert.False(Routing.IsSafeAssetPath("/assets/"));
            Assert.False(Routing.IsSafeAssetPath("/assets/../sw.js"));
            Assert.False(Routing.IsSafeAssetPath("/assets/x./a.js"));
            Assert.False(Routing.IsSafeAssetPath("/assets/nul.tar.gz"));
            Assert.False(Routing.IsSafeAssetPath("/assets/a%2f.js"));
            Assert.False(Routing.IsSafeAssetPath("/assets/" + new string('a', 240)));
        }

        [Fact]
        public void ServiceWorkerParsesWholeOrNotAtAll()
        {
            var release = Release();
            Assert.Equal("ben-dua-5e1f0a2c9b7d", release.Version);
            Assert.Contains("/assets/index-Q7mK2xPa.js", release.Files);
            Assert.Equal(2, release.Art.Count);
            const string cache = "CACHE=\"ben-dua-0123456789ab\";";
            // A ']' inside a quoted path does not end the FILES list, and a 24-character lowercase
            // art hash is accepted.
            Assert.NotNull(ReleaseInfo.ParseServiceWorker(cache + "FILES=[\"/a]\"];ART={\"/x\":\"" + new string('a', 24) + "\"}"));
            // Each following case spoils one part and the whole result is null: an empty ART map,
            // a path without a leading slash, a short uppercase art hash, and a CACHE name with
            // text before it.
            Assert.Null(ReleaseInfo.ParseServiceWorker(cache + "FILES=[];ART={}"));
            Assert.Null(ReleaseInfo.ParseServiceWorker(cache + "FILES=[\"a\"];ART={\"/x\":\"" + new string('a', 24) + "\"}"));
            Assert.Null(ReleaseInfo.ParseServiceWorker(cache + "FILES=[];ART={\"/x\":\"ABC\"}"));
            Assert.Null(ReleaseInfo.ParseServiceWorker("MY_CACHE=\"ben-dua-0123456789ab\";FILES=[];ART={\"/x\":\"" + new string('a', 24) + "\"}"));
        }

        [Fact]
        public void PagesJsonMergesFileHashesWithServiceWorkerArtWinning()
        {
            var release = Release();
            var json = "{\"version\":\"ben-dua-5e1f0a2c9b7d\",\"pages\":{\"/\":\"<p>\",\"/api\":\"x\",\"/race.html\":1},"
                + "\"files\":{\"/assets/hero.png\":\"" + new string('b', 24) + "\",\"/fonts/f.woff2\":\"" + new string('c', 24)
                + "\",\"/etc/passwd\":\"" + new string('d', 24) + "\",\"/fonts/g.woff2\":\"short\"}}";
            var pages = LauncherPages.Parse(json, release.Version);
            // Only the root page survives, stored as /index.html; the /api page and the numeric
            // value are dropped, and only /assets or /fonts files with a 24-character hash are
            // kept.
            Assert.Equal(new[] { "/index.html" }, pages.Pages.Keys);
            Assert.Equal(new[] { "/assets/hero.png", "/fonts/f.woff2" }, pages.Files.Keys);
            // A version other than the release's, or malformed JSON, gives null rather than part
            // of a result.
            Assert.Null(LauncherPages.Parse(json, "ben-dua-000000000000"));
            Assert.Null(LauncherPages.Parse("{", release.Version));

            // The sw.js hash for hero.png is kept over the 'b' hash from the pages file, while the
            // font gains its hash from the pages file.
            var merged = release.WithFileHashes(pages);
            Assert.True(merged.AllFilesHashed);
            Assert.Equal(release.Art["/assets/hero.png"], merged.Art["/assets/hero.png"]);
            Assert.Equal(new string('c', 24), merged.Art["/fonts/f.woff2"]);
            // With no pages the same instance comes back.
            Assert.Same(release, release.WithFileHashes(null));
        }

        [Fact]
        public void GoogleSignInAcceptsOnlyAGooglePkceRequestAndPassesOnOneResult()
        {
            var challenge = new string('a', 43);
            Func<string, string> rebuild = url => GoogleLogin.Rebuild(new Uri(url), "http://127.0.0.1:9/google-login");
            // The accepted URL has its host lower-cased, prompt=select_account added, challenge
            // and method kept, and redirect_to replaced by the percent-encoded loopback address
            // given to Rebuild.
            Assert.Equal("https://www.torrifen.com/auth/v1/authorize?provider=google&prompt=select_account&code_challenge=" + challenge
                + "&code_challenge_method=s256&redirect_to=http%3A%2F%2F127.0.0.1%3A9%2Fgoogle-login",
                rebuild("https://WWW.torrifen.com/auth/v1/authorize?provider=google&code_challenge=" + challenge + "&code_challenge_method=s256&redirect_to=https://evil.example"));
            // Each of these gives null: another provider, the plain method, a challenge shorter
            // than 43 characters, another host, and an explicit port.
            Assert.Null(rebuild("https://torrifen.com/auth/v1/authorize?provider=github&code_challenge=" + challenge + "&code_challenge_method=s256"));
            Assert.Null(rebuild("https://torrifen.com/auth/v1/authorize?provider=google&code_challenge=" + challenge + "&code_challenge_method=plain"));
            Assert.Null(rebuild("https://torrifen.com/auth/v1/authorize?provider=google&code_challenge=short&code_challenge_method=s256"));
            Assert.Null(rebuild("https://evil.example/auth/v1/authorize?provider=google&code_challenge=" + challenge + "&code_challenge_method=s256"));
            Assert.Null(rebuild("https://torrifen.com:8443/auth/v1/authorize?provider=google&code_challenge=" + challenge + "&code_challenge_method=s256"));

            // A valid code wins over an error and is passed on as google_code.
            Assert.Equal("google_code=abcdefgh", GoogleLogin.ReturnQuery("error=x&code=abcdefgh"));
            // The two-character code is too short, so the error is passed on instead.
            Assert.Equal("google_error=x", GoogleLogin.ReturnQuery("code=ab&error=x"));
            // An error with characters outside the accepted set becomes server_error, as does a
            // lone short code; an empty query gives null.
            Assert.Equal("google_error=server_error", GoogleLogin.ReturnQuery("error=<script>"));
            Assert.Equal("google_error=server_error", GoogleLogin.ReturnQuery("code=ab"));
            Assert.Null(GoogleLogin.ReturnQuery(""));
        }

        static string Ask(int port, string request)
        {
            // The request is written raw and only the answer's status line is read before the
            // connection is disposed.
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                var bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream).ReadLine();
            }
        }

        [Fact]
        public void LoopbackReceiverRefusesAnotherHostAndAnotherPath()
        {
            string result = null;
            // The callback records any result, so a null at the end shows no request was passed
            // on.
            using (var receiver = new LoopbackReceiver(r => result = r))
            {
                receiver.Start(TimeSpan.FromMinutes(1));
                var host = "Host: 127.0.0.1:" + receiver.Port + "\r\n\r\n";
                // A wrong Host header and a POST both get 400, and the right host with a wrong
                // path gets 404.
                Assert.Equal("HTTP/1.1 400 Bad Request", Ask(receiver.Port, "GET /google-login?code=abcdefgh HTTP/1.1\r\nHost: evil.example\r\n\r\n"));
                Assert.Equal("HTTP/1.1 400 Bad Request", Ask(receiver.Port, "POST /google-login?code=abcdefgh HTTP/1.1\r\n" + host));
                Assert.Equal("HTTP/1.1 404 Not Found", Ask(receiver.Port, "GET /other?code=abcdefgh HTTP/1.1\r\n" + host));
                Assert.Null(result);
            }
        }

        [Fact]
        public void WebView2AssembliesAndLoaderComeFromTheExe()
        {
            // A full display name and a lower-case short name give the same assembly object; an
            // unknown name gives null.
            var core = EmbeddedAssemblies.Resolve(null, new ResolveEventArgs("Microsoft.Web.WebView2.Core, Version=1.0.0.0, Culture=neutral"));
            Assert.Equal("Microsoft.Web.WebView2.Core", core.GetName().Name);
            Assert.Same(core, EmbeddedAssemblies.Resolve(null, new ResolveEventArgs("microsoft.web.webview2.core")));
            Assert.Null(EmbeddedAssemblies.Resolve(null, new ResolveEventArgs("Other")));
            // The loader goes into a folder named by an architecture and 12 lowercase hex digits,
            // and a second call on the same bin folder returns that folder again.
            var bin = Ui.Temp();
            var dir = EmbeddedAssemblies.ExtractLoader(bin);
            Assert.Matches("^(x86|x64|arm64)-[0-9a-f]{12}$", Path.GetFileName(dir));
            Assert.True(File.Exists(Path.Combine(dir, "WebView2Loader.dll")));
            Assert.Equal(dir, EmbeddedAssemblies.ExtractLoader(bin));
        }
    }
}
