/*
 * Reads the launcher's JSON manifest for one release and keeps only entries that pass the same
 * routing checks used for live requests. The manifest must name exactly the expected version.
 * Pages are keyed by the file Routing serves them from, and the files section is optional.
 * ReleaseInfo.WithFileHashes later merges Files into the art map.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TorriFen
{
    // Launcher manifest of page HTML and exact file hashes for one release version.
    internal sealed class LauncherPages
    {
        public readonly string Version;
        public readonly Dictionary<string, string> Pages;
        public readonly Dictionary<string, string> Files;


        private LauncherPages(string version, Dictionary<string, string> pages,
            Dictionary<string, string> files)
        {
            Version = version;
            Pages = pages;
            Files = files;
        }


        public static LauncherPages Parse(string text, string version)
        {
            // The expected version is checked against the release pattern before any parsing, so a
            // bad caller value fails at once with null.
            if (string.IsNullOrEmpty(text) || !ReleaseInfo.IsVersion(version))
            {
                return null;
            }
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(text) as Dictionary<string, object>;
                object matched;
                // The as-cast turns a non-string version into null, which never equals a valid
                // version, so the manifest is rejected.
                if (root == null || !root.TryGetValue("version", out matched) || matched as string != version)
                {
                    return null;
                }
                object pageObject;
                if (!root.TryGetValue("pages", out pageObject) || !(pageObject is Dictionary<string, object>))
                {
                    return null;
                }
                var pages = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in (Dictionary<string, object>)pageObject)
                {
                    var html = pair.Value as string;
                    // Classify is called without a release, so only the fixed page list counts.
                    // Other keys and non-string values are skipped one by one, not treated as a
                    // failed parse, and page values are not checked against the hash pattern.
                    var kind = Routing.Classify(pair.Key, null);
                    if (html != null && kind == AssetKind.Page)
                    {
                        // "/" is stored under "/index.html", so if both appear they land on one
                        // entry and whichever is enumerated last wins.
                        pages[Routing.PageFile(pair.Key)] = html;
                    }
                }
                object fileObject;
                var files = new Dictionary<string, string>(StringComparer.Ordinal);
                // A missing or non-object "files" section gives an empty map, which makes
                // WithFileHashes return the release unchanged.
                if (root.TryGetValue("files", out fileObject)
                    && fileObject is Dictionary<string, object>)
                {
                    foreach (var pair in (Dictionary<string, object>)fileObject)
                    {
                        var hash = pair.Value as string;
                        if (ReleaseInfo.IsHash(hash) && Routing.IsSafeAssetPath(pair.Key))
                        {
                            files[pair.Key] = hash;
                        }
                    }
                }
                return new LauncherPages(version, pages, files);
            }
            catch (Exception)
            {
                // Malformed JSON throws inside the serializer and ends here as null.
                return null;
            }
        }
    }
}
