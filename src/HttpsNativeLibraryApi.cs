/*
 * Sends small JSON POST requests to a fixed set of account, session and library-grant paths under
 * NativeLibraryAuthority.Origin and returns the raw response body bytes, within a caller-supplied
 * deadline measured on an injectable monotonic clock. PostAsync checks its inputs, serializes the
 * body and sends it under a linked cancellation source. AdmitResponse then maps the status code to
 * a NativeLibraryError and checks the headers before the body is read up to the declared length.
 * ActiveResponse lets the cancellation callback dispose the in-flight response so a stalled read
 * ends. The remaining types hold asset selections, grants and transport responses, and their
 * ToString output is redacted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LanneVo.Windows
{
    public sealed class HttpsNativeLibraryApi : INativeLibraryApi
    {
        /// <summary>
        /// No byte-order mark, and the second argument makes encoding throw on invalid surrogates
        /// instead of silently substituting characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly Func<double> clock;

        /// <summary>
        /// Stopwatch ticks divided by Frequency give seconds from an arbitrary start that
        /// wall-clock changes do not move.
        /// </summary>
        public HttpsNativeLibraryApi() : this(delegate { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }) { }
        /// <summary>
        /// Deadlines passed to PostAsync must be on the same seconds scale as whatever clock is
        /// supplied here.
        /// </summary>
        internal HttpsNativeLibraryApi(Func<double> monotonicClock) { clock = monotonicClock; }

        /// <summary>
        /// Status checks run first: 426 maps to UpdateRequired, 401 to Denied, and 403 or any other
        /// non-200 status to Unavailable. A 200 still fails with InvalidResponse unless its request
        /// URI matches expected, it has no Location or Transfer-Encoding, its type is JSON with no
        /// charset or utf-8, it has no content encoding, and Content-Length is 1 to 16384. For
        /// example, 0 or 16385 fail and 16384 passes. The returned length is the exact byte count
        /// the read loop must reach.
        /// </summary>
        internal static long AdmitResponse(HttpResponseMessage response, Uri expected)
        {
            if (response == null) throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
            if (response.StatusCode == HttpStatusCode.UpgradeRequired) throw NativeLibraryAuthority.Failure(NativeLibraryError.UpdateRequired);
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw NativeLibraryAuthority.Failure(NativeLibraryError.Denied);
            if (response.StatusCode == HttpStatusCode.Forbidden) throw NativeLibraryAuthority.Failure(NativeLibraryError.Unavailable);
            if (response.StatusCode != HttpStatusCode.OK) throw NativeLibraryAuthority.Failure(NativeLibraryError.Unavailable);
            HttpContent content = response.Content;
            if (response.RequestMessage == null || response.RequestMessage.RequestUri != expected || content == null || response.Headers.Location != null || response.Headers.Contains("Transfer-Encoding") ||
                content.Headers.ContentType == null || !string.Equals(content.Headers.ContentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
                (content.Headers.ContentType.CharSet != null && !string.Equals(content.Headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase)) ||
                !content.Headers.ContentLength.HasValue || content.Headers.ContentLength.Value < 1 || content.Headers.ContentLength.Value > 16384 || content.Headers.ContentEncoding.Count != 0)
                throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
            return content.Headers.ContentLength.Value;
        }

        public async Task<byte[]> PostAsync(string path, IDictionary<string, object> body, string bearer, double deadline, CancellationToken cancellation)
        {
            // Only these five exact paths are accepted, so anything else fails before any network
            // activity.
            if (path != "/v1/account/challenge" && path != "/v1/account/login" && path != "/v1/session/logout" && path != "/v1/session/refresh" && path != "/v1/library/grants") throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
            // A bearer is optional, but when present it must pass Opaque before it is placed in
            // the Authorization header.
            if (bearer != null && !NativeLibraryAuthority.Opaque(bearer)) throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
            // A NaN, infinite or non-positive remaining time is reported as Timeout. For example,
            // deadline 100.0 at clock 99.5 leaves 0.5 seconds.
            double remaining = deadline - clock();
            if (double.IsNaN(remaining) || double.IsInfinity(remaining) || remaining <= 0) throw NativeLibraryAuthority.Failure(NativeLibraryError.Timeout);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The serializer is capped at 4096 characters and four levels of nesting.
            serializer.MaxJsonLength = 4096;
            serializer.RecursionLimit = 4;
            byte[] bytes = Utf8.GetBytes(serializer.Serialize(body));
            // Bytes are checked again after encoding, because multi-byte characters can push a
            // string under the character limit past 4096 bytes.
            if (bytes.Length > 4096) throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (HttpClientHandler handler = HttpsLibraryAssetTransport.CreateHandler())
            using (HttpClient client = new HttpClient(handler, false))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(NativeLibraryAuthority.Origin + path))) {
                // The holder is shared with the cancellation callback registered below.
                ActiveResponse active = new ActiveResponse(client);
                // The timer fires after the smaller of 30 seconds and the remaining time, so 45
                // remaining gives 30 and 0.5 gives 0.5. The infinite client timeout leaves this
                // timer as the only time limit.
                linked.CancelAfter(TimeSpan.FromSeconds(Math.Min(30, remaining)));
                client.Timeout = Timeout.InfiniteTimeSpan;
                NativeClientVersion.Apply(request);
                // Asking for identity encoding matches AdmitResponse, which rejects any
                // Content-Encoding.
                request.Version = new Version(1, 1); request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                if (bearer != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
                request.Content = new ByteArrayContent(bytes); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); request.Content.Headers.ContentType.CharSet = "utf-8";
                active.activeResponse = null;
                CancellationTokenRegistration abort = linked.Token.Register(active.Abort);
                try {
                    // ResponseHeadersRead returns as soon as headers arrive, so AdmitResponse can
                    // reject a response before its body is read.
                    HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                    using (response) {
                        // Publishing the response lets Abort dispose it, ending a ReadAsync that
                        // is blocked on the network.
                        Interlocked.Exchange(ref active.activeResponse, response);
                        long declared = AdmitResponse(response, request.RequestUri);
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (MemoryStream output = new MemoryStream()) {
                            byte[] buffer = new byte[4096]; int read;
                            // The loop fails as soon as a chunk would exceed the declared length.
                            // For example, with 100 declared and 96 held, a read of 8 gives 104
                            // and throws.
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) != 0) { if (output.Length + read > declared) throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse); output.Write(buffer, 0, read); }
                            // A short body fails, and so does a complete body that finishes at or
                            // after the deadline.
                            if (output.Length != declared || clock() >= deadline) throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
                            return output.ToArray();
                        }
                    }
                }
                catch (NativeLibraryException) { throw; }
                catch (Exception error) when (error is OperationCanceledException || linked.IsCancellationRequested) {
                    if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
                    throw NativeLibraryAuthority.Failure(NativeLibraryError.Timeout);
                }
                catch { throw NativeLibraryAuthority.Failure(NativeLibraryError.Unavailable); }
                finally {
                    // Serialized request bytes are wiped on success and failure alike. Disposing
                    // the registration keeps Abort from running after the using blocks end.
                    Array.Clear(bytes, 0, bytes.Length);
                    abort.Dispose();
                }
            }
        }

        private sealed class ActiveResponse
        {
            public ActiveResponse(HttpClient value) { client = value; }
            public HttpClient client;
            public HttpResponseMessage activeResponse;
            public void Abort()
            {
                // Comparing against null and writing null is an atomic read that leaves the field
                // unchanged.
                HttpResponseMessage response = Interlocked.CompareExchange(ref activeResponse, null, null);
                try { if (response != null) response.Dispose(); } catch { }
                // If the client has already been disposed, the resulting ObjectDisposedException
                // is ignored.
                try { client.CancelPendingRequests(); } catch (ObjectDisposedException) { }
            }
        }
    }
    #region Native library shared Windows HTTPS interfaces and grant values

    public sealed class LibraryAssetSelection { public readonly LibraryRequestBinding Binding; public readonly string AssetID; public readonly string DocumentID; public LibraryAssetSelection(LibraryRequestBinding binding, string assetID, string documentID) { Binding = binding; AssetID = assetID; DocumentID = documentID; }
        /// <summary>
        /// Bindings must be the same instance and both IDs must be equal strings. A null argument
        /// gives false.
        /// </summary>
        internal bool Same(LibraryAssetSelection other) { return other != null && object.ReferenceEquals(Binding, other.Binding) && AssetID == other.AssetID && DocumentID == other.DocumentID; } }

    /// <summary>The public description is fully redacted.</summary>
    [System.Diagnostics.DebuggerDisplay("Native library authorization (redacted)")]
    public sealed class LibraryAssetGrant
    {
        public readonly LibraryAssetSelection Selection;
        public readonly string Kind;
        public readonly string Sha256;
        public readonly long ExpectedBytes;
        public readonly double ExpiresAt;
        private readonly Uri uri;
        /// <summary>
        /// The request URI is hidden from debugger views, in line with the redacted display.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public Uri RequestUri { get { return uri; } }
        private readonly Dictionary<string, string> headers;
        public LibraryAssetGrant(LibraryAssetSelection selection, string kind, long bytes, string sha256, double expiresAt, Uri requestUri, IDictionary<string, string> nativeHeaders)
        {
            Selection = selection; Kind = kind; ExpectedBytes = bytes; Sha256 = sha256; ExpiresAt = expiresAt; uri = requestUri;
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each header is checked as it is copied: at most 32 entries, names of 1 to 128 token
            // characters, and values up to 4096 characters with no control characters, tab
            // included. Host, Content-Length, Transfer-Encoding and Connection are refused, and
            // names plus values may total at most 16384 characters. Names differing only in case
            // collide in Add and throw. A null dictionary leaves the grant with no headers.
            if (nativeHeaders != null) { int total = 0; foreach (KeyValuePair<string, string> pair in nativeHeaders) { if (headers.Count >= 32 || pair.Key == null || pair.Value == null || pair.Key.Length == 0 || pair.Key.Length > 128 || pair.Value.Length > 4096) throw new ArgumentException("Invalid native library request."); foreach (char ch in pair.Key) if ((ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') && (ch < '0' || ch > '9') && "!#$%&'*+-.^_`|~".IndexOf(ch) < 0) throw new ArgumentException("Invalid native library request."); foreach (char ch in pair.Value) if (ch < 0x20 || ch == 0x7f) throw new ArgumentException("Invalid native library request."); if (string.Equals(pair.Key, "Host", StringComparison.OrdinalIgnoreCase) || string.Equals(pair.Key, "Content-Length", StringComparison.OrdinalIgnoreCase) || string.Equals(pair.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || string.Equals(pair.Key, "Connection", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid native library request."); total += pair.Key.Length + pair.Value.Length; if (total > 16384) throw new ArgumentException("Invalid native library request."); headers.Add(pair.Key, pair.Value); } }
        }
        /// <summary>
        /// A fresh case-insensitive copy is returned, so changes by the caller never reach the
        /// stored headers.
        /// </summary>
        public Dictionary<string,string> CopyNativeHeaders() { return new Dictionary<string,string>(headers, StringComparer.OrdinalIgnoreCase); }
        public override string ToString() { return "Native library authorization (redacted)"; }
    }

    public sealed class LibraryAssetResponse
    {
        internal readonly Uri Url;
        internal readonly int Status;
        internal readonly long? DeclaredBytes;
        internal readonly bool Redirected;
        /// <summary>
        /// Status is an integer code, and DeclaredBytes stays null when no length was declared.
        /// </summary>
        public LibraryAssetResponse(Uri url, int status, long? bytes, bool redirected) { Url = url; Status = status; DeclaredBytes = bytes; Redirected = redirected; }
        public override string ToString() { return "Native library transport response (redacted)"; }
    }
    #endregion
}
