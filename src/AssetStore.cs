/*
 * Keeps the game's pages and files on disk for GameHost, under the cache folder:
 *   live.txt                              the last version the probe returned
 *   releases/<version>/sw.js, pages.json  a release's file lists
 *   releases/<version>/pages/<page>       its pages
 *   releases/<version>/files/<path>       its unhashed (versioned) files
 *   art/<hash>.<ext>                      art by content hash, shared by every release that lists it
 *   hashed/<path>                         bundles whose name carries the build hash
 * Content only reaches its final path whole: it is written to a temporary file and moved. Every
 * failure is quiet, giving false or null, and GameHost then goes to the network.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TorriFen
{
    internal sealed class AssetStore
    {
        readonly string root;
        /// <summary>
        /// Files whose save is running, so a second save of the same file steps aside.
        /// </summary>
        readonly ConcurrentDictionary<string, bool> saving =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public AssetStore(string root)
        {
            this.root = root;
        }

        string LiveFile { get { return Path.Combine(root, "live.txt"); } }

        /// <summary>
        /// Null for anything that is not a release version, so no other text becomes a path.
        /// </summary>
        string ReleaseDir(string version)
        {
            return ReleaseInfo.IsVersion(version) ? Path.Combine(root, "releases", version) : null;
        }

        public string LiveVersion()
        {
            var version = ReadText(LiveFile);
            version = version == null ? null : version.Trim();
            return ReleaseInfo.IsVersion(version) ? version : null;
        }

        public void SetLiveVersion(string version)
        {
            if (ReleaseInfo.IsVersion(version) && version != LiveVersion())
            {
                WriteAtomically(LiveFile, Encoding.UTF8.GetBytes(version));
            }
        }

        public string LoadRelease(string version) { return ReadText(Under(ReleaseDir(version), "sw.js")); }

        public void SaveRelease(string version, string text) { WriteText(Under(ReleaseDir(version), "sw.js"), text); }

        public string LoadPagesJson(string version) { return ReadText(Under(ReleaseDir(version), "pages.json")); }

        public void SavePagesJson(string version, string text) { WriteText(Under(ReleaseDir(version), "pages.json"), text); }

        string PagePath(string version, string path)
        {
            return Routing.Classify(path, null) == AssetKind.Page
                ? Under(ReleaseDir(version), "pages" + Routing.PageFile(path)) : null;
        }

        public byte[] ReadPage(string version, string path)
        {
            var file = PagePath(version, path);
            try { return file != null && File.Exists(file) ? File.ReadAllBytes(file) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// True only when it wrote. With overwrite false, an existing copy is left as it is.
        /// </summary>
        public bool SavePage(string version, string path, byte[] html, bool overwrite)
        {
            var file = PagePath(version, path);
            if (file == null || (!overwrite && File.Exists(file)))
            {
                return false;
            }
            return WriteAtomically(file, html);
        }

        /// <summary>
        /// Where a file of this kind lives, or null when none maps: art by the hash the release
        /// lists for it, hashed bundles by their path, versioned files under the release.
        /// </summary>
        public string FileFor(AssetKind kind, string path, ReleaseInfo release)
        {
            if (!Routing.IsSafeAssetPath(path))
            {
                return null;
            }
            switch (kind)
            {
                case AssetKind.Art:
                    string hash;
                    if (release == null || !release.Art.TryGetValue(path, out hash))
                    {
                        return null;
                    }
                    return Path.Combine(root, "art", hash + "." + Routing.ExtensionOf(path));
                case AssetKind.Hashed:
                    return Under(Path.Combine(root, "hashed"), path.Substring(1));
                case AssetKind.Versioned:
                    return release == null ? null : Under(ReleaseDir(release.Version), "files" + path);
                default:
                    return null;
            }
        }

        public Stream OpenRead(string file)
        {
            try { return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
            catch (Exception) { return null; }
        }

        public bool Has(string file) { return File.Exists(file); }

        public bool IsSaving(string file) { return saving.ContainsKey(file); }

        /// <summary>
        /// Copies the stream to a temporary file and moves it into place only when it stays within
        /// maxBytes and, when a hash is given, its content hash equals it. False when refused, when
        /// it fails, or when another save of the same file is running.
        /// </summary>
        public async Task<bool> SaveAsync(string file, Stream content, string hash, long maxBytes)
        {
            if (!saving.TryAdd(file, true))
            {
                content.Dispose();
                return false;
            }
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string actual;
                using (content)
                using (var sha = SHA256.Create())
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await content.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        if (total > maxBytes)
                        {
                            return false;
                        }
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    actual = Hash(sha.Hash);
                }
                if (hash != null && actual != hash)
                {
                    return false;
                }
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.Move(temp, file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                TryDelete(temp);
                bool ignored;
                saving.TryRemove(file, out ignored);
            }
        }

        /// <summary>
        /// The store's content hash: the first 12 bytes of SHA-256 as 24 lowercase hex digits.
        /// </summary>
        static string Hash(byte[] sha256)
        {
            return BitConverter.ToString(sha256, 0, 12).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Removes what this release no longer uses: other versions' folders, art whose hash it
        /// doesn't list and hashed bundles its Files don't name.
        /// </summary>
        public Task PruneAsync(ReleaseInfo release)
        {
            return Task.Run(() =>
            {
                try
                {
                    var releases = Path.Combine(root, "releases");
                    if (Directory.Exists(releases))
                    {
                        foreach (var dir in Directory.GetDirectories(releases))
                        {
                            if (Path.GetFileName(dir) != release.Version) TryDelete(dir);
                        }
                    }
                    var kept = new System.Collections.Generic.HashSet<string>(release.Art.Values, StringComparer.Ordinal);
                    var art = Path.Combine(root, "art");
                    if (Directory.Exists(art))
                    {
                        foreach (var file in Directory.GetFiles(art))
                        {
                            if (!kept.Contains(Path.GetFileName(file).Split('.')[0])) TryDelete(file);
                        }
                    }
                    var hashed = Path.Combine(root, "hashed");
                    if (Directory.Exists(hashed))
                    {
                        foreach (var file in Directory.GetFiles(hashed, "*", SearchOption.AllDirectories))
                        {
                            var path = file.Substring(hashed.Length).Replace(Path.DirectorySeparatorChar, '/');
                            if (!release.Files.Contains(path)) TryDelete(file);
                        }
                    }
                }
                catch (Exception) { }
            });
        }

        static string Under(string dir, string relative)
        {
            return dir == null ? null : Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        static string ReadText(string file)
        {
            try { return file != null && File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null; }
            catch (Exception) { return null; }
        }

        static void WriteText(string file, string text)
        {
            if (file != null && text != null) WriteAtomically(file, Encoding.UTF8.GetBytes(text));
        }

        static bool WriteAtomically(string file, byte[] bytes)
        {
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
                return true;
            }
            catch (Exception)
            {
                TryDelete(temp);
                return false;
            }
        }

        static void TryDelete(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }
    }
}
