// Stand-in for the WebView2 browser runtime (Microsoft.Web.WebView2.Core): the event arguments,
// deferral and enumerations its callers use.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Deny is the only state here; WebView2 also has Default and Allow.
    /// </summary>
    public enum CoreWebView2PermissionState { Deny }

    public enum CoreWebView2ServerCertificateErrorAction { Cancel }

    /// <summary>
    /// Only five of WebView2's resource contexts exist here, and because the enum is numbered by
    /// position, Script and Fetch get 3 and 4, not the runtime's 6 and 8.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Script, Fetch }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds : uint { Document = 1, All = 0xFFFFFFFF }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri; NavigationId = navigationId;
        }

        public string Uri { get; }
        public ulong NavigationId { get; }
        /// <summary>The stand-in follows no redirects (a 3xx response fails the load).</summary>
        public bool IsRedirected { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, ulong navigationId)
        {
            IsSuccess = isSuccess; NavigationId = navigationId;
        }

        public bool IsSuccess { get; }
        public ulong NavigationId { get; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public sealed class CoreWebView2Frame
    {
#pragma warning disable CS0067
        // No frames are created, so this is never raised.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning restore CS0067
    }

    public sealed class CoreWebView2FrameCreatedEventArgs : EventArgs
    {
        /// <summary>
        /// Frame is never set, so it is always null here, while WebView2 passes the frame that was
        /// just created.
        /// </summary>
        public CoreWebView2Frame Frame { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2BasicAuthenticationRequestedEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source; WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string method, string uri)
        {
            Method = method; Uri = uri;
        }

        public string Method { get; }
        public string Uri { get; }
    }

    public sealed class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Complete()
        {
            Done.SetResult(true);
        }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        private CoreWebView2Deferral deferral;

        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
        {
            Request = request;
        }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }

        /// <summary>Without a deferral the request finishes when the handlers return.</summary>
        internal Task Finished => deferral == null ? Task.CompletedTask : deferral.Done.Task;

        public CoreWebView2Deferral GetDeferral()
        {
            deferral = new CoreWebView2Deferral();
            return deferral;
        }
    }
}
