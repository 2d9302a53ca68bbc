/*
 * Sorts request paths into AssetKind categories for the game's release archive and gives the MIME
 * type to serve with each. Classify checks in a fixed order: service worker, known pages, path
 * safety, art listed in the release, build-hashed bundles, then everything else. That last group
 * is versioned only when a release is known. IsSafeAssetPath limits asset paths to a narrow
 * character set under /assets or /fonts and refuses segments that Windows treats specially.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TorriFen
{
    // Pure URL routing for the launcher's ben-dua-* release archive.
    internal static class Routing
    {
        /// <summary>
        /// Exact-match page paths. "/" and "/index.html" both count, and PageFile maps the first to
        /// the second.
        /// </summary>
        private static readonly HashSet<string> Pages = new HashSet<string>(StringComparer.Ordinal)
        {
            "/", "/index.html", "/auth.html", "/mining.html", "/race.html", "/rooster-yard.html"
        };
        /// <summary>
        /// Needs at least one segment after /assets or /fonts, built only from the listed
        /// characters, so percent-escapes, queries, spaces and backslashes never pass.
        /// "/assets/a.png" matches, while "/assets" and "/assets/" don't.
        /// </summary>
        private static readonly Regex SafeAssetPath = new Regex(
            "^/(assets|fonts)(/[A-Za-z0-9._~@()+,-]+)+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A js or css file directly under /assets whose name ends in a dash and exactly 8
        /// characters, such as "/assets/index-AbCd1234.js".
        /// </summary>
        private static readonly Regex HashedName = new Regex(
            "^/assets/[A-Za-z0-9._-]+-[A-Za-z0-9_-]{8}\\.(js|css)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The extension must be 1 to 8 lowercase letters or digits at the very end.
        /// "/assets/A.PNG" doesn't match, so ExtensionOf returns "bin".
        /// </summary>
        private static readonly Regex Extension = new Regex(
            "\\.([a-z0-9]{1,8})$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Compared against the part of a segment before its first dot, ignoring case, so
        /// "/assets/CON.txt" and "/assets/nul.tar.gz" are both refused.
        /// </summary>
        private static readonly HashSet<string> ReservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8",
            "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9"
        };


        public static AssetKind Classify(string path, ReleaseInfo release)
        {
            if (path == null)
            {
                return AssetKind.Bypass;
            }
            // Checked before the safety test because "/sw.js" lies outside /assets and /fonts.
            if (path == "/sw.js")
            {
                return AssetKind.ServiceWorker;
            }
            if (Pages.Contains(path))
            {
                return AssetKind.Page;
            }
            if (!IsSafeAssetPath(path))
            {
                return AssetKind.Bypass;
            }
            // Art takes priority over Hashed, so a listed path counts as Art even if it also
            // matches the hashed-name pattern.
            if (release != null && release.Art.ContainsKey(path))
            {
                return AssetKind.Art;
            }
            if (HashedName.IsMatch(path))
            {
                return AssetKind.Hashed;
            }
            // Without a release, safe but unhashed assets are bypassed. With one, they are
            // Versioned.
            return release != null ? AssetKind.Versioned : AssetKind.Bypass;
        }


        public static string PageFile(string path)
        {
            return path == "/" ? "/index.html" : path;
        }


        public static bool IsSafeAssetPath(string path)
        {
            // The 240-character cap is checked before the regex and the segment walk.
            if (path == null || path.Length > 240 || !SafeAssetPath.IsMatch(path))
            {
                return false;
            }
            // The leading "/" yields an empty first segment, which the loop skips.
            foreach (var segment in path.Split('/'))
            {
                if (segment.Length == 0)
                {
                    continue;
                }
                // Segments with a leading or trailing dot are refused, which rules out "." and
                // ".." and names Windows would trim.
                if (segment.StartsWith(".", StringComparison.Ordinal) ||
                    segment.EndsWith(".", StringComparison.Ordinal))
                {
                    return false;
                }
                var dot = segment.IndexOf('.');
                var stem = dot < 0 ? segment : segment.Substring(0, dot);
                if (ReservedNames.Contains(stem))
                {
                    return false;
                }
            }
            return true;
        }


        public static string ExtensionOf(string path)
        {
            var match = Extension.Match(path ?? "");
            // The "bin" fallback maps to application/octet-stream in MimeType.
            return match.Success ? match.Groups[1].Value : "bin";
        }


        public static string MimeType(string path)
        {
            // Extensions are matched exactly as captured, which is lowercase only, and anything
            // unlisted is served as application/octet-stream.
            switch (ExtensionOf(path))
            {
                case "html": return "text/html; charset=utf-8";
                case "js": case "mjs": return "text/javascript; charset=utf-8";
                case "css": return "text/css; charset=utf-8";
                case "json": return "application/json; charset=utf-8";
                case "webmanifest": return "application/manifest+json";
                case "txt": return "text/plain; charset=utf-8";
                case "png": return "image/png";
                case "webp": return "image/webp";
                case "jpg": case "jpeg": return "image/jpeg";
                case "gif": return "image/gif";
                case "svg": return "image/svg+xml";
                case "ttf": return "font/ttf";
                case "woff": return "font/woff";
                case "woff2": return "font/woff2";
                case "ogg": return "audio/ogg";
                case "mp3": return "audio/mpeg";
                case "wav": return "audio/wav";
                case "m4a": return "audio/mp4";
                default: return "application/octet-stream";
            }
        }
    }
}
