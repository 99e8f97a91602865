/*
 * Keeps the signed-in session for a native asset library and issues short-lived, per-asset
 * download grants against it. Login and refresh run through a remote API, and their JSON replies
 * are checked strictly before any token is kept. The access token stays in memory only, while the
 * refresh credential is written to a vault so a later run can reconnect without a password. The
 * public operations take one semaphore, so only one runs at a time. A generation counter, bumped
 * on every sign-in, refresh, logout or retirement, makes replies that arrive after a newer
 * transition fail instead of overwriting the newer state.
 */
namespace LanneVo.Windows {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Shows fixed text in the debugger and in ToString rather than field values, so tokens and the
    /// account address never appear there.
    /// </summary>
    [DebuggerDisplay("Native library authority (redacted)")]
    public sealed class NativeLibraryAuthority : ILibraryAssetAuthority {
        /// <summary>
        /// Read once, when the type is initialised, from the "LibraryOrigin" app setting, with a
        /// built-in fallback. Every returned asset URL must start with exactly this string.
        /// </summary>
        public static readonly string Origin = System.Configuration.ConfigurationManager.AppSettings["LibraryOrigin"] ?? "https://203.0.113.10";
        private readonly WindowsLibraryCatalog catalog;
        /// <summary>
        /// Board ID to phone key, copied from the catalog once in the constructor. A board absent
        /// from it is rejected by Selection, and its value is sent as "phoneKey" in grant requests.
        /// </summary>
        private readonly Dictionary<string, string> phones;
        private readonly INativeLibraryApi api;
        /// <summary>
        /// Allows one LoginAsync, LogoutAsync, ConnectAsync or AuthorizeAsync at a time, so session
        /// transitions do not interleave.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        private readonly INativeRefreshStore vault;
        /// <summary>
        /// Guards the in-memory session fields, grants, generation and lastTime. Where both locks
        /// are taken, credentials is taken first and gate second.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Held across vault reads and writes and generation changes, so that storing the refresh
        /// credential and bumping the generation cannot interleave.
        /// </summary>
        private readonly object credentials = new object();
        /// <summary>
        /// Each issued grant with the generation it was issued under. A grant counts only while
        /// that generation is still current.
        /// </summary>
        private readonly Dictionary<LibraryAssetGrant, long> grants = new Dictionary<LibraryAssetGrant, long>();
        private readonly Func<double> clock;
        private string access;
        private string installation;
        private string accountEmail;
        /// <summary>
        /// Server session epoch of the accepted session. A refresh must return a larger one, and a
        /// grant reply must echo it.
        /// </summary>
        private long epoch;
        /// <summary>
        /// Rises monotonically; compared against SessionTransition.Generation before any reply is
        /// committed.
        /// </summary>
        private long generation;
        private bool establishedSession;
        /// <summary>
        /// Clock reading in seconds at which the access token stops being usable.
        /// </summary>
        private double accessUntil;
        /// <summary>
        /// Last reading returned by Now, used to reject a clock that runs backwards.
        /// </summary>
        private double lastTime = double.NegativeInfinity;

        /// <summary>
        /// Uses Stopwatch ticks divided by Frequency as a monotonic clock in seconds.
        /// </summary>
        public NativeLibraryAuthority(
            WindowsLibraryCatalog nativeCatalog, INativeLibraryApi nativeApi, INativeRefreshStore nativeVault)
            : this(
                nativeCatalog, nativeApi, nativeVault,
                () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency) {}

        /// <summary>
        /// Accepts any seconds-valued clock; it must never go backwards, or Now throws Timeout.
        /// </summary>
        internal NativeLibraryAuthority(
            WindowsLibraryCatalog nativeCatalog,
            INativeLibraryApi nativeApi,
            INativeRefreshStore nativeVault,
            Func<double> monotonicClock) {
            if (nativeCatalog == null || nativeApi == null || nativeVault == null || monotonicClock == null) {
                throw new ArgumentException("Missing native library configuration.");
            }
            this.catalog = nativeCatalog;
            // Taken as a snapshot, so later changes to the catalog's board groups are not seen
            // here.
            this.phones = catalog.CopyBoardGroups();
            this.api = nativeApi;
            this.vault = nativeVault;
            this.clock = monotonicClock;
        }

