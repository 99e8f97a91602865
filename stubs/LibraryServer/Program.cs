// Stand-in for the library sign-in/content service, which cannot be had here. It serves what the
// client in src/ checks (NativeLibraryAuthority, HttpsNativeLibraryApi, HttpsLibraryAssetTransport,
// NativeLoginProof, NativeClientVersion): challenges, login, session refresh and logout, grants and
// asset bytes, over HTTPS on localhost:443, with its state in memory but for what a session refresh
// needs, which sessions.json beside it keeps across restarts.
// Options: --accepted-versions a,b (default windows-library-r5-v2), --origin (default
// https://localhost), --accounts FILE, --catalog DIR, --library DIR.
using System.Buffers.Text;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Options come from the command line only, so environment variables such as HOME cannot stand in.
var options = new ConfigurationBuilder().AddCommandLine(args).Build();
string Option(string name, string fallback) => options[name] ?? fallback;
var home = typeof(Session).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(attribute => attribute.Key == "Home").Value;
var accepted = new HashSet<string>(Option("accepted-versions", "windows-library-r5-v2").Split(','));
var origin = Option("origin", "https://localhost");
var library = Option("library", Path.Combine(home, "library"));
var catalog = Option("catalog", Path.Combine(home, "..", "..", "src", "Catalog"));
var accounts = JsonSerializer.Deserialize<Account[]>(
    File.ReadAllBytes(Option("accounts", Path.Combine(home, "accounts.json"))),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip });

// The catalog the app embeds: its revision, each board's phone, and each asset's descriptor.
var delivery = JsonSerializer.Deserialize<JsonElement>(File.ReadAllBytes(Path.Combine(catalog, "delivery.json")));
var index = JsonSerializer.Deserialize<JsonElement>(File.ReadAllBytes(Path.Combine(catalog, "index.json")));
var revision = delivery.GetProperty("revision").GetString();
var phones = new Dictionary<string, string>();
foreach (var device in index.GetProperty("devices").EnumerateArray())
    foreach (var board in device.GetProperty("boards").EnumerateArray())
        phones[board.GetProperty("id").GetString()] = device.GetProperty("phoneKey").GetString();
var assets = delivery.GetProperty("assets").EnumerateArray().ToDictionary(asset => asset.GetProperty("id").GetString());

// cert.sh makes the localhost certificate and has it trusted; it runs when the certificate is missing.
var certs = Path.Combine(home, "certs");
if (!File.Exists(Path.Combine(certs, "localhost.crt")))
    System.Diagnostics.Process.Start("sh", [Path.Combine(home, "cert.sh")]).WaitForExit();
var certificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(certs, "localhost.crt"), Path.Combine(certs, "localhost.key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

var gate = new object();
var challenges = new Dictionary<string, Challenge>();
var sessions = new Dictionary<string, Session>();
var refreshes = new Dictionary<string, Session>();
var grants = new Dictionary<string, Grant>();
// Each live session's refresh state, saved whenever a session is rotated or logged out, so a refresh
// credential stays valid across restarts until it expires, is rotated or is logged out.
var store = Path.Combine(home, "sessions.json");
if (File.Exists(store))
    foreach (var saved in JsonSerializer.Deserialize<Saved[]>(File.ReadAllBytes(store)))
        if (saved.RefreshUntil > DateTime.UtcNow)
            refreshes[saved.Refresh] = new Session(saved.Installation) {
                Epoch = saved.Epoch, Refresh = saved.Refresh, RefreshUntil = saved.RefreshUntil };

// Every request names the client's version; one not accepted is told to update.
app.Use(async (context, next) => {
    if (accepted.Contains(context.Request.Headers["X-LANNEVO-App-Version"].ToString())) await next(context);
    else await Empty(context, 426);
});

app.MapPost("/v1/account/challenge", async context => {
    var body = await Body(context);
    var email = Text(body, "email");
    if (Text(body, "action") != "login" || email == null) { await Empty(context, 400); return; }
    var challenge = new Challenge(Hex(), Token(), email, DateTime.UtcNow.AddSeconds(120));
    lock (gate) challenges[challenge.Id] = challenge;
    await Json(context, new {
        schemaVersion = 1, challengeID = challenge.Id, nonce = challenge.Nonce, difficulty = 12, expiresIn = 120 });
});

app.MapPost("/v1/account/login", async context => {
    var body = await Body(context);
    var email = Text(body, "email");
    var id = Text(body, "challengeID");
    Challenge challenge = null;
    // A challenge is spent by the first login that names it, whatever the outcome.
    lock (gate) if (id != null) challenges.Remove(id, out challenge);
    var account = accounts.FirstOrDefault(row => row.Email == email);
    if (challenge == null || challenge.Until <= DateTime.UtcNow || challenge.Email != email ||
        !Proved(challenge, body) || account == null || account.Password != Text(body, "password")) {
        await Empty(context, 401);
        return;
    }
    object session;
    lock (gate) session = Rotate(new Session(Hex()));
    await Json(context, new {
        schemaVersion = 1,
        account = new { id = account.Id, email = account.Email, emailVerified = account.EmailVerified },
        session });
});

app.MapPost("/v1/session/refresh", async context => {
    var credential = Text(await Body(context), "refreshCredential");
    object session = null;
    lock (gate) {
        if (credential != null && refreshes.TryGetValue(credential, out var current) &&
            current.RefreshUntil > DateTime.UtcNow) session = Rotate(current);
    }
    if (session == null) await Empty(context, 401);
    else await Json(context, session);
});

app.MapPost("/v1/session/logout", async context => {
    var session = Bearer(context);
    if (session == null) { await Empty(context, 401); return; }
    lock (gate) {
        sessions.Remove(session.Access);
        refreshes.Remove(session.Refresh);
        Save();
    }
    await Json(context, new { schemaVersion = 1, loggedOut = true });
});

app.MapPost("/v1/library/grants", async context => {
    var session = Bearer(context);
    if (session == null) { await Empty(context, 401); return; }
    var body = await Body(context);
    var selection = new {
        catalogRevision = Text(body, "catalogRevision"), phoneKey = Text(body, "phoneKey"),
        boardID = Text(body, "boardID"), assetID = Text(body, "assetID"), documentID = Text(body, "documentID") };
    if (selection.catalogRevision != revision || selection.boardID == null ||
        !phones.TryGetValue(selection.boardID, out var phone) || phone != selection.phoneKey ||
        selection.assetID == null || !assets.TryGetValue(selection.assetID, out var asset) ||
        selection.documentID == null) {
        await Empty(context, 400);
        return;
    }
    var grant = new Grant(Token(), session, selection.assetID, DateTime.UtcNow.AddSeconds(600));
    long epoch;
    lock (gate) {
        grants[grant.Token] = grant;
        epoch = session.Epoch;
    }
    await Json(context, new {
        schemaVersion = 1, selection, asset, expiresIn = 600,
        assetURL = origin + "/v1/library/assets/" + selection.assetID, grantToken = grant.Token, sessionEpoch = epoch });
});

app.MapGet("/v1/library/assets/{id}", async (HttpContext context, string id) => {
    var session = Bearer(context);
    Grant grant;
    lock (gate) grants.TryGetValue(context.Request.Headers["X-LANNEVO-Grant"].ToString(), out grant);
    if (session == null || grant == null || grant.Session != session || grant.AssetID != id ||
        grant.Until <= DateTime.UtcNow) {
        await Empty(context, 401);
        return;
    }
    var file = new FileInfo(Path.Combine(library, id));
    if (!file.Exists) { await Empty(context, 404); return; }
    context.Response.ContentType = "application/octet-stream";
    context.Response.ContentLength = file.Length;
    await context.Response.SendFileAsync(file.FullName);
});

app.Run();

// The live session named by the request's bearer access token, or null.
Session Bearer(HttpContext context) {
    var header = context.Request.Headers.Authorization.ToString();
    lock (gate) {
        return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
            sessions.TryGetValue(header.Substring(7), out var session) &&
            session.AccessUntil > DateTime.UtcNow ? session : null;
    }
}

// Gives the session its next epoch and fresh tokens, spending the old ones. Called under gate.
object Rotate(Session session) {
    if (session.Access != null) sessions.Remove(session.Access);
    if (session.Refresh != null) refreshes.Remove(session.Refresh);
    session.Epoch++;
    session.Access = Token();
    session.Refresh = Token();
    session.AccessUntil = DateTime.UtcNow.AddSeconds(900);
    session.RefreshUntil = DateTime.UtcNow.AddSeconds(2592000);
    sessions[session.Access] = session;
    refreshes[session.Refresh] = session;
    Save();
    return new {
        schemaVersion = 1, installationID = session.Installation, sessionEpoch = session.Epoch,
        accessToken = session.Access, accessExpiresIn = 900,
        refreshCredential = session.Refresh, refreshExpiresIn = 2592000 };
}

// Rewrites sessions.json with the sessions whose refresh credential is still valid. Called under gate.
void Save() {
    var now = DateTime.UtcNow;
    File.WriteAllBytes(store + ".new", JsonSerializer.SerializeToUtf8Bytes(refreshes.Values
        .Where(session => session.RefreshUntil > now)
        .Select(session => new Saved(session.Installation, session.Epoch, session.Refresh, session.RefreshUntil))));
    File.Move(store + ".new", store, true);
}

// The proof NativeLoginProof finds: SHA-256 of the challenge text and the proof nonce starts with 12 zero bits.
static bool Proved(Challenge challenge, JsonElement body) {
    if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("proofNonce", out var value) ||
        value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var proof) || proof < 0) return false;
    var hash = SHA256.HashData(Encoding.ASCII.GetBytes(
        "LANNEVO-POW-v1\n" + challenge.Id + "\n" + challenge.Nonce + "\nlogin\n" + proof.ToString(CultureInfo.InvariantCulture)));
    return hash[0] == 0 && hash[1] < 16;
}

static async Task<JsonElement> Body(HttpContext context) {
    try { return await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body); }
    catch (JsonException) { return default; }
}

static string Text(JsonElement body, string name) {
    return body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

// 43 URL-safe base64 characters from 32 random bytes.
static string Token() { return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)); }

static string Hex() { return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)); }

static Task Empty(HttpContext context, int status) {
    context.Response.StatusCode = status;
    context.Response.ContentLength = 0;
    return Task.CompletedTask;
}

// The length is set before writing, so the reply is framed by Content-Length, never chunked.
static async Task Json(HttpContext context, object value) {
    var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength = bytes.Length;
    await context.Response.Body.WriteAsync(bytes);
}

sealed record Account(string Id, string Email, string Password, bool EmailVerified);

sealed record Challenge(string Id, string Nonce, string Email, DateTime Until);

sealed record Saved(string Installation, long Epoch, string Refresh, DateTime RefreshUntil);

sealed record Grant(string Token, Session Session, string AssetID, DateTime Until);

sealed class Session(string installation) {
    public readonly string Installation = installation;
    public long Epoch;
    public string Access;
    public string Refresh;
    public DateTime AccessUntil;
    public DateTime RefreshUntil;
}
