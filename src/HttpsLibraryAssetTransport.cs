/*
 * Streams a single library asset over HTTPS, and only when the grant is for an allowed origin, has
 * valid headers and arrives within its deadline and expiry. Prepare checks the grant and builds a
 * RequestPlan. StreamAsync sends one GET at a time through a fresh handler with redirects,
 * cookies, proxies and decompression turned off. Consume then checks the response headers and
 * passes the body to the caller in chunks. Every await goes through AwaitOwned, which calls Check
 * every 25 ms and aborts the shared OwnedIO if the caller cancels, the selection goes stale, the
 * deadline passes or the grant expires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanneVo.Windows {
    public sealed class HttpsLibraryAssetTransport : ILibraryAssetTransport {
        /// <summary>
        /// Returns seconds on the same scale as deadlines and grant expiry times. Now rejects a
        /// clock that throws, returns a non-finite value or goes backwards.
        /// </summary>
        private readonly Func<double> clock;
        /// <summary>
        /// Optional callback run with the grant when the server answers 401. It is null unless the
        /// internal constructor that takes it is used.
        /// </summary>
        private readonly Action<LibraryAssetGrant> authorizationDenied;
        /// <summary>
        /// Set to 1 while a stream is running and 0 otherwise, so only one StreamAsync runs at a
        /// time per instance.
        /// </summary>
        private int active;
        /// <summary>
        /// MaximumHeaderBytes caps the summed size of request or response headers, as counted by
        /// Header.
        /// </summary>
        const int ChunkBytes = 65536, MaximumHeaderBytes = 16384;
        /// <summary>
        /// Default clock: the Stopwatch timestamp divided by its frequency, which gives monotonic
        /// seconds.
        /// </summary>
        public HttpsLibraryAssetTransport(IEnumerable<string> nativeAllowedOrigins = null)
            : this(nativeAllowedOrigins, () => (double)System.Diagnostics.Stopwatch.GetTimestamp()
                / System.Diagnostics.Stopwatch.Frequency) {
        }
        /// <summary>
        /// Uses the default clock, then sets the 401 callback after the chained constructor has
        /// checked the origins.
        /// </summary>
        internal HttpsLibraryAssetTransport(IEnumerable<string> nativeAllowedOrigins,
            Action<LibraryAssetGrant> onAuthorizationDenied) : this(nativeAllowedOrigins) {
            authorizationDenied = onAuthorizationDenied;
        }
        /// <summary>
        /// Allowed origins as scheme plus host, compared without regard to case. If it stays empty,
        /// every grant is denied in Prepare.
        /// </summary>
        readonly HashSet<string> origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly object clockGate = new object();
        /// <summary>
        /// Last value read from the clock. A later reading may equal it but must not be lower.
        /// </summary>
        double previousTime = double.NegativeInfinity;
        internal HttpsLibraryAssetTransport(IEnumerable<string> nativeAllowedOrigins,
            Func<double> monotonicClock) {
            // The clock is required. The origin list may be null, which leaves no origin allowed.
            if (monotonicClock == null) throw new ArgumentException("Invalid native transport clock.");
            clock = monotonicClock;
            if (nativeAllowedOrigins == null) return;
            int count = 0;
            foreach (string raw in nativeAllowedOrigins) {
                Uri uri;
                // Each entry must be 512 characters or fewer, and at most 16 entries are read.
                // Each must be an absolute HTTPS URL on port 443 whose path is just "/" with no
                // query, in plain ASCII. The seventeenth entry throws.
                if (++count > 16 || raw == null || raw.Length > 512
                    || !Uri.TryCreate(raw, UriKind.Absolute, out uri) || !Https(uri)
                    || uri.AbsolutePath != "/" || uri.Query.Length != 0 || !Plain(raw))
                    throw new ArgumentException("Invalid native HTTPS origin configuration.");
                origins.Add(Origin(uri));
            }
        }
        static LibraryAssetRepository.RepositoryException Failure(LibraryAssetRepository.Error code) {
            return new LibraryAssetRepository.RepositoryException(code);
        }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// The lock keeps the read of the clock and the update of previousTime together as one
        /// step, so calls on other threads cannot make it look as if time went backwards.
        /// </summary>
        double Now() {
            double value;
            lock (clockGate) {
                try { value = clock(); }
                catch { throw Failure(LibraryAssetRepository.Error.Timeout); }
                if (!Finite(value) || value < previousTime)
                    throw Failure(LibraryAssetRepository.Error.Timeout);
                previousTime = value;
                return value;
            }
        }
        /// <summary>
        /// Rejects control characters, space, DEL, non-ASCII characters and backslash.
        /// </summary>
        static bool Plain(string value) {
            foreach (char c in value) if (c <= 32 || c >= 127 || c == '\\') return false;
            return true;
        }
        static bool Https(Uri uri) {
            // Port 443 may be implicit or explicit. Wildcard hosts, user info, fragments and hosts
            // whose type cannot be parsed are refused.
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443
                && uri.Host.Length != 0 && uri.Host.IndexOf('*') < 0
                && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
                && uri.HostNameType != UriHostNameType.Unknown;
        }
        /// <summary>
        /// Keeps the scheme, host and port and drops the path, so the value can be compared with
        /// the allowed set.
        /// </summary>
        static string Origin(Uri uri) { return uri.GetLeftPart(UriPartial.Authority); }
        /// <summary>
        /// The order of checks decides the error: caller cancellation, then a stale selection, then
        /// the deadline (Timeout), then grant expiry. If two conditions hold at once, the earlier
        /// one is reported.
        /// </summary>
        void Check(RequestPlan plan) {
            if (plan.Caller.IsCancellationRequested) throw Failure(LibraryAssetRepository.Error.Cancelled);
            if (plan.Grant.Selection.Binding.Cancellation.IsCancellationRequested)
                throw Failure(LibraryAssetRepository.Error.StaleSelection);
            double now = Now();
            if (now >= plan.Deadline) throw Failure(LibraryAssetRepository.Error.Timeout);
            if (now >= plan.Grant.ExpiresAt) throw Failure(LibraryAssetRepository.Error.Expired);
        }
        /// <summary>
        /// Holds a checked grant together with its deadline, caller token and a private copy of the
        /// grant's headers, for one transfer.
        /// </summary>
        internal sealed class RequestPlan {
            internal readonly LibraryAssetGrant Grant;
            internal readonly double Deadline;
            internal readonly CancellationToken Caller;
            internal readonly Dictionary<string, string> Headers;
            internal RequestPlan(LibraryAssetGrant grant, double deadline, CancellationToken caller,
                Dictionary<string, string> headers) {
                Grant = grant; Deadline = deadline; Caller = caller; Headers = headers;
            }
        }
        /// <summary>
        /// Checks the grant, and its size must be between 1 byte and 64 MiB. The hash must be 64
        /// lowercase hex characters and the kind must be on the fixed list. The URI must pass the
        /// origin checks or Denied is thrown. The selection's document ID must match the binding's
        /// whenever the binding has one.
        /// </summary>
        internal RequestPlan Prepare(LibraryAssetGrant grant, double deadline, CancellationToken caller) {
            if (grant == null || grant.Selection == null || grant.Selection.Binding == null
                || grant.Selection.Binding.Cancellation == null || grant.ExpectedBytes < 1
                || grant.ExpectedBytes > 64L * 1024 * 1024 || !Finite(grant.ExpiresAt) || !Finite(deadline))
                throw Failure(LibraryAssetRepository.Error.InvalidGrant);
            if (grant.Sha256 == null || grant.Sha256.Length != 64 || (grant.Kind != "json"
                && grant.Kind != "pdf" && grant.Kind != "png" && grant.Kind != "jpg"
                && grant.Kind != "jpeg" && grant.Kind != "ympcb")) throw Failure(LibraryAssetRepository.Error.InvalidGrant);
            foreach (char value in grant.Sha256) if (!((value >= '0' && value <= '9') || (value >= 'a' && value <= 'f')))
                throw Failure(LibraryAssetRepository.Error.InvalidGrant);
            Uri uri = grant.RequestUri;
            if (!Https(uri) || uri.OriginalString.Length > 8192 || !Plain(uri.OriginalString)
                || !origins.Contains(Origin(uri))) throw Failure(LibraryAssetRepository.Error.Denied);
            if (grant.Selection.DocumentID == null || (grant.Selection.Binding.ResourceDocumentID != null
                && grant.Selection.DocumentID != grant.Selection.Binding.ResourceDocumentID))
                throw Failure(LibraryAssetRepository.Error.InvalidGrant);
            // Validates the copy of the headers, so later changes to the grant cannot change the
            // plan.
            Dictionary<string, string> headers = grant.CopyNativeHeaders();
            int total = 0;
            foreach (KeyValuePair<string, string> pair in headers) {
                Header(pair.Key, pair.Value, ref total, LibraryAssetRepository.Error.InvalidGrant);
                string name = pair.Key.ToLowerInvariant();
                // Refuses headers that HttpClient or this transport sets itself, or that would
                // change framing, connection, range, encoding or cookie handling. Because the
                // count check is inside the loop, more than 32 headers fail on the first one.
                if (headers.Count > 32 || name == "host" || name == "content-length"
                    || name == "transfer-encoding" || name.StartsWith("proxy-", StringComparison.Ordinal)
                    || name == "cookie" || name == "cookie2" || name == "connection" || name == "keep-alive"
                    || name == "te" || name == "trailer" || name == "upgrade" || name == "range" || name == "expect"
                    || name == "accept-encoding" || name.StartsWith("content-", StringComparison.Ordinal))
                    throw Failure(LibraryAssetRepository.Error.InvalidGrant);
            }
            RequestPlan plan = new RequestPlan(grant, deadline, caller, headers);
            // Check runs first, so an expired or cancelled grant is reported as such rather than
            // as a deadline that is too far away.
            Check(plan);
            // Deadlines more than 600 seconds ahead are refused, which limits how long a transfer
            // can hold the busy flag.
            if (deadline - Now() > 600.0) throw Failure(LibraryAssetRepository.Error.InvalidRequest);
            return plan;
        }
        /// <summary>
        /// A new handler for each request: it does not follow redirects, decompress, send cookies
        /// or credentials, or use a proxy. MaxResponseHeadersLength is in kilobytes, so 16 matches
        /// MaximumHeaderBytes.
        /// </summary>
        internal static HttpClientHandler CreateHandler() {
            return new HttpClientHandler {
                AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false, UseDefaultCredentials = false, Credentials = null,
                PreAuthenticate = false, UseProxy = false, Proxy = null,
                ClientCertificateOptions = ClientCertificateOption.Manual,
                MaxResponseHeadersLength = 16
            };
        }
        public async Task<LibraryAssetResponse> StreamAsync(LibraryAssetGrant grant, double deadline,
            CancellationToken cancellation, Action<byte[], int, int> receive) {
            if (receive == null) throw Failure(LibraryAssetRepository.Error.InvalidRequest);
            RequestPlan prepared = Prepare(grant, deadline, cancellation);
            // Busy is thrown before the try, so the finally below only clears a flag this call set
            // itself and never the flag of the call that is running.
            if (Interlocked.CompareExchange(ref active, 1, 0) != 0) throw Failure(LibraryAssetRepository.Error.Busy);
            try {
            try {
            using (OwnedIO io = new OwnedIO(cancellation))
            using (HttpClientHandler handler = CreateHandler())
            using (HttpClient http = new HttpClient(handler, false))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, grant.RequestUri)) {
                // The timeout is infinite because AwaitOwned enforces the plan's deadline instead.
                http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                http.MaxResponseContentBufferSize = 64L * 1024 * 1024;
                NativeClientVersion.Apply(request);
                // The version header is applied first and HTTP/1.1 is then fixed, and identity
                // encoding is asked for, which matches the response checks.
                request.Version = new Version(1, 1);
                request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                foreach (KeyValuePair<string, string> pair in prepared.Headers) {
                    // A grant header may not replace the client version header. A name that
                    // TryAddWithoutValidation refuses, such as a content header, fails with
                    // InvalidGrant.
                    if (string.Equals(pair.Key, NativeClientVersion.HeaderName, StringComparison.OrdinalIgnoreCase)
                        || !request.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                        throw Failure(LibraryAssetRepository.Error.InvalidGrant);
                }
                Check(prepared);
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed and
                // not buffered. If the plan fails after the send, the response is disposed.
                HttpResponseMessage response = await AwaitOwned(http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, io.Stop.Token), prepared, io, value => value.Dispose())
                    .ConfigureAwait(false);
                // Storing the response in io lets Abort and Dispose release it.
                io.Response = response;
                return await Consume(prepared, io, receive).ConfigureAwait(false);
            }
            } catch (Exception error) { throw Sanitize(error, prepared); }
            } finally { Interlocked.Exchange(ref active, 0); }
        }
        /// <summary>
        /// A RepositoryException passes through unchanged. Any other error is first checked against
        /// the plan, so that cancellation, timeout or expiry is reported in place of a generic
        /// TransportFailed.
        /// </summary>
        Exception Sanitize(Exception error, RequestPlan plan) {
            LibraryAssetRepository.RepositoryException typed = error as LibraryAssetRepository.RepositoryException;
            if (typed != null) return typed;
            try { Check(plan); } catch (LibraryAssetRepository.RepositoryException typedStop) { return typedStop; } catch { }
            return Failure(LibraryAssetRepository.Error.TransportFailed);
        }
        /// <summary>
        /// Waits for an operation while calling Check about every 25 ms. At the first failure it
        /// records the error and aborts io, but keeps waiting until the operation ends so it is
        /// never left running. The recorded error wins over the operation's own error. A result
        /// that completes after a failure, or that fails the final Check, is handed to
        /// retireResult.
        /// </summary>
        async Task<T> AwaitOwned<T>(Task<T> operation, RequestPlan plan, OwnedIO io, Action<T> retireResult = null) {
            Exception stopped = null;
            while (!operation.IsCompleted) {
                if (stopped == null) {
                    try { Check(plan); }
                    catch (Exception violation) { stopped = violation; io.Abort(); }
                }
                await Task.WhenAny(operation, Task.Delay(25)).ConfigureAwait(false);
            }
            T result;
            try { result = await operation.ConfigureAwait(false); }
            catch { if (stopped != null) throw stopped; throw; }
            try {
                if (stopped != null) throw stopped;
                Check(plan);
                return result;
            } catch {
                if (retireResult != null) retireResult(result);
                throw;
            }
        }
        /// <summary>
        /// Names must use token characters and be 128 characters or fewer. Values must be printable
        /// ASCII of at most 4096 characters, so a tab is refused. Each pair adds its name and value
        /// lengths plus 4, for ": " and CRLF. For example, "Accept: x" adds 6 + 1 + 4 = 11 to the
        /// total.
        /// </summary>
        static void Header(string name, string value, ref int total, LibraryAssetRepository.Error code) {
            if (string.IsNullOrEmpty(name) || name.Length > 128 || value == null || value.Length > 4096)
                throw Failure(code);
            foreach (char c in name) {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || "!#$%&'*+-.^_`|~".IndexOf(c) >= 0)) throw Failure(code);
            }
            foreach (char c in value) if (c < 32 || c >= 127) throw Failure(code);
            total += name.Length + value.Length + 4;
            if (total > MaximumHeaderBytes) throw Failure(code);
        }
        static void ResponseHeaders(HttpResponseMessage response, RequestPlan plan) {
            // A 426 is reported as UpdateRequired before the general rule that only 200 is
            // accepted.
            if (response != null && response.StatusCode == HttpStatusCode.UpgradeRequired)
                throw Failure(LibraryAssetRepository.Error.UpdateRequired);
            // The request URI must not have changed, so any redirect or rewrite is rejected.
            if (response == null || response.StatusCode != HttpStatusCode.OK || response.RequestMessage == null
                || response.RequestMessage.RequestUri == null
                || response.RequestMessage.RequestUri.AbsoluteUri != plan.Grant.RequestUri.AbsoluteUri
                || response.Content == null) throw Failure(LibraryAssetRepository.Error.HttpRejected);
            int total = 0, count = 0;
            // Response and content headers share one budget: 64 values in total and
            // MaximumHeaderBytes of size.
            foreach (KeyValuePair<string, IEnumerable<string>> pair in response.Headers)
                foreach (string value in pair.Value) {
                    if (++count > 64) throw Failure(LibraryAssetRepository.Error.HttpRejected);
                    Header(pair.Key, value, ref total, LibraryAssetRepository.Error.HttpRejected);
                }
            foreach (KeyValuePair<string, IEnumerable<string>> pair in response.Content.Headers) {
                foreach (string value in pair.Value) {
                    if (++count > 64) throw Failure(LibraryAssetRepository.Error.HttpRejected);
                    Header(pair.Key, value, ref total, LibraryAssetRepository.Error.HttpRejected);
                }
            }
            // Only a single body with a fixed length is accepted, so chunked or partial responses
            // are refused.
            if (response.Headers.Contains("Transfer-Encoding")
                || response.Content.Headers.Contains("Content-Range")) throw Failure(LibraryAssetRepository.Error.HttpRejected);
            IEnumerable<string> values;
            // Content-Encoding may appear only once, and only as "identity".
            if (response.Content.Headers.TryGetValues("Content-Encoding", out values)) {
                int encodings = 0;
                foreach (string value in values) if (++encodings > 1 || !string.Equals(value, "identity",
                    StringComparison.OrdinalIgnoreCase)) throw Failure(LibraryAssetRepository.Error.HttpRejected);
            }
            if (!response.Content.Headers.TryGetValues("Content-Length", out values)) throw Failure(LibraryAssetRepository.Error.HttpRejected);
            int matches = 0;
            foreach (string raw in values) {
                // Exactly one Content-Length value is allowed, made only of digits. A 20-digit
                // value passes the length limit but is too large to parse, so it is rejected as
                // well.
                if (++matches != 1 || raw.Length == 0 || raw.Length > 20) throw Failure(LibraryAssetRepository.Error.HttpRejected);
                foreach (char c in raw) if (c < '0' || c > '9') throw Failure(LibraryAssetRepository.Error.HttpRejected);
                long parsed;
                if (!long.TryParse(raw, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed)
                    || parsed != plan.Grant.ExpectedBytes) throw Failure(LibraryAssetRepository.Error.HttpRejected);
            }
            // Catches a header that is present but has no values, where the loop above never runs.
            if (matches != 1) throw Failure(LibraryAssetRepository.Error.HttpRejected);
        }
        /// <summary>
        /// Holds the cancellation source, response and body stream of one transfer. Abort cancels
        /// the source and disposes the response and stream, and each step ignores its own errors so
        /// the next one still runs. Dispose releases the stream, then the response, then the
        /// source.
        /// </summary>
        sealed class OwnedIO : IDisposable {
            internal readonly CancellationTokenSource Stop;
            internal HttpResponseMessage Response;
            internal Stream Input;
            internal OwnedIO(CancellationToken caller) { Stop = CancellationTokenSource.CreateLinkedTokenSource(caller); }
            internal void Abort() { try { Stop.Cancel(); } catch { } try { if (Response != null) Response.Dispose(); } catch { } try { if (Input != null) Input.Dispose(); } catch { } }
            public void Dispose() { try { if (Input != null) Input.Dispose(); } finally { try { if (Response != null) Response.Dispose(); } finally { Stop.Dispose(); } } }
        }
        async Task<LibraryAssetResponse> Consume(RequestPlan plan, OwnedIO io,
            Action<byte[], int, int> receive) {
            // The callback runs before any checks. A 401 response then still fails in
            // ResponseHeaders with HttpRejected.
            if (io.Response != null && io.Response.StatusCode == HttpStatusCode.Unauthorized
                && authorizationDenied != null) authorizationDenied(plan.Grant);
            Check(plan);
            ResponseHeaders(io.Response, plan);
            Stream input = await AwaitOwned(io.Response.Content.ReadAsStreamAsync(), plan, io, stream => stream.Dispose())
                .ConfigureAwait(false);
            io.Input = input;
            // The same buffer is reused for every read, so receive must copy what it needs before
            // it returns.
            byte[] buffer = new byte[ChunkBytes];
            long transferred = 0;
            while (true) {
                Check(plan);
                // Asks for one byte more than is still expected, so a body that is too long shows
                // up. For example, with 100 expected and 0 read, 101 bytes are requested and a
                // 101-byte read throws SizeMismatch. Once all 100 have arrived, 1 byte is
                // requested and only a read of 0 ends the loop cleanly.
                int wanted = (int)Math.Min(buffer.Length, plan.Grant.ExpectedBytes - transferred + 1);
                int count = await AwaitOwned(io.Input.ReadAsync(buffer, 0, wanted, io.Stop.Token),
                    plan, io).ConfigureAwait(false);
                Check(plan);
                if (count == 0) break;
                if (count < 0 || count > wanted || count > plan.Grant.ExpectedBytes - transferred)
                    throw Failure(LibraryAssetRepository.Error.SizeMismatch);
                receive(buffer, 0, count);
                transferred += count;
                Check(plan);
            }
            // An early end of stream leaves transferred short of the expected size.
            if (transferred != plan.Grant.ExpectedBytes) throw Failure(LibraryAssetRepository.Error.SizeMismatch);
            Check(plan);
            return new LibraryAssetResponse(plan.Grant.RequestUri, 200, transferred, false);
        }
        /// <summary>
        /// Runs Consume on a ready response, with the plan's caller token linked in. The response
        /// is disposed when it finishes, and errors are sanitized the same way as in StreamAsync.
        /// </summary>
        internal async Task<LibraryAssetResponse> ConsumeForTestAsync(RequestPlan plan,
            HttpResponseMessage response, Action<byte[], int, int> receive) {
            try {
                using (OwnedIO io = new OwnedIO(plan.Caller)) {
                    io.Response = response;
                    return await Consume(plan, io, receive).ConfigureAwait(false);
                }
            } catch (Exception error) {
                throw Sanitize(error, plan);
            }
        }
    }
}
