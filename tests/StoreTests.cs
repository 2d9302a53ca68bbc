/*
 * The local store GameHost keeps pages and files in, and the game-server client it asks, the
 * latter against a listener of the tests' own.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TorriFen.Tests
{
    public class StoreTests
    {
        static readonly ReleaseInfo Release = ReleaseInfo.ParseServiceWorker(File.ReadAllText(Path.Combine(Ui.ServerFiles, "sw.js")));

        /// <summary>
        /// Lowercase hex of the first 12 bytes of the SHA-256 digest, so 24 characters, the same
        /// form as the art hashes.
        /// </summary>
        static string HashOf(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes), 0, 12).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void SaveKeepsOnlyContentWithTheRightHashWithinTheLimit()
        {
            var store = new AssetStore(Ui.Temp());
            var file = store.FileFor(AssetKind.Art, "/assets/hero.png", Release);
            var bytes = File.ReadAllBytes(Path.Combine(Ui.ServerFiles, "assets/hero.png"));
            // A hash that does not match is refused and leaves no file; so is the right hash with
            // a limit one byte below the content's length.
            Assert.False(store.SaveAsync(file, new MemoryStream(bytes), new string('0', 24), 1 << 20).Result);
            Assert.False(store.Has(file));
            Assert.False(store.SaveAsync(file, new MemoryStream(bytes), HashOf(bytes), bytes.Length - 1).Result);
            Assert.False(store.Has(file));
            // A limit equal to the length is accepted, the file holds exactly the bytes, and no
            // *.part file is left beside it.
            Assert.True(store.SaveAsync(file, new MemoryStream(bytes), HashOf(bytes), bytes.Length).Result);
            Assert.Equal(bytes, File.ReadAllBytes(file));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file), "*.part"));
            using (var read = store.OpenRead(file)) Assert.Equal(bytes.Length, read.Length);
            // OpenRead gives null for a missing file rather than throwing.
            Assert.Null(store.OpenRead(file + ".missing"));
        }

        [Fact]
        public void PagesFromPagesJsonReplaceSavedCopiesWhileCapturedPagesDoNot()
        {
            var store = new AssetStore(Ui.Temp());
            var version = Release.Version;
            // "/" and "/index.html" name the same saved page: with the last argument false a
            // second save returns false and keeps "one", with true it replaces it.
            Assert.True(store.SavePage(version, "/", Encoding.UTF8.GetBytes("one"), false));
            Assert.False(store.SavePage(version, "/index.html", Encoding.UTF8.GetBytes("two"), false));
            Assert.Equal("one", Encoding.UTF8.GetString(store.ReadPage(version, "/index.html")));
            Assert.True(store.SavePage(version, "/index.html", Encoding.UTF8.GetBytes("three"), true));
            Assert.Equal("three", Encoding.UTF8.GetString(store.ReadPage(version, "/")));
            // A page never saved reads as null, and there is no live version until one is set.
            Assert.Null(store.ReadPage(version, "/race.html"));
            Assert.Null(store.LiveVersion());
            store.SetLiveVersion(version);
            Assert.Equal(version, store.LiveVersion());
        }

        [Fact]
        public void EachKindOfFileHasItsOwnPlace()
        {
            var root = Ui.Temp();
            var store = new AssetStore(root);
            // Art is stored under art/ by its release hash plus the path's extension, and an art
            // path missing from the release has no place.
            Assert.Equal(Path.Combine(root, "art", Release.Art["/assets/hero.png"] + ".png"), store.FileFor(AssetKind.Art, "/assets/hero.png", Release));
            Assert.Null(store.FileFor(AssetKind.Art, "/assets/other.png", Release));
            // Hashed files keep their asset path under hashed/ and need no release; versioned
            // files go under releases/<version>/files/ and need one.
            Assert.Equal(Path.Combine(root, "hashed", "assets", "index-Q7mK2xPa.js"), store.FileFor(AssetKind.Hashed, "/assets/index-Q7mK2xPa.js", null));
            Assert.Equal(Path.Combine(root, "releases", Release.Version, "files", "assets", "style.css"), store.FileFor(AssetKind.Versioned, "/assets/style.css", Release));
            Assert.Null(store.FileFor(AssetKind.Versioned, "/assets/style.css", null));
            // Pages have no file place in this method, and a path climbing out with .. gets null.
            Assert.Null(store.FileFor(AssetKind.Page, "/index.html", Release));
            Assert.Null(store.FileFor(AssetKind.Hashed, "/assets/../../x-Q7mK2xPa.js", Release));
        }

        [Fact]
        public void PruneKeepsTheReleasesFilesAndDropsAnothers()
        {
            var root = Ui.Temp();
            var store = new AssetStore(root);
            var kept = new[]
            {
                store.FileFor(AssetKind.Art, "/assets/hero.png", Release),
                store.FileFor(AssetKind.Hashed, "/assets/index-Q7mK2xPa.js", Release),
                store.FileFor(AssetKind.Versioned, "/assets/style.css", Release),
            };
            // Art with a hash not in the release, a hashed bundle not in its file list, and a file
            // in another release's folder.
            var dropped = new[]
            {
                Path.Combine(root, "art", new string('e', 24) + ".png"),
                store.FileFor(AssetKind.Hashed, "/assets/index-OldBuild.js", Release),
                Path.Combine(root, "releases", "ben-dua-000000000000", "sw.js"),
            };
            foreach (var file in kept) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, "x"); }
            foreach (var file in dropped) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, "x"); }
            // A page saved for the release must survive pruning along with its files.
            store.SavePage(Release.Version, "/auth.html", new byte[] { 1 }, true);
            store.PruneAsync(Release).Wait();
            Assert.All(kept, file => Assert.True(File.Exists(file), file));
            Assert.All(dropped, file => Assert.False(File.Exists(file), file));
            Assert.NotNull(store.ReadPage(Release.Version, "/auth.html"));
        }

        static ServerClient ClientOf(TestServer server)
        {
            // The client is expected to read TORRIFEN_SERVER when constructed, so the variable
            // points here only for the constructor and is then restored to the shared server's
            // origin that later tests rely on.
            var before = Environment.GetEnvironmentVariable("TORRIFEN_SERVER");
            Environment.SetEnvironmentVariable("TORRIFEN_SERVER", server.Origin);
            try { return new ServerClient(); }
            finally { Environment.SetEnvironmentVariable("TORRIFEN_SERVER", before); }
        }

        [Fact]
        public void ProbeGivesTheLiveVersionOrNullAndNeverFaults()
        {
            using (var server = new TestServer(Ui.ServerFiles))
            using (var client = ClientOf(server))
            {
                // StartProbe is expected to return at once, its version and maintenance answers
                // coming later as tasks.
                var probe = client.StartProbe(4000);
                Assert.True(DateTime.UtcNow - probe.Started < TimeSpan.FromSeconds(4));
                Assert.Equal(Release.Version, probe.Version.Result);
                Assert.Equal(false, probe.Maintenance.Result);
                // A version not in the release's form gives null rather than that string.
                lock (server.Answers) server.Answers["/version.json"] = Tuple.Create(200, "{\"version\":\"1.2\"}");
                Assert.Null(client.StartProbe(4000).Version.Result);
                // The service worker text is passed on as served; its second line begins the cache
                // declaration.
                Assert.StartsWith("const CACHE", client.GetServiceWorkerAsync(4000).Result.Split('\n')[1]);
                // A missing file gives null, and click.wav comes back whole at 844 bytes.
                Assert.Null(client.DownloadAsync("/assets/missing.png", 4000).Result);
                Assert.Equal(844, client.DownloadAsync("/assets/click.wav", 4000).Result.Length);
            }
            // A server with no folder answers 404 to everything, and each call gives null rather
            // than a faulted task.
            using (var silent = new TestServer(null))
            using (var client = ClientOf(silent))
            {
                var probe = client.StartProbe(4000);
                Assert.Null(probe.Version.Result);
                Assert.Null(probe.Maintenance.Result);
                Assert.Null(client.GetPagesTextAsync(4000).Result);
            }
        }

        [Fact]
        public void LauncherUpdateOnlyForANewerVersionWithAnHttpsAddress()
        {
            using (var server = new TestServer(Ui.ServerFiles))
            using (var client = ClientOf(server))
            {
                var update = client.GetLauncherUpdateAsync(4000).Result;
                Assert.Equal("1.4.0", update.Version);
                Assert.StartsWith("https://", update.Url);
                // 1.3.0 is not taken as newer, and an http address is refused even for 2.0.
                lock (server.Answers) server.Answers["/launcher.json"] = Tuple.Create(200, "{\"version\":\"1.3.0\",\"url\":\"https://torrifen.com/a.exe\"}");
                Assert.Null(client.GetLauncherUpdateAsync(4000).Result);
                lock (server.Answers) server.Answers["/launcher.json"] = Tuple.Create(200, "{\"version\":\"2.0\",\"url\":\"http://torrifen.com/a.exe\"}");
                Assert.Null(client.GetLauncherUpdateAsync(4000).Result);
            }
        }
    }
}
