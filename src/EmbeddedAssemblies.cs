/*
 * Serves two startup needs from resources embedded in this executable. Managed dependency
 * assemblies are loaded on demand through the AppDomain resolve hook that Program installs. The
 * native WebView2 loader is written to disk once for each architecture and content. Loaded
 * assemblies are cached by simple name, so each one is loaded from bytes only once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace TorriFen
{
    // Loads assemblies embedded as "lib.<name>.dll" resources and extracts the native WebView2 loader.
    internal static class EmbeddedAssemblies
    {
        /// <summary>
        /// Shared across resolve callbacks, which can arrive on any thread, so all access goes
        /// through the lock in Resolve. Keys ignore case, matching how simple assembly names
        /// compare.
        /// </summary>
        private static readonly Dictionary<string, Assembly> Loaded =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);


        public static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used, so any requested version or public key token resolves
            // to the same embedded copy.
            var name = new AssemblyName(args.Name).Name;
            lock (Loaded)
            {
                Assembly assembly;
                if (Loaded.TryGetValue(name, out assembly))
                {
                    return assembly;
                }

                using (var resource = typeof(EmbeddedAssemblies).Assembly.GetManifestResourceStream("lib." + name + ".dll"))
                {
                    if (resource == null)
                    {
                        // Returning null lets the runtime go on with its own handling for names
                        // that have no embedded resource.
                        return null;
                    }
                    var bytes = new byte[resource.Length];
                    resource.Read(bytes, 0, bytes.Length);
                    assembly = Assembly.Load(bytes);
                    Loaded[name] = assembly;
                    return assembly;
                }
            }
        }


        public static string ExtractLoader(string binRoot)
        {
            // Process bitness, not OS bitness, picks the loader. A 32-bit process on 64-bit
            // Windows gets x86. A 64-bit process gets arm64 when PROCESSOR_ARCHITECTURE reads
            // ARM64, and x64 otherwise.
            var arch = "x86";
            if (Environment.Is64BitProcess)
            {
                arch = string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64",
                    StringComparison.OrdinalIgnoreCase) ? "arm64" : "x64";
            }

            byte[] bytes;
            using (var resource = typeof(EmbeddedAssemblies).Assembly.GetManifestResourceStream(
                "native." + arch + ".WebView2Loader.dll"))
            {
                if (resource == null)
                {
                    throw new InvalidOperationException("missing WebView2Loader for " + arch);
                }
                bytes = new byte[resource.Length];
                resource.Read(bytes, 0, bytes.Length);
            }

            // Version the extraction directory by content so an update ships the matching loader.
            string tag;
            using (var sha = SHA256.Create())
            {
                // Six hash bytes become 12 lowercase hex digits, giving a folder under binRoot
                // such as "x64-" followed by those 12 characters.
                tag = BitConverter.ToString(sha.ComputeHash(bytes), 0, 6).Replace("-", "").ToLowerInvariant();
            }
            var directory = Path.Combine(binRoot, arch + "-" + tag);
            var path = Path.Combine(directory, "WebView2Loader.dll");
            // An existing file of the same length is reused without rewriting, because the folder
            // name already ties it to this content.
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
            {
                Directory.CreateDirectory(directory);
                // The random suffix keeps two processes extracting at once from writing the same
                // temp file.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".part";
                File.WriteAllBytes(temp, bytes);
                // Write to a temp file first so a partially written loader is never observed at the final path.
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.Move(temp, path);
                }
                catch (IOException) when (File.Exists(path) && new FileInfo(path).Length == bytes.Length)
                {
                    // Another process put the same loader there first, so this copy is not needed.
                    File.Delete(temp);
                }
            }
            // The caller gets the folder, not the file path, and Program hands it to GameForm.
            return directory;
        }
    }
}
