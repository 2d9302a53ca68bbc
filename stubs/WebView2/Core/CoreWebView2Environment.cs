/*
 * Stand-in for WebView2's CoreWebView2Environment on this Linux machine. CreateAsync checks that
 * the loader folder set beforehand holds WebView2Loader.dll, as the real loader must be found
 * there, and creates the user data folder; there is no browser process to start.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            await Task.Yield();
            var folder = loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(Path.Combine(folder, "WebView2Loader.dll")))
            {
                throw new DllNotFoundException("WebView2Loader.dll is not in " + folder);
            }
            userDataFolder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2");
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        }

        /// <summary>
        /// An answer for WebResourceRequested. Only its status and content are read here.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode };
        }
    }
}
