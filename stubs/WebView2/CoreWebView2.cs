// Stand-in for the WebView2 browser runtime (Microsoft.Web.WebView2.Core): a browser without a
// script engine or network stack. It loads a document, then the style sheets and scripts the
// document references, only through WebResourceRequested, and raises its events on the UI thread
// that created it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// There is no browser executable and no profile to keep, so both folders go unused.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
        }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        private Stream content;
        internal readonly int StatusCode;
        internal readonly string ReasonPhrase;
        internal readonly string Headers;
        /// <summary>The content as read by the browser once the request finished.</summary>
        internal byte[] Bytes { get; private set; }

        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            this.content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
        }

        /// <summary>
        /// The browser reads the content to its end and then releases the stream.
        /// </summary>
        internal void Read()
        {
            using (var bytes = new MemoryStream())
            {
                if (content != null) using (content) content.CopyTo(bytes);
                content = null;
                Bytes = bytes.ToArray();
            }
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private readonly Control view;
        private readonly TaskScheduler ui;
        private readonly List<Func<string, CoreWebView2WebResourceContext, bool>> filters = new List<Func<string, CoreWebView2WebResourceContext, bool>>();
        private readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        private ulong lastNavigation;
        private ulong? loading;
        private int lastScript;

        /// <summary>
        /// The messages posted to the page, in order. With no script engine no page receives them.
        /// </summary>
        internal readonly List<string> PostedWebMessages = new List<string>();

        internal CoreWebView2(Control view, CoreWebView2Environment environment)
        {
            this.view = view;
            Environment = environment;
            ui = TaskScheduler.FromCurrentSynchronizationContext();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }
        internal string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning disable CS0067
        // Without script, frames, pop-ups, downloads, permissions, other schemes, authentication,
        // certificates or child processes, these are never raised.
        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067

        /// <summary>
        /// The URI may hold * for any run of characters. The page's own requests all come from the
        /// document, so only filters whose source kinds include it apply.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds sourceKinds)
        {
            var pattern = new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.Singleline);
            filters.Add((address, kind) => (sourceKinds & CoreWebView2WebResourceRequestSourceKinds.Document) != 0 &&
                (context == CoreWebView2WebResourceContext.All || context == kind) && pattern.IsMatch(address));
        }

        /// <summary>The script is kept for each new document; with no script engine it never runs.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id = (++lastScript).ToString(CultureInfo.InvariantCulture);
            scripts.Add(id, javaScript);
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            scripts.Remove(id);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PostedWebMessages.Add(webMessageAsJson);
        }

        public void Navigate(string uri)
        {
            ulong id = ++lastNavigation;
            Run(() => Load(uri, id));
        }

        /// <summary>
        /// The load in progress is abandoned; it completes unsuccessfully.
        /// </summary>
        public void Stop()
        {
            if (!loading.HasValue) return;
            ulong id = loading.Value;
            loading = null;
            Run(() => Completed(false, id));
        }

        /// <summary>
        /// Test hook: the loaded page fetches the URL with a GET. The task ends with the finished
        /// response (its content read), or null when no filter or handler answered it.
        /// </summary>
        internal Task<CoreWebView2WebResourceResponse> RequestFromPage(string uri)
        {
            return Task.Factory.StartNew(() => Request(uri, CoreWebView2WebResourceContext.Fetch), CancellationToken.None, TaskCreationOptions.None, ui).Unwrap();
        }

        /// <summary>Test hook: the page at source posts a web message.</summary>
        internal Task ReceiveWebMessage(string source, string webMessageAsJson)
        {
            return Run(() =>
            {
                if (Settings.IsWebMessageEnabled)
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, webMessageAsJson));
            });
        }

        /// <summary>Test hook: the page enters or leaves full screen.</summary>
        internal Task ChangeFullScreenElement(bool contains)
        {
            return Run(() =>
            {
                ContainsFullScreenElement = contains;
                ContainsFullScreenElementChanged?.Invoke(this, null);
            });
        }

        private Task Run(Action work)
        {
            return Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.None, ui);
        }

        private void Completed(bool success, ulong id)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, id));
        }

        /// <summary>
        /// A started navigation abandons the previous load. Only a 2xx response becomes the document;
        /// every check after an await drops the load if it was abandoned meanwhile.
        /// </summary>
        private async void Load(string uri, ulong id)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Completed(false, id); return; }
            Stop();
            loading = id;
            string html = "";
            if (uri != "about:blank")
            {
                CoreWebView2WebResourceResponse document = await Request(uri, CoreWebView2WebResourceContext.Document);
                if (loading != id) return;
                if (document == null || document.StatusCode < 200 || document.StatusCode > 299)
                {
                    loading = null;
                    Completed(false, id);
                    return;
                }
                html = Encoding.UTF8.GetString(document.Bytes);
            }
            Source = uri;
            DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, @"<title\b[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value).Trim();
            view.Invalidate();
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            foreach (Match tag in Regex.Matches(html, @"<(link|script)\b[^>]*>", RegexOptions.IgnoreCase))
            {
                bool script = tag.Groups[1].Value.Equals("script", StringComparison.OrdinalIgnoreCase);
                string reference = Attribute(tag.Value, script ? "src" : "href");
                if (reference == null || (!script &&
                    Array.IndexOf((Attribute(tag.Value, "rel") ?? "").ToLowerInvariant().Split(' '), "stylesheet") < 0))
                    continue;
                if (loading != id) return;
                await Request(new Uri(new Uri(uri), WebUtility.HtmlDecode(reference)).AbsoluteUri,
                    script ? CoreWebView2WebResourceContext.Script : CoreWebView2WebResourceContext.Stylesheet);
            }
            if (loading != id) return;
            loading = null;
            Completed(true, id);
        }

        private static string Attribute(string tag, string name)
        {
            Match value = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
            return value.Success ? value.Groups[1].Value + value.Groups[2].Value + value.Groups[3].Value : null;
        }

        /// <summary>
        /// There is no network: a request no filter covers, or that no handler answered, gets no
        /// response. A deferred request finishes when its deferral completes.
        /// </summary>
        private async Task<CoreWebView2WebResourceResponse> Request(string uri, CoreWebView2WebResourceContext context)
        {
            if (!filters.Exists(filter => filter(uri, context))) return null;
            var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest("GET", uri));
            WebResourceRequested?.Invoke(this, args);
            await args.Finished;
            CoreWebView2WebResourceResponse response = args.Response;
            if (response != null) response.Read();
            return response;
        }
    }
}