        public override string ToString() { return "Native library authority (redacted)"; }
        /// <summary>
        /// Single place that turns an error code into the exception type every caller of this class
        /// sees.
        /// </summary>
        internal static NativeLibraryException Failure(NativeLibraryError code) {
            return new NativeLibraryException(code);
        }
        /// <summary>
        /// Returns the clock in seconds and throws Timeout if the reading is NaN, infinite or below
        /// the previous reading. This makes every deadline comparison in the class rest on a
        /// non-decreasing time.
        /// </summary>
        private double Now() {
            lock (gate) {
                var current = clock();
                if (double.IsNaN(current) || double.IsInfinity(current) || current < lastTime) {
                    throw Failure(NativeLibraryError.Timeout);
                }
                lastTime = current;
                return current;
            }
        }
        /// <summary>
        /// True only while a token is held and has not yet expired. HasAcceptedSession, by
        /// contrast, ignores expiry.
        /// </summary>
        public bool IsConnected { get { lock (gate) return access != null && Now() < accessUntil; } }
        internal bool HasAcceptedSession { get { lock (gate) return access != null && installation != null; } }
        internal bool HasEstablishedSession { get { lock (gate) return establishedSession; } }

        /// <summary>
        /// Accepts exactly 43 characters, each an ASCII letter, a digit, '-' or '_'. Null or any
        /// other length gives false. Access, refresh and grant tokens must all pass this check.
        /// </summary>
        internal static bool Opaque(string value) {
            if (value == null || value.Length != 43) return false;
            foreach (var symbol in value) {
                if ((symbol < 'a' || symbol > 'z') && (symbol < 'A' || symbol > 'Z') &&
                    (symbol < '0' || symbol > '9') && symbol != '-' && symbol != '_') {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Any broken expectation, whether in a server reply or in caller input, is reported as
        /// InvalidResponse.
        /// </summary>
        private static void Require(bool value) {
            if (!value) throw Failure(NativeLibraryError.InvalidResponse);
        }
        /// <summary>
        /// Caller must hold gate. Clears only in-memory state: the vault keeps its refresh
        /// credential.
        /// </summary>
        private void ClearMemoryLocked() {
            access = null;
            installation = null;
            accountEmail = null;
            epoch = 0L;
            accessUntil = 0;
            grants.Clear();
            establishedSession = false;
        }
        /// <summary>
        /// Takes a new generation and records the prior epoch and installation before wiping
        /// memory. A later refresh can then check continuity against them, and any operation still
        /// in flight under the old generation fails its generation check. With preserveEstablished,
        /// HasEstablishedSession survives the wipe, as it does on refresh.
        /// </summary>
        private SessionTransition BeginTransition(bool preserveEstablished = false) {
            lock (credentials) {
                lock (gate) {
                    var transition = new SessionTransition {
                        Generation = ++generation,
                        PriorEpoch = epoch,
                        PriorInstallation = installation,
                    };
                    var previouslyEstablished = establishedSession;
                    ClearMemoryLocked();
                    if (preserveEstablished) establishedSession = previouslyEstablished;
                    return transition;
                }
            }
        }
        /// <summary>
        /// Does nothing if the generation is negative or no longer current, so a stale failure
        /// cannot wipe a newer session. Otherwise it bumps the generation, clears memory and then
        /// clears the vault, turning any vault error into Storage.
        /// </summary>
        private void Forget(long expectedGeneration) {
            lock (credentials) {
                lock (gate) {
                    if (expectedGeneration < 0 || generation != expectedGeneration) return;
                    ++generation;
                    ClearMemoryLocked();
                }
                try { vault.Clear(); }
                catch { throw Failure(NativeLibraryError.Storage); }
            }
        }
        /// <summary>
        /// Revoking a grant ends the whole session it belongs to, vault included. A null grant, an
        /// unknown grant, or one from an older generation is ignored.
        /// </summary>
        internal void Revoke(LibraryAssetGrant issuingGrant) {
            if (issuingGrant == null) return;
            lock (credentials) {
                long grantGeneration;
                lock (gate) {
                    if (!grants.TryGetValue(issuingGrant, out grantGeneration) || grantGeneration != generation) {
                        return;
                    }
                }
                Forget(grantGeneration);
            }
        }
        public string AccountEmail { get { lock (gate) return accountEmail; } }
        internal static bool AccountInput(string email, string password, out string normalized) {
            normalized = email == null ? null : email.Trim().ToLowerInvariant();
            if (normalized == null || normalized.Length > 254 || password == null ||
                password.IndexOf('\0') >= 0) {
                return false;
            }
            foreach (var symbol in normalized) {
                if (symbol > 127 || char.IsControl(symbol)) return false;
            }
            try {
                // The strict encoder throws on an unpaired surrogate, so such passwords are
                // rejected along with those over 512 UTF-8 bytes.
                if (new UTF8Encoding(false, true).GetByteCount(password) > 512) return false;
            }
            catch (ArgumentException) { return false; }
            var characters = 0;
            // Counts a surrogate pair once, so the 12 to 128 limit is measured in code points and
            // not UTF-16 units.
            foreach (var unit in password) if (!char.IsLowSurrogate(unit)) characters++;
            if (characters < 12 || characters > 128) return false;
            var at = normalized.IndexOf('@');
            if (at < 1 || at > 64) return false;
            const string Pattern =
                "\\A[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*" +
                "@[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+\\z";
            // The local-part character set has no '@', so a match means exactly one '@' and a
            // domain of at least two labels.
            return Regex.IsMatch(normalized, Pattern);
        }
        /// <summary>
        /// Unlike Forget, this leaves the vault untouched. Only memory is cleared and the
        /// generation bumped, so a pending reply cannot be committed.
        /// </summary>
        internal void RetireForUpdate() {
            lock (credentials) {
                lock (gate) {
                    ++generation;
                    ClearMemoryLocked();
                }
            }
        }
        /// <summary>
        /// Fetches a login challenge, solves its proof on a worker thread and returns the login
        /// request body. The challenge must still be unexpired both before and after solving: with
        /// started at 100 and expiresIn at 60, both checks need Now() below 160.
        /// </summary>
        private async Task<Dictionary<string, object>> LoginBody(
            string email, string password, CancellationToken cancellation) {
            var started = Now();
            var challenge = Parse(await api.PostAsync(
                "/v1/account/challenge",
                new Dictionary<string, object> { { "action", "login" }, { "email", email } },
                null,
                started + 30,
                cancellation).ConfigureAwait(false));
            Exact(challenge, "schemaVersion", "challengeID", "nonce", "difficulty", "expiresIn");
            Require(Number(challenge, "schemaVersion") == 1);
            var id = Text(challenge, "challengeID");
            var nonce = Text(challenge, "nonce");
            var difficulty = Number(challenge, "difficulty");
            var expires = Number(challenge, "expiresIn");
            Require(Now() < started + expires);
            var solveStarted = Now();
            var proof = await Task.Run(
                () => NativeLoginProof.Solve(id, nonce, "login", difficulty, expires, solveStarted, Now, cancellation),
                cancellation).ConfigureAwait(false);
            Require(Now() < started + expires);
            return new Dictionary<string, object> {
                { "email", email },
                { "password", password },
                { "challengeID", id },
                { "proofNonce", proof },
            };
        }
        /// <summary>
        /// Sign-in starts a fresh transition without preserving the established flag, so a failed
        /// login leaves no session in memory.
        /// </summary>
        public async Task LoginAsync(string email, string password, CancellationToken cancellation) {
            if (!AccountInput(email, password, out var normalized)) throw Failure(NativeLibraryError.InvalidResponse);
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                var transition = BeginTransition();
                var started = Now();
                var body = await LoginBody(normalized, password, cancellation).ConfigureAwait(false);
                byte[] bytes;
                try {
                    bytes = await api.PostAsync(
                        "/v1/account/login",
                        body,
                        null,
                        started + 30,
                        cancellation).ConfigureAwait(false);
                } finally {
                    // Runs whether or not the post succeeds, so the request dictionary no longer
                    // holds the password.
                    body.Clear();
                    password = null;
                }
                var response = Parse(bytes);
                Exact(response, "schemaVersion", "account", "session");
                Require(Number(response, "schemaVersion") == 1);
                var account = Map(response, "account");
                Exact(account, "id", "email", "emailVerified");
                var accountID = Text(account, "id");
                // The account ID must be 32 lowercase hexadecimal characters.
                Require(accountID.Length == 32);
                foreach (var symbol in accountID) {
                    Require((symbol >= 'a' && symbol <= 'f') || (symbol >= '0' && symbol <= '9'));
                }
                // The server must echo the same normalised address and report it verified, or the
                // session is not accepted.
                Require(Text(account, "email") == normalized &&
                    account.Values.TryGetValue("emailVerified", out var verified) &&
                    verified is bool && (bool)verified);
                // Passes refresh as false, so no continuity with a prior installation is demanded.
                AcceptSession(Map(response, "session"), started, false, transition);
                lock (gate) {
                    // A logout or retirement that happened after the session was stored makes this
                    // fail, so the email is not attached to a newer state.
                    Require(generation == transition.Generation);
                    accountEmail = normalized;
                }
                cancellation.ThrowIfCancellationRequested();
            } catch (NativeLibraryException exception) {
                // Only UpdateRequired triggers retirement here; other failures are rethrown as
                // they are.
                if (exception.Code == NativeLibraryError.UpdateRequired) RetireForUpdate();
                throw;
            } finally {
                serial.Release();
            }
        }
        /// <summary>
        /// Logs out on the server when a usable token can be found, and always tries to wipe local
        /// state. Memory is cleared before the logout call goes out, and the finally block clears
        /// the vault too.
        /// </summary>
        public async Task LogoutAsync(CancellationToken cancellation) {
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            var generation = -1L;
            try {
                string token = null;
                lock (gate) {
                    // An expired token is not reused. Without a live one, the stored refresh
                    // credential is exchanged for one.
                    if (access != null && Now() < accessUntil) token = access;
                }
                if (token == null) {
                    string stored;
                    SessionTransition transition;
                    lock (credentials) {
                        try { stored = vault.Load(); }
                        catch { throw Failure(NativeLibraryError.Storage); }
                        transition = BeginTransition();
                    }
                    if (Opaque(stored)) {
                        var started = Now();
                        var response = Parse(await api.PostAsync(
                            "/v1/session/refresh",
                            new Dictionary<string, object> { { "refreshCredential", stored } },
                            null,
                            started + 30,
                            cancellation).ConfigureAwait(false));
                        // persist is false, so the refreshed token is used only for the logout
                        // call and the new refresh credential is never saved.
                        token = ReadSession(response, started, true, transition, false);
                    }
                }
                lock (credentials) {
                    lock (gate) {
                        // The generation taken here is the one the finally block passes to Forget,
                        // so the vault is cleared only if nothing newer has started.
                        generation = ++this.generation;
                        ClearMemoryLocked();
                    }
                }
                if (token != null) {
                    var response = Parse(await api.PostAsync(
                        "/v1/session/logout",
                        new Dictionary<string, object>(),
                        token,
                        Now() + 30,
                        cancellation).ConfigureAwait(false));
                    Exact(response, "schemaVersion", "loggedOut");
                    Require(Number(response, "schemaVersion") == 1 &&
                        response.Values.TryGetValue("loggedOut", out var result) && result is bool && (bool)result);
                }
            } finally {
                try {
                    // If the method failed before a generation was taken, the current one is used,
                    // so the vault is still cleared on that path.
                    if (generation < 0) {
                        lock (gate) generation = this.generation;
                    }
                    Forget(generation);
                } finally { serial.Release(); }
            }
        }
        public async Task ConnectAsync(CancellationToken cancellation) {
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                // A default deadline of 30 seconds from now.
                await EnsureSession(Now() + 30, cancellation).ConfigureAwait(false);
            } finally { serial.Release(); }
        }
        /// <summary>
        /// Keeps the current token when it stays valid at least 30 seconds past the deadline. With
        /// the deadline at 130, accessUntil must be 160 or more. Otherwise it refreshes with the
        /// stored credential, and a missing or malformed credential means PairingRequired.
        /// </summary>
        private async Task EnsureSession(double deadline, CancellationToken cancellation) {
            string stored;
            SessionTransition transition;
            lock (credentials) {
                lock (gate) {
                    if (access != null && accessUntil >= deadline + 30) return;
                }
                try { stored = vault.Load(); }
                catch { throw Failure(NativeLibraryError.Storage); }
                if (!Opaque(stored)) throw Failure(NativeLibraryError.PairingRequired);
                transition = BeginTransition(true);
            }
            var started = Now();
            try {
                var bytes = await api.PostAsync(
                    "/v1/session/refresh",
                    new Dictionary<string, object> { { "refreshCredential", stored } },
                    null,
                    deadline,
                    cancellation).ConfigureAwait(false);
                AcceptSession(bytes, started, true, transition);
                cancellation.ThrowIfCancellationRequested();
            }
            catch (NativeLibraryException exception) {
                // A denied refresh forgets the session and the vault credential; UpdateRequired
                // clears memory only.
                if (exception.Code == NativeLibraryError.Denied) Forget(transition.Generation);
                else if (exception.Code == NativeLibraryError.UpdateRequired) RetireForUpdate();
                throw;
            }
        }
        private void AcceptSession(
            byte[] bytes, double started, bool refresh, SessionTransition transition) {
            AcceptSession(Parse(bytes), started, refresh, transition);
        }
        private void AcceptSession(
            WindowsLibraryCatalog.JsonObject row, double started, bool refresh, SessionTransition transition) {
            ReadSession(row, started, refresh, transition, true);
        }
        /// <summary>
        /// Validates a session reply and, when persist is set, saves the new refresh credential and
        /// takes the session into memory. Example: started 100 and accessExpiresIn 900 give
        /// accessUntil 1000, provided Now() is still below 1000 here.
        /// </summary>
        private string ReadSession(
            WindowsLibraryCatalog.JsonObject row,
            double started,
            bool refresh,
            SessionTransition transition,
            bool persist) {
            Exact(
                row, "schemaVersion", "installationID", "sessionEpoch", "accessToken",
                "accessExpiresIn", "refreshCredential", "refreshExpiresIn");
            Require(Number(row, "schemaVersion") == 1);
            var installationValue = Text(row, "installationID");
            var accessToken = Text(row, "accessToken");
            var refreshToken = Text(row, "refreshCredential");
            var sessionEpoch = Number(row, "sessionEpoch");
            var accessExpires = Number(row, "accessExpiresIn");
            var refreshExpires = Number(row, "refreshExpiresIn");
            Require(installationValue.Length == 32 && Opaque(accessToken) && Opaque(refreshToken));
            foreach (var symbol in installationValue) Require((symbol >= 'a' && symbol <= 'f') || (symbol >= '0' && symbol <= '9'));
            // The epoch must be positive, the access lifetime at most 900 seconds, and the refresh
            // lifetime at most 2592000 seconds.
            Require(sessionEpoch > 0 && accessExpires > 0 && accessExpires <= 900 &&
                refreshExpires > 0 && refreshExpires <= 2592000);
            Require(Now() < started + accessExpires);
            // A refresh must keep the same installation and raise the epoch, unless there was no
            // prior installation in memory.
            if (refresh && transition.PriorInstallation != null) {
                Require(installationValue == transition.PriorInstallation && sessionEpoch > transition.PriorEpoch);
            }
            lock (credentials) {
                lock (gate) Require(generation == transition.Generation);
                if (!persist) return accessToken;
                // On a save failure the session is forgotten, which also clears the vault, so no
                // half-stored session remains.
                try { vault.Save(refreshToken); }
                catch {
                    Forget(transition.Generation);
                    throw Failure(NativeLibraryError.Storage);
                }
                lock (gate) {
                    // Checked again after the save, which runs outside gate.
                    Require(generation == transition.Generation);
                    access = accessToken;
                    installation = installationValue;
                    epoch = sessionEpoch;
                    accessUntil = started + accessExpires;
                    // Grants from any earlier session stop validating once a new session is taken
                    // in.
                    grants.Clear();
                    establishedSession = true;
                }
                return accessToken;
            }
        }
        /// <summary>
        /// Checks that the selection still matches this catalog revision, a known board and a known
        /// asset. The binding must not be cancelled, and any document ID it fixes must match. This
        /// runs before and after the semaphore wait and again after the network reply, because the
        /// binding or catalog can change during those waits.
        /// </summary>
        private void Selection(LibraryAssetSelection selection, CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            Require(selection != null && selection.Binding != null &&
                selection.Binding.Cancellation != null && !selection.Binding.Cancellation.IsCancellationRequested);
            Require(selection.Binding.CatalogRevision == catalog.Revision &&
                phones.ContainsKey(selection.Binding.BoardID) &&
                catalog.GetAssetDescriptor(selection.AssetID) != null &&
                selection.DocumentID != null);
            Require(selection.Binding.ResourceDocumentID == null ||
                selection.Binding.ResourceDocumentID == selection.DocumentID);
        }
        public async Task<LibraryAssetGrant> AuthorizeAsync(
            LibraryAssetSelection selection, double deadline, CancellationToken cancellation) {
            Selection(selection, cancellation);
            // The deadline must be finite, in the future and no more than 600 seconds away.
            Require(!double.IsNaN(deadline) && !double.IsInfinity(deadline) &&
                deadline > Now() && deadline - Now() <= 600);
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            // Stays -1 until the session snapshot is taken, so a Denied before that point makes
            // Forget return without doing anything.
            long grantGeneration = -1L;
            try {
                Selection(selection, cancellation);
                await EnsureSession(deadline, cancellation).ConfigureAwait(false);
                var transitionStarted = Now();
                if (transitionStarted >= deadline) throw Failure(NativeLibraryError.Timeout);
                var request = new Dictionary<string, object> {
                    { "catalogRevision", catalog.Revision },
                    { "phoneKey", phones[selection.Binding.BoardID] },
                    { "boardID", selection.Binding.BoardID },
                    { "assetID", selection.AssetID },
                    { "documentID", selection.DocumentID },
                };
                string token;
                long epoch;
                // These snapshots are compared again before the grant is stored, to detect a
                // session change during the request.
                lock (gate) {
                    token = access;
                    epoch = this.epoch;
                    grantGeneration = generation;
                }
                var bytes = await api.PostAsync(
                    "/v1/library/grants", request, token, deadline, cancellation).ConfigureAwait(false);
                Selection(selection, cancellation);
                Require(Now() < deadline);
                var response = Parse(bytes);
                Exact(
                    response, "schemaVersion", "selection", "asset", "expiresIn", "assetURL",
                    "grantToken", "sessionEpoch");
                Require(Number(response, "schemaVersion") == 1);
                // An epoch mismatch is treated as Denied, which ends the session and clears the
                // vault in the catch block below.
                if (Number(response, "sessionEpoch") != epoch) throw Failure(NativeLibraryError.Denied);
                var echoed = Map(response, "selection");
                Exact(
                    echoed, "catalogRevision", "phoneKey", "boardID", "assetID", "documentID");
                // Each echoed field must equal the string that was sent.
                foreach (var item in request) Require(Text(echoed, item.Key) == (string)item.Value);
                var asset = Map(response, "asset");
                Exact(asset, "id", "kind", "bytes", "sha256");
                var descriptor = catalog.GetAssetDescriptor(selection.AssetID);
                // The asset metadata in the reply must match the catalog's descriptor exactly.
                Require(
                    Text(asset, "id") == descriptor.Id && Text(asset, "kind") == descriptor.Kind &&
                    Number(asset, "bytes") == descriptor.Bytes && Text(asset, "sha256") == descriptor.Sha256);
                var grantLifetime = Number(response, "expiresIn");
                var assetUrl = Text(response, "assetURL");
                var grantToken = Text(response, "grantToken");
                // The grant may last at most 600 seconds, and its URL must be exactly the origin
                // plus the asset path for this ID.
                Require(
                    grantLifetime > 0 && grantLifetime <= 600 &&
                    Opaque(grantToken) && assetUrl == Origin + "/v1/library/assets/" + descriptor.Id);
                lock (gate) {
                    Require(generation == grantGeneration && access == token && epoch == this.epoch);
                    // A grant never outlives the access token. With transitionStarted at 200, a
                    // lifetime of 600 and accessUntil at 700, the grant expires at 700.
                    var expires = Math.Min(transitionStarted + grantLifetime, accessUntil);
                    Require(Now() < expires);
                    // At 256 entries, expired grants are dropped first. If all 256 are still live,
                    // the request fails with InvalidResponse.
                    if (grants.Count >= 256) {
                        var inactive = new List<LibraryAssetGrant>();
                        foreach (var row in grants) {
                            if (row.Key.ExpiresAt <= Now()) inactive.Add(row.Key);
                        }
                        foreach (var expired in inactive) grants.Remove(expired);
                        Require(grants.Count < 256);
                    }
                    // The grant carries the bearer token and grant token as request headers for
                    // fetching the asset.
                    var grant = new LibraryAssetGrant(
                        selection, descriptor.Kind, descriptor.Bytes, descriptor.Sha256, expires,
                        new Uri(assetUrl), new Dictionary<string, string> {
                            { "Authorization", "Bearer " + token },
                            { "X-LANNEVO-Grant", grantToken }
                        });
                    grants.Add(grant, grantGeneration);
                    return grant;
                }
            } catch (NativeLibraryException exception) {
                if (exception.Code == NativeLibraryError.Denied) Forget(grantGeneration);
                else if (exception.Code == NativeLibraryError.UpdateRequired) RetireForUpdate();
                throw;
            } finally { serial.Release(); }
        }
        /// <summary>
        /// Passes only for a grant issued under the current generation while a token is held and
        /// neither the grant nor the token has expired. An unknown grant fails with
        /// InvalidResponse, a null one with Denied.
        /// </summary>
        public void Validate(LibraryAssetGrant grant, CancellationToken cancellation) {
            if (grant == null) throw Failure(NativeLibraryError.Denied);
            Selection(grant.Selection, cancellation);
            lock (gate) {
                long authorityGeneration;
                Require(grants.TryGetValue(grant, out authorityGeneration) && authorityGeneration == generation &&
                    access != null && Now() < grant.ExpiresAt && Now() < accessUntil);
            }
        }
        /// <summary>
        /// Any parse error from the catalog's reader becomes InvalidResponse.
        /// </summary>
        private static WindowsLibraryCatalog.JsonObject Parse(byte[] bytes) {
            try { return WindowsLibraryCatalog.ReadNativeProtocol(bytes); }
            catch { throw Failure(NativeLibraryError.InvalidResponse); }
        }
        /// <summary>
        /// The object must have exactly these keys, with no extra and no missing ones.
        /// </summary>
        private static void Exact(WindowsLibraryCatalog.JsonObject row, params string[] names) {
            Require(row.Values.Count == names.Length);
            foreach (var name in names) Require(row.Values.ContainsKey(name));
        }
        private static string Text(WindowsLibraryCatalog.JsonObject row, string key) {
            object value;
            Require(row.Values.TryGetValue(key, out value) && value is string);
            return (string)value;
        }
        /// <summary>
        /// NumberStyles.None allows no sign or decimal point, so only non-negative integers that
        /// fit in a long are accepted.
        /// </summary>
        private static long Number(WindowsLibraryCatalog.JsonObject row, string key) {
            object value;
            Require(row.Values.TryGetValue(key, out value));
            var number = value as WindowsLibraryCatalog.JsonNumber;
            long parsed = 0;
            Require(number != null && number.IsInteger &&
                long.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out parsed));
            return parsed;
        }
        private static WindowsLibraryCatalog.JsonObject Map(WindowsLibraryCatalog.JsonObject row, string key) {
            object value;
            Require(row.Values.TryGetValue(key, out value) && value is WindowsLibraryCatalog.JsonObject);
            return (WindowsLibraryCatalog.JsonObject)value;
        }

        /// <summary>
        /// Snapshot taken by BeginTransition: the generation a reply must still match, plus the
        /// epoch and installation it replaced.
        /// </summary>
        private sealed class SessionTransition {
            internal long Generation;
            internal long PriorEpoch;
            internal string PriorInstallation;
        }
    }
}
