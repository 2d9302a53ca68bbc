/*
 * Describes one published release of the game's web content: its version string, a map from art
 * asset paths to content hashes, and the set of request paths its service worker lists.
 * ParseServiceWorker pulls these from the service worker script text. WithFileHashes can then
 * widen the hash map with a LauncherPages manifest of the same version. Routing.Classify reads Art
 * to mark requests as art, and any malformed input gives null rather than a partial result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TorriFen
{
    internal sealed class ReleaseInfo
    {
        /// <summary>
        /// When built by ParseServiceWorker, this comes from the CACHE capture group, so it always
        /// matches the ben-dua- version pattern.
        /// </summary>
        public readonly string Version;
        // Asset path -> content hash.
        public readonly Dictionary<string, string> Art;
        // Exact request paths the published service worker owns.
        public readonly HashSet<string> Files;
        // True only when launcher file hashes have been merged in.
        public readonly bool AllFilesHashed;

        private ReleaseInfo(string version, Dictionary<string, string> art, HashSet<string> files,
            bool allFilesHashed)
        {
            Version = version;
            Art = art;
            Files = files;
            AllFilesHashed = allFilesHashed;
        }


        /// <summary>
        /// A version is "ben-dua-" plus exactly 12 lowercase hex digits, and a hash is exactly 24
        /// lowercase hex digits. Uppercase hex fails both.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(
            "^ben-dua-[a-f0-9]{12}$", RegexOptions.CultureInvariant);
        private static readonly Regex HashPattern = new Regex(
            "^[a-f0-9]{24}$", RegexOptions.CultureInvariant);


        public static bool IsVersion(string value)
        {
            return value != null && VersionPattern.IsMatch(value);
        }


        public static bool IsHash(string value)
        {
            return value != null && HashPattern.IsMatch(value);
        }


        // Merges the launcher's file hashes for the same version; the service worker's art hashes win.
        public ReleaseInfo WithFileHashes(LauncherPages pages)
        {
            // The same instance comes back when there is no manifest, the versions differ, or the
            // manifest lists no files. In those cases AllFilesHashed keeps its old value.
            if (pages == null || pages.Version != Version || pages.Files.Count == 0)
            {
                return this;
            }
            // Launcher hashes fill the map first and every Art entry then overwrites, so a path in
            // both keeps the service worker's hash. The Files set is passed along, not copied.
            var hashed = new Dictionary<string, string>(pages.Files, StringComparer.Ordinal);
            foreach (var pair in Art)
            {
                hashed[pair.Key] = pair.Value;
            }
            return new ReleaseInfo(Version, hashed, Files, true);
        }


        /// <summary>
        /// The lookbehind requires CACHE, FILES and ART to stand alone as identifiers, so
        /// "MY_CACHE=" or "$FILES=" won't match. No whitespace is allowed around "=", and only the
        /// first match of each is used.
        /// </summary>
        private static readonly Regex CachePattern = new Regex(
            "(?<![A-Za-z0-9_$])CACHE=\"(ben-dua-[a-f0-9]{12})\"", RegexOptions.CultureInvariant);
        private static readonly Regex FilesPattern = new Regex(
            "(?<![A-Za-z0-9_$])FILES=\\[", RegexOptions.CultureInvariant);
        private static readonly Regex ArtPattern = new Regex(
            "(?<![A-Za-z0-9_$])ART=\\{", RegexOptions.CultureInvariant);
        // index.html build stamp: <meta name="ben-dua-version" content="VERSION">
        private static readonly Regex PageVersionPattern = new Regex(
            "<meta name=\"ben-dua-version\" content=\"(ben-dua-[a-f0-9]{12})\">",
            RegexOptions.CultureInvariant);


        public static string PageVersion(string html)
        {
            if (html == null)
            {
                return null;
            }
            // The tag must match character for character, including attribute order and double
            // quotes. Only the first matching tag counts, and null html or no tag gives null.
            var match = PageVersionPattern.Match(html);
            return match.Success ? match.Groups[1].Value : null;
        }


        /// <summary>Parses the CACHE, FILES and ART constants out of the service worker source. The
        /// literals are cut with a string-aware bracket scan before handing them to a strict
        /// serializer.</summary>
        public static ReleaseInfo ParseServiceWorker(string js)
        {
            if (string.IsNullOrEmpty(js))
            {
                return null;
            }
            try
            {
                var cache = CachePattern.Match(js);
                if (!cache.Success)
                {
                    return null;
                }
                var files = FilesPattern.Match(js);
                var art = ArtPattern.Match(js);
                if (!files.Success || !art.Success)
                {
                    return null;
                }
                // Each match ends at the opening bracket, so Index + Length - 1 points at the '['
                // or '{' where Literal starts scanning.
                var fileList = Literal(js, files.Index + files.Length - 1);
                var artTable = Literal(js, art.Index + art.Length - 1);
                if (fileList == null || artTable == null)
                {
                    return null;
                }
                // The length limit is raised because the serializer's default would reject a large
                // asset table.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The serializer returns object[] for JSON arrays and Dictionary<string, object>
                // for objects. Any other shape becomes null through the as-casts, and text it
                // cannot parse throws and is caught below.
                var pathArray = serializer.DeserializeObject(fileList) as object[];
                var artObject = serializer.DeserializeObject(artTable) as Dictionary<string, object>;
                if (pathArray == null || artObject == null)
                {
                    return null;
                }
                var fileSet = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in pathArray)
                {
                    var path = entry as string;
                    // A single non-string or relative entry rejects the whole release instead of
                    // being skipped.
                    if (path == null || !path.StartsWith("/", StringComparison.Ordinal))
                    {
                        return null;
                    }
                    fileSet.Add(path);
                }
                var artMap = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in artObject)
                {
                    var hash = pair.Value as string;
                    // Every art key must start with "/" and every value must match HashPattern, or
                    // the whole parse fails.
                    if (!pair.Key.StartsWith("/", StringComparison.Ordinal)
                        || hash == null || !HashPattern.IsMatch(hash))
                    {
                        return null;
                    }
                    artMap[pair.Key] = hash;
                }
                // An empty ART table counts as a failed parse, while an empty FILES list is
                // accepted.
                if (artMap.Count == 0)
                {
                    return null;
                }
                return new ReleaseInfo(cache.Groups[1].Value, artMap, fileSet, false);
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Returns the bracketed literal that begins at start, both ends included, by counting
        /// brackets outside double-quoted strings. A backslash inside a string skips the next
        /// character, so an escaped quote or a bracket inside quotes doesn't end the scan. Tracing
        /// the text ["/a",[1]], depth goes 1, 2, 1, 0 and the whole string is returned.
        /// </summary>
        private static string Literal(string text, int start)
        {
            if (start < 0 || start >= text.Length || (text[start] != '[' && text[start] != '{'))
            {
                return null;
            }
            var depth = 0;
            var inString = false;
            for (var i = start; i < text.Length; i++)
            {
                var c = text[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                if (c == '"')
                {
                    inString = true;
                }
                else if (c == '[' || c == '{')
                {
                    depth++;
                }
                else if (c == ']' || c == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return text.Substring(start, i - start + 1);
                    }
                }
            }
            // Reaching the end of the text before depth returns to 0 means an unterminated
            // literal, which gives null.
            return null;
        }
    }
}
