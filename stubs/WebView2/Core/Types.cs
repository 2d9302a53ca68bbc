/*
 * Stand-in for WebView2 (Microsoft.Web.WebView2.Core) on this Linux machine: the enums, settings,
 * event arguments, headers, requests and responses that TorriFen's code names, each holding only
 * what that code reads or sets. CoreWebView2 raises the events; see CoreWebView2.cs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, Other }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2DownloadInterruptReason { None, FileFailed }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { ServiceWorkers = 1 << 6 }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
            TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
            AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
        public string TargetCompatibleBrowserVersion { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) { return Task.FromResult(0); }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Completed = new TaskCompletionSource<bool>();

        public void Complete() { Completed.TrySetResult(true); }
    }

    /// <summary>Headers by name, compared without case; both header classes keep them so.</summary>
    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string name) { return Values.ContainsKey(name); }
        public void SetHeader(string name, string value) { Values[name] = value; }
    }

    public class CoreWebView2HttpResponseHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string name) { return Values.ContainsKey(name); }
        public string GetHeader(string name) { string value; return Values.TryGetValue(name, out value) ? value : null; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }

        public string Uri { get; set; }
        public string Method { get; set; } = "GET";
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    /// <summary>An answer a WebResourceRequested handler gives, made by the environment.</summary>
    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
    }

    /// <summary>A response that came over the network, as WebResourceResponseReceived shows it.</summary>
    public class CoreWebView2WebResourceResponseView
    {
        readonly byte[] body;

        internal CoreWebView2WebResourceResponseView(int status, byte[] body)
        {
            StatusCode = status;
            this.body = body;
        }

        public int StatusCode { get; }
        public CoreWebView2HttpResponseHeaders Headers { get; } = new CoreWebView2HttpResponseHeaders();

        public Task<Stream> GetContentAsync() { return Task.FromResult<Stream>(new MemoryStream(body, false)); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;

        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
        {
            Request = request;
            ResourceContext = context;
        }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }

        public CoreWebView2Deferral GetDeferral() { return Deferral = Deferral ?? new CoreWebView2Deferral(); }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceResponseView response)
        {
            Request = request;
            Response = response;
        }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponseView Response { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = success;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get { return CoreWebView2ProcessFailedReason.Crashed; } }
    }

    /// <summary>Raised by nothing here; it exists because GameForm subscribes to it.</summary>
    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>Raised by nothing here; it exists because GameForm subscribes to it.</summary>
    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2WebErrorStatus ErrorStatus { get; internal set; }
        public string RequestUri { get; internal set; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri) { Uri = uri; }

        public string Uri { get; }
        public CoreWebView2DownloadState State { get; internal set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
        public event EventHandler<object> StateChanged;

        internal void Finish(CoreWebView2DownloadState state, CoreWebView2DownloadInterruptReason reason)
        {
            State = state;
            InterruptReason = reason;
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath)
        {
            DownloadOperation = operation;
            ResultFilePath = resultFilePath;
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }
}
