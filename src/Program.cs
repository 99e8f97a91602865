/*
 * Runs a Windows Forms window and turns request URLs for an embedded web interface into typed
 * ResourceRequest values, then serves or decodes what those requests need.
 * ResourceRequestPolicy.TryParse is the single gate. It accepts only GET on one fixed https origin
 * and stops at the first failed check. It builds a request only for the static allowlist, five
 * fixed API paths and a few patterned paths with whitelisted query keys. StaticWebResources loads
 * the embedded interface files once, cross-checking each name against that same policy, and then
 * hands out read-only streams. WindowsGeometryDecoder unpacks a length-prefixed zlib container,
 * verifies its Adler-32 trailer and UTF-8 text, and for three listed boards wraps the result in a
 * JSON envelope.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace LanneVo.Windows
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // Any exception from LibraryBootstrap.Create, from building the window or escaping
                // Application.Run reaches the catch below, so the user sees one error box instead
                // of an unhandled crash; the window is disposed once Run returns.
                using (var window = new MainWindow(LibraryBootstrap.Create()))
                {
                    Application.Run(window);
                }
            }
            catch
            {
                MessageBox.Show(
                    "LANNEVO could not load its library configuration.",
                    "LANNEVO",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// TryParse builds one only after checking that x and y are nonnegative, width, height and
    /// scale are positive, scale is at most 256, and each scaled side is at most 2048.01.
    /// </summary>
    public sealed class TileRegion
    {
        public readonly double X, Y, Width, Height, Scale;
        internal TileRegion(double x, double y, double width, double height, double scale)
        { X = x; Y = y; Width = width; Height = height; Scale = scale; }
    }

    /// <summary>
    /// Only the fields that Kind uses are set; the rest stay null or zero. A Tile request carries
    /// BoardID, DocumentID, Page, an optional Epoch and Tile, while LibrarySession carries
    /// DocumentID, PhoneKey and Intent.
    /// </summary>
    public sealed class ResourceRequest
    {
        public readonly ResourceRequestKind Kind;
        public readonly string Path;
        public readonly string StaticFileName;
        public readonly string BoardID;
        public readonly string DocumentID;
        /// <summary>
        /// Taken from the path segment after /api/library-session/ and set only for LibrarySession.
        /// </summary>
        public readonly string PhoneKey;
        /// <summary>
        /// Optional hyphenated GUID from the epoch query key; null when the key is absent.
        /// </summary>
        public readonly string Epoch;
        public readonly int Page;
        /// <summary>
        /// Set only for LibrarySession, where it is always at least 1.
        /// </summary>
        public readonly ulong? Intent;
        public readonly TileRegion Tile;
        internal ResourceRequest(ResourceRequestKind kind,
            string path,
            string staticFile,
            string board,
            string document,
            string phone,
            string epoch,
            int page,
            ulong? intent,
            TileRegion tile)
        {
            Kind = kind;
            Path = path;
            StaticFileName = staticFile;
            BoardID = board;
            DocumentID = document;
            PhoneKey = phone;
            Epoch = epoch;
            Page = page;
            Intent = intent;
            Tile = tile;
        }
    }

    public static class ResourceRequestPolicy
    {
        /// <summary>
        /// The .invalid top-level name is reserved and never resolves, so this origin can only be
        /// answered locally.
        /// </summary>
        public const string Origin = "https://lannevo.invalid";
        /// <summary>
        /// Checked before any character scanning, so oversized input is refused cheaply.
        /// </summary>
        public const int MaximumUrlLength = 4096;
        /// <summary>
        /// Keys are the exact accepted paths, and "/" serves index.html. StaticWebResources
        /// re-parses each of its own names through this map, so the two lists must agree or
        /// construction throws.
        /// </summary>
        static readonly Dictionary<string,string> StaticFiles = new Dictionary<string,string>(StringComparer.Ordinal)
        {
            {"/", "index.html"},
            {"/library-session.mjs", "library-session.mjs"},
            {"/document-pages.mjs", "document-pages.mjs"},
            {"/geometry-reference-aliases.mjs", "geometry-reference-aliases.mjs"},
            {"/bitmap-connections.mjs", "bitmap-connections.mjs"},
            {"/bitmap-appearance.mjs", "bitmap-appearance.mjs"},
            {"/app.js", "app.js"}, {"/tool-workspaces.mjs", "tool-workspaces.mjs"}, {"/navigation.mjs", "navigation.mjs"},
            {"/pane.mjs", "pane.mjs"}, {"/ui.mjs", "ui.mjs"}, {"/geometry.mjs", "geometry.mjs"}, {"/interaction.mjs", "interaction.mjs"},
            {"/style.css", "style.css"}, {"/electrical.mjs", "electrical.mjs"},
            {"/library-display.mjs", "library-display.mjs"}, {"/orientation.mjs", "orientation.mjs"},
            {"/workspace-layout.mjs", "workspace-layout.mjs"},
            {"/board-workspace.mjs", "board-workspace.mjs"}, {"/pdf-detail.mjs", "pdf-detail.mjs"}
        };
        /// <summary>
        /// Returns false without throwing for any malformed input, leaving request null. It returns
        /// true only after a branch has built the request.
        /// </summary>
        public static bool TryParse(string method, string absoluteUrl, out ResourceRequest request)
        {
            request = null;
            string document = null;
            string epoch = null;
            if (!string.Equals(method, "GET", StringComparison.Ordinal)
                || string.IsNullOrEmpty(absoluteUrl)
                || absoluteUrl.Length > MaximumUrlLength)
            {
                return false;
            }
            // Rejects control characters, space, DEL, non-ASCII, backslash and '#', so no fragment
            // or whitespace reaches later parsing. Percent escapes pass here and are decoded only
            // inside query tokens.
            foreach (char c in absoluteUrl)
            {
                if (c <= 32 || c >= 127 || c == '\\' || c == '#')
                {
                    return false;
                }
            }
            if (!absoluteUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int authority = "https://".Length;
            int pathStart = absoluteUrl.IndexOfAny(new[] { '/', '?' }, authority);
            if (pathStart < 0)
            {
                pathStart = absoluteUrl.Length;
            }
            string hostPort = absoluteUrl.Substring(authority, pathStart - authority);
            if (!string.Equals(hostPort, "lannevo.invalid", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(hostPort, "lannevo.invalid:443", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Everything after the first '?' at or past the path start is query text.
            int queryStart = absoluteUrl.IndexOf('?', pathStart);
            int pathLength = (queryStart < 0 ? absoluteUrl.Length : queryStart) - pathStart;
            string path = absoluteUrl.Substring(pathStart, pathLength);
            if (path.Length == 0)
            {
                path = "/";
            }
            if (!ValidPath(path))
            {
                return false;
            }
            Uri uri;
            // System.Uri reads the same string a second time. Scheme, host, port and path must
            // agree exactly with the hand parse, so any input the two parsers would split
            // differently is refused.
            if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out uri)
                || uri.Scheme != "https"
                || !string.Equals(uri.Host, "lannevo.invalid", StringComparison.OrdinalIgnoreCase)
                || uri.Port != 443
                || uri.UserInfo.Length != 0
                || uri.Fragment.Length != 0
                || !string.Equals(uri.AbsolutePath, path, StringComparison.Ordinal))
            {
                return false;
            }
            Dictionary<string,string> query;
            // With no '?' the query is an empty dictionary. A bare trailing '?' passes an empty
            // string, which Query rejects.
            if (!Query(queryStart < 0 ? null : absoluteUrl.Substring(queryStart + 1), out query))
            {
                return false;
            }

            string staticFile;
            // Static files accept no query at all; "/app.js?v=1" fails.
            if (StaticFiles.TryGetValue(path, out staticFile))
            {
                if (query.Count != 0)
                {
                    return false;
                }
                request = Parsed(ResourceRequestKind.StaticFile, path, staticFile, null, null, null, null, 0, null, null);
                return true;
            }

            // Here StaticFile only marks "not a fixed API path". Real static paths have already
            // returned above.
            ResourceRequestKind kind;
            switch (path)
            {
                case "/api/index": kind = ResourceRequestKind.Index; break;
                case "/api/quality": kind = ResourceRequestKind.Quality; break;
                case "/api/orientation": kind = ResourceRequestKind.Orientation; break;
                case "/api/geometry-aliases": kind = ResourceRequestKind.GeometryAliases; break;
                case "/api/chip/candidates": kind = ResourceRequestKind.ChipCandidates; break;
                default: kind = ResourceRequestKind.StaticFile; break;
            }
            if (kind != ResourceRequestKind.StaticFile)
            {
                if (query.Count != 0)
                {
                    return false;
                }
                request = Parsed(kind, path, null, null, null, null, null, 0, null, null);
                return true;
            }
            // The document key is optional; when it is absent the request carries a null
            // DocumentID.
            if (path == "/api/library-runtime")
            {
                if (!Only(query, "document") || !OptionalUuid(query, "document", out document))
                {
                    return false;
                }
                request = Parsed(ResourceRequestKind.LibraryRuntime, path, null, null, document, null, null, 0, null, null);
                return true;
            }
            // ValidPath has already run, so every element of parts is an Identifier.
            string[] parts = path.Substring(1).Split('/');
            if (parts.Length == 3 && parts[0] == "api" && parts[1] == "library-session")
            {
                ulong parsedIntent;
                string intentText;
                // Exactly two keys, document and intent, must both be present. Intent is limited
                // to 20 digits, and 18446744073709551616 still fails because it overflows ulong; 0
                // is refused.
                if (!Identifier(parts[2])
                    || query.Count != 2
                    || !Only(query, "document", "intent")
                    || !OptionalUuid(query, "document", out document)
                    || document == null
                    || !query.TryGetValue("intent", out intentText)
                    || intentText.Length > 20
                    || !Digits(intentText)
                    || !ulong.TryParse(intentText,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out parsedIntent)
                    || parsedIntent == 0UL)
                {
                    return false;
                }
                request = Parsed(ResourceRequestKind.LibrarySession, path, null, null,
                    document, parts[2], null, 0, parsedIntent, null);
                return true;
            }
            if (parts.Length == 3 && parts[0] == "api" && (parts[1] == "board" || parts[1] == "geometry"))
            {
                if (!Identifier(parts[2]) || !Only(query, "epoch") || !OptionalUuid(query, "epoch", out epoch))
                {
                    return false;
                }
                request = Parsed(parts[1] == "board" ? ResourceRequestKind.Board : ResourceRequestKind.Geometry,
                    path, null, parts[2], null, null, epoch, 0, null, null);
                return true;
            }
            if (parts.Length == 4
                && (parts[0] == "render" || parts[0] == "tile")
                && Identifier(parts[1])
                && Identifier(parts[2]))
            {
                int page;
                // Page must be plain digits forming a positive int, so "0" fails and an overlong
                // value fails TryParse. Epoch is validated before branching so render and tile
                // share the check.
                if (!Digits(parts[3]) || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out page) || page <= 0 || !OptionalUuid(query, "epoch", out epoch))
                {
                    return false;
                }
                if (parts[0] == "render")
                {
                    // Render allows only epoch, whereas tile also accepts the five geometry keys
                    // below.
                    if (!Only(query, "epoch")) return false;
                    request = Parsed(ResourceRequestKind.Render, path, null, parts[1], parts[2], null, epoch, page, null, null);
                    return true;
                }
                double x, y, width, height, scale;
                // All five numbers are required. With w=512 and scale=4 the scaled width is 2048
                // and is accepted; scale=4.01 gives 2053.12 and is rejected. The infinity checks
                // keep x+width and y+height finite when the inputs are near double.MaxValue.
                if (!Only(query, "x", "y", "w", "h", "scale", "epoch")
                    || !Number(query, "x", out x)
                    || !Number(query, "y", out y)
                    || !Number(query, "w", out width)
                    || !Number(query, "h", out height)
                    || !Number(query, "scale", out scale)
                    || x < 0 || y < 0 || width <= 0 || height <= 0 || scale <= 0
                    || scale > 256 || width * scale > 2048.01 || height * scale > 2048.01
                    || double.IsInfinity(x + width) || double.IsInfinity(y + height))
                {
                    return false;
                }
                request = Parsed(ResourceRequestKind.Tile, path, null, parts[1], parts[2], null, epoch, page, null,
                    new TileRegion(x, y, width, height, scale));
                return true;
            }

            return false;
        }

        static ResourceRequest Parsed(ResourceRequestKind kind, string path, string file, string board, string document, string phone, string epoch, int page, ulong? intent, TileRegion tile)
        { return new ResourceRequest(kind, path, file, board, document, phone, epoch, page, intent, tile); }
        /// <summary>
        /// Accepts the root or a slash-separated list of Identifier segments. An empty segment from
        /// "//" or a trailing slash fails, and so do "." and ".." because a segment must start
        /// alphanumeric.
        /// </summary>
        static bool ValidPath(string path)
        {
            if (path == "/")
            {
                return true;
            }
            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                return false;
            }
            foreach (string part in path.Substring(1).Split('/'))
            {
                if (!Identifier(part))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Allows 1 to 240 ASCII characters, starting with a letter or digit and then letters,
        /// digits, '_', '-' or '.'. For example "board-1.v2" passes while "_x" fails.
        /// </summary>
        static bool Identifier(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 240
                || !AlphaNumeric(value[0])) return false;
            foreach (char c in value) if (!AlphaNumeric(c) && c != '_' && c != '-' && c != '.') return false;
            return true;
        }
        static bool AlphaNumeric(char c) { return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9'; }
        static bool Digits(string value) { if (string.IsNullOrEmpty(value)) return false; foreach(char c in value) if(c < '0' || c > '9') return false; return true; }

        /// <summary>
        /// Accepts at most 2048 characters and 8 pairs. Each pair needs exactly one '=' with a
        /// non-empty key and value, and a repeated decoded key fails. So "a=1&amp;a=2", "a", "a=",
        /// "=1", "a=1=2" and "a=1&amp;" are all rejected.
        /// </summary>
        static bool Query(string text, out Dictionary<string,string> query)
        {
            query = new Dictionary<string,string>(StringComparer.Ordinal);
            if (text == null) return true;
            if (text.Length == 0 || text.Length > 2048) return false;
            foreach(string item in text.Split('&'))
            {
                int split = item.IndexOf('=');
                if (split <= 0 || split == item.Length - 1 || item.IndexOf('=', split + 1) >= 0 || query.Count >= 8) return false;
                string key;
                string value;
                if (!QueryToken(item.Substring(0, split), out key) || !QueryToken(item.Substring(split + 1), out value) || query.ContainsKey(key)) return false;
                query.Add(key, value);
            }
            return true;
        }

        /// <summary>
        /// Decodes %XX first, then applies the character whitelist to the decoded character. A
        /// literal '+' fails, but "%2B" decodes to '+' and passes, so a number such as 1e%2B3 can
        /// carry an exponent sign. "%2F" decodes to '/' and fails, and an empty token returns
        /// false.
        /// </summary>
        static bool QueryToken(string text, out string value)
        {
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '%')
                {
                    // Two characters must follow '%', so "a%4" fails here.
                    if (i + 2 >= text.Length) { value = null; return false; }
                    int high = Hex(text[i + 1]);
                    int low = Hex(text[i + 2]);
                    if (high < 0 || low < 0) { value = null; return false; }
                    c = (char)(high * 16 + low);
                    i += 2;
                }
                else if (c == '+') { value = null; return false; }
                if (!AlphaNumeric(c) && c != '-' && c != '_' && c != '.' && c != '+') { value = null; return false; }
                result.Append(c);
            }
            value = result.ToString();
            return value.Length > 0;
        }

        static int Hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// Only checks that every present key is listed and never requires a key to be present, so
        /// an empty query passes. Required keys are enforced by callers through Count or lookups.
        /// </summary>
        static bool Only(Dictionary<string,string> query, params string[] names)
        {
            foreach (string key in query.Keys)
            {
                bool allowed = false;
                foreach (string name in names) if (key == name) allowed = true;
                if (!allowed) return false;
            }
            return true;
        }
        /// <summary>
        /// An absent key returns true with a null value. A present value must be the 36-character
        /// hyphenated "D" GUID form, so braced or unhyphenated forms fail.
        /// </summary>
        static bool OptionalUuid(Dictionary<string,string> query, string key, out string value)
        {
            if (!query.TryGetValue(key, out value)) return true;
            Guid guid;
            return value.Length == 36 && Guid.TryParseExact(value, "D", out guid);
        }

        /// <summary>
        /// A missing key fails. NumberStyles.Float permits a sign, decimal point and exponent but
        /// no thousands separators. NaN and infinite results are refused, so an overflowing value
        /// such as 1e400 never gets through.
        /// </summary>
        static bool Number(Dictionary<string,string> query, string key, out double value)
        {
            value = 0;
            string text;
            return query.TryGetValue(key, out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// All files are read into memory at construction. It throws InvalidOperationException when a
    /// name disagrees with the policy allowlist or a resource is missing, empty or over the limits,
    /// so inconsistencies fail construction rather than a later lookup.
    /// </summary>
    internal sealed class StaticWebResources
    {
        static readonly string[] Names = {
            "index.html", "workspace-layout.mjs", "library-session.mjs",
            "document-pages.mjs", "geometry-reference-aliases.mjs",
            "bitmap-connections.mjs", "bitmap-appearance.mjs", "app.js", "tool-workspaces.mjs", "navigation.mjs", "pane.mjs",
            "ui.mjs", "geometry.mjs", "interaction.mjs", "style.css", "electrical.mjs", "library-display.mjs", "orientation.mjs",
            "board-workspace.mjs", "pdf-detail.mjs"
        };
        readonly Dictionary<string,byte[]> files = new Dictionary<string,byte[]>(StringComparer.Ordinal);
        /// <summary>
        /// The limits are 512 KiB per file and 2 MiB across all files together.
        /// </summary>
        const int MaximumFileBytes = 524288;
        const int MaximumTotalBytes = 2097152;
        internal StaticWebResources()
        {
            Assembly assembly = typeof(StaticWebResources).Assembly;
            int total = 0;
            foreach (string name in Names)
            {
                // index.html is requested as "/" and every other file as "/" plus its name. The
                // parsed request must then name the same file.
                string requested = name == "index.html" ? "/" : "/" + name;
                ResourceRequest request;
                if (!ResourceRequestPolicy.TryParse("GET", ResourceRequestPolicy.Origin + requested, out request)
                    || request.Kind != ResourceRequestKind.StaticFile
                    || request.StaticFileName != name)
                {
                    throw new InvalidOperationException("Embedded interface allowlist is inconsistent.");
                }
                using (Stream stream = assembly.GetManifestResourceStream("LanneVo.Web." + name))
                {
                    if (stream == null) throw new InvalidOperationException("Required embedded interface resource is missing.");
                    using (MemoryStream bytes = new MemoryStream())
                    {
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            // The comparison uses subtraction from the limit rather than addition.
                            // With 520000 bytes already buffered, a 16384-byte read exceeds the
                            // 4288 bytes remaining and throws.
                            if (read > MaximumFileBytes - bytes.Length || read > MaximumTotalBytes - total)
                            {
                                throw new InvalidOperationException("Embedded interface exceeds its size limit.");
                            }
                            bytes.Write(buffer, 0, read); total += read;
                        }
                        if (bytes.Length == 0) throw new InvalidOperationException("Required embedded interface resource is empty.");
                        files.Add(name, bytes.ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// Returns false for anything that is not a static file known here. Each call gets its own
        /// non-writable MemoryStream over the shared array, so callers read and dispose
        /// independently. The content type comes from the extension: .html, .css, and otherwise
        /// JavaScript, which covers .js and .mjs.
        /// </summary>
        internal bool TryOpen(ResourceRequest request, out Stream content, out string contentType)
        {
            content = null; contentType = null;
            if (request == null || request.Kind != ResourceRequestKind.StaticFile || request.StaticFileName == null ||
                !files.TryGetValue(request.StaticFileName, out byte[] value)) return false;
            content = new MemoryStream(value, 0, value.Length, false, false);
            contentType = request.StaticFileName.EndsWith(".html", StringComparison.Ordinal) ? "text/html; charset=utf-8"
                : request.StaticFileName.EndsWith(".css", StringComparison.Ordinal) ? "text/css; charset=utf-8" : "text/javascript; charset=utf-8";
            return true;
        }
    }

    public static class WindowsGeometryDecoder
    {
        public const int MaximumDecodedBytes = 64 * 1024 * 1024;
        public const int MaximumResponseBytes = 67109888;
        static readonly HashSet<string> AliasBoards = new HashSet<string>(StringComparer.Ordinal)
        {
            "samsung_a15_5g_a156u_mainboard_1388",
            "samsung_a225f_m_mainboard_1390",
            "samsung_galaxy_a3_a320f_mainboard_ext_2607"
        };
        static InvalidDataException Invalid() { return new InvalidDataException("Invalid bounded geometry container."); }
        static void Require(bool value) { if (!value) throw Invalid(); }

        /// <summary>
        /// Expected layout: the 8-byte ASCII tag, a 4-byte big-endian decoded length, a 2-byte zlib
        /// header at offset 12, deflate data from offset 14, and a final 4-byte Adler-32 of the
        /// decoded bytes. The minimum size 19 is 8+4+2+1+4.
        /// </summary>
        public static byte[] Decode(byte[] data, System.Threading.CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            Require(data != null && data.Length >= 19 && data.Length <= MaximumDecodedBytes);
            Require(Encoding.ASCII.GetString(data, 0, 8) == "YMPCB000");
            long length = ((long)data[8] << 24) | ((long)data[9] << 16) | ((long)data[10] << 8) | data[11];
            Require(length > 0 && length <= MaximumDecodedBytes);
            // These are RFC 1950 header rules: method 8 (deflate), window field at most 7, the two
            // bytes read big-endian divisible by 31, and no preset dictionary. For 0x78 0x9C,
            // 0x789C is 30876, which is 31 × 996, so it passes.
            Require((data[12] & 0x0f) == 8 && (data[12] >> 4) <= 7 && (((data[12] << 8) | data[13]) % 31) == 0 && (data[13] & 0x20) == 0);
            // The buffer is allocated at the declared size, and inflation must fill exactly that
            // many bytes.
            byte[] output = new byte[(int)length];
            // Cancellation passes through unchanged. Every other failure, including Require and
            // DeflateStream errors, is replaced by the same InvalidDataException.
            try
            {
                // DeflateStream reads raw deflate, so starting at 14 skips the zlib header and the
                // length data.Length-18 leaves out the Adler-32 trailer.
                using (MemoryStream compressed = new MemoryStream(data, 14, data.Length - 18, false))
                using (DeflateStream inflate = new DeflateStream(compressed, CompressionMode.Decompress, false))
                {
                    int offset = 0;
                    while (offset < output.Length)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        int read = inflate.Read(output, offset, Math.Min(64 * 1024, output.Length - offset));
                        // A zero read before the buffer is full means the stream is truncated.
                        Require(read > 0); offset += read;
                    }
                    // Any decoded byte beyond the declared length makes the container invalid.
                    Require(inflate.ReadByte() == -1);
                }
                // This is Adler-32: a starts at 1 and b at 0, both modulo 65521, and the result is
                // (b<<16)|a. One conditional subtraction suffices because both sums stay below
                // twice the modulus. It polls cancellation every 64 KiB.
                const uint modulo = 65521;
                uint a = 1, b = 0;
                for (int offset = 0; offset < output.Length; offset += 64 * 1024)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int end = Math.Min(output.Length, offset + 64 * 1024);
                    for (int i = offset; i < end; i++) { a += output[i]; if (a >= modulo) a -= modulo; b += a; if (b >= modulo) b -= modulo; }
                }
                int trailer = data.Length - 4;
                uint expected = ((uint)data[trailer] << 24) | ((uint)data[trailer + 1] << 16) | ((uint)data[trailer + 2] << 8) | data[trailer + 3];
                Require(((b << 16) | a) == expected);
                // The strict encoder throws on invalid UTF-8. The count is discarded because only
                // the check matters, and the catch turns the throw into InvalidDataException.
                new UTF8Encoding(false, true).GetCharCount(output);
                cancellation.ThrowIfCancellationRequested();
                return output;
            }
            catch (OperationCanceledException) { throw; }
            catch { throw Invalid(); }
        }

        /// <summary>
        /// Boards outside AliasBoards get the decoded bytes unchanged. The listed ones get a JSON
        /// object whose geometry member is the decoded bytes inserted verbatim. Its assetSHA256 is
        /// the lowercase hex SHA-256 of the raw container, not of the decoded text.
        /// </summary>
        public static byte[] Response(byte[] raw, string boardID, System.Threading.CancellationToken cancellation)
        {
            byte[] geometry = Decode(raw, cancellation);
            if (!AliasBoards.Contains(boardID)) return geometry;
            string digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
            }
            byte[] prefix = Encoding.UTF8.GetBytes("{\"schemaVersion\":\"ym-geometry-response-1\",\"boardID\":\"" +
                boardID + "\",\"assetSHA256\":\"" + digest + "\",\"geometry\":");
            byte[] output = new byte[prefix.Length + geometry.Length + 1];
            Buffer.BlockCopy(prefix, 0, output, 0, prefix.Length);
            Buffer.BlockCopy(geometry, 0, output, prefix.Length, geometry.Length);
            output[output.Length - 1] = (byte)'}';
            cancellation.ThrowIfCancellationRequested();
            return output;
        }
    }

    /// <summary>
    /// Inside TryParse, StaticFile also serves as the marker for a path that matched none of the
    /// fixed API routes.
    /// </summary>
    public enum ResourceRequestKind
    {
        StaticFile,
        Index,
        Quality,
        Orientation,
        GeometryAliases,
        ChipCandidates,
        LibraryRuntime,
        LibrarySession,
        Board,
        Geometry,
        Render,
        Tile,
    }

    public enum NativeLibraryError
    {
        PairingRequired,
        Denied,
        Unavailable,
        InvalidResponse,
        Storage,
        Timeout,
        UpdateRequired,
    }
}
