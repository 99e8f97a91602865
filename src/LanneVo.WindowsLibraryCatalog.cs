/*
 * Validates and indexes two UTF-8 JSON documents describing a device library. The summary index
 * lists devices and their boards; the delivery descriptor lists assets and which assets each board
 * uses. Parse copies both byte arrays, decodes them strictly and runs them through the private
 * Reader with separate limits for each document. It then hands both trees to the constructor,
 * which cross-checks them and builds lookup tables of boards, assets and board-to-phone groups.
 * Every rejection, whether bad syntax or a broken rule, surfaces as InvalidDataException through
 * Require, and the finished instance hands out only copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanneVo.Windows {

public sealed class WindowsLibraryCatalog {
    /// <summary>
    /// Upper size of the summary index in bytes (2 MiB), checked in Parse before any decoding.
    /// </summary>
    public const int MaximumIndexBytes = 2097152;
    /// <summary>
    /// Upper size of the delivery descriptor in bytes (4 MiB), also checked before decoding.
    /// </summary>
    public const int MaximumDeliveryBytes = 4194304;
    /// <summary>
    /// Emits no byte-order mark and throws DecoderFallbackException on invalid UTF-8, which every
    /// parse entry point turns into InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 =
        new UTF8Encoding(false, true);
    /// <summary>
    /// Object keys rejected outside native mode. ReadObject lowercases each key with the invariant
    /// culture before this ordinal lookup, so URL or ApiKey are rejected too.
    /// </summary>
    private static readonly HashSet<string> Forbidden =
        new HashSet<string>(StringComparer.Ordinal) {
            "url", "downloadurl", "endpoint", "authorization",
            "credentials", "password", "privatekey", "accesstoken",
            "refreshtoken", "apikey", "headers"
        };

    public readonly string Revision;
    public readonly int DeviceCount;
    /// <summary>
    /// Maps each board id to the phoneKey of the summary device that lists it. It is built first so
    /// delivery boards can be checked against it.
    /// </summary>
    private readonly Dictionary<string, string> groups;
    private readonly Dictionary<string, BoardDescriptor> boards;
    private readonly Dictionary<string, AssetDescriptor> assets;
    /// <summary>
    /// Index bytes kept exactly as received and served back for the Index route.
    /// </summary>
    private readonly byte[] indexBytes;
    /// <summary>
    /// UTF-8 of the exact source text of the delivery's orientation object, or a fixed empty
    /// default when absent; the next two fields work the same way.
    /// </summary>
    private readonly byte[] orientationBytes;
    private readonly byte[] aliasBytes;
    private readonly byte[] qualityBytes;

    public int BoardCount { get { return boards.Count; } }
    public int AssetCount { get { return assets.Count; } }

    /// <summary>
    /// One validated delivery asset: Id passes Identifier, Kind is one of six allowed types, Sha256
    /// is 64 lowercase hex characters and Bytes is positive.
    /// </summary>
    public sealed class AssetDescriptor {
        public readonly string Id;
        public readonly string Kind;
        public readonly string Sha256;
        public readonly long Bytes;
        internal AssetDescriptor(string id, string kind,
                                 long bytes, string hash) {
            Id = id; Kind = kind; Bytes = bytes; Sha256 = hash;
        }
    }

    /// <summary>
    /// Links a board to its json metadata asset and, optionally, to a ympcb geometry asset;
    /// GeometryAsset is null when the delivery omits it.
    /// </summary>
    public sealed class BoardDescriptor {
        public readonly string Id;
        public readonly string MetadataAsset;
        public readonly string GeometryAsset;
        internal BoardDescriptor(string id, string metadata,
                                 string geometry) {
            Id = id; MetadataAsset = metadata;
            GeometryAsset = geometry;
        }
    }

    /// <summary>
    /// Order matters: the summary builds groups first, then assets are read so board entries can
    /// resolve asset ids, then boards are checked against both. Any failed check throws before the
    /// instance exists.
    /// </summary>
    private WindowsLibraryCatalog(byte[] index, JsonObject summary,
                                  JsonObject delivery) {
        // Only rejects unknown top-level keys but does not demand that these keys are present; Get
        // enforces the required ones.
        Require(Only(delivery, "schemaVersion", "revision", "boards",
                     "assets", "orientation", "geometryAliases",
                     "quality"));
        Require(Integer(Get(delivery, "schemaVersion")) == 1L);
        Revision = Identifier(Get(delivery, "revision"));
        // catalogRevision is optional. When present, it must be a string equal to the delivery
        // revision, because object.Equals compares the parsed value with that string.
        if (summary.Values.ContainsKey("catalogRevision"))
            Require(object.Equals(Get(summary, "catalogRevision"),
                                  Revision));
        List<object> devices = Array(Get(summary, "devices"));
        // gaps must exist and be an array, though its contents are never read.
        Require(devices.Count <= 4096
                && Get(summary, "gaps") is List<object>);
        DeviceCount = devices.Count;
        groups = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (object raw in devices) {
            JsonObject device = Map(raw);
            string phone = Identifier(Get(device, "phoneKey"));
            List<object> boardList = Array(Get(device, "boards"));
            Require(boardList.Count <= 32);
            foreach (object rawBoard in boardList) {
                JsonObject board = Map(rawBoard);
                string id = Identifier(Get(board, "id"));
                // A board id may appear only once across all devices, so groups maps each id to
                // exactly one phone.
                Require(Get(board, "identity") is JsonObject
                        && !groups.ContainsKey(id));
                groups.Add(id, phone);
            }
        }
        List<object> assetValues = Array(Get(delivery, "assets"));
        Require(assetValues.Count <= 16384);
        assets = new Dictionary<string, AssetDescriptor>(
            StringComparer.Ordinal);
        foreach (object assetValue in assetValues) {
            JsonObject asset = Map(assetValue);
            // A count of 4 together with Only means exactly these four keys, with none missing and
            // none extra.
            Require(asset.Values.Count == 4
                    && Only(asset, "id", "kind", "bytes", "sha256"));
            string id = Identifier(Get(asset, "id"));
            string kind = Text(Get(asset, "kind"));
            string sha = Text(Get(asset, "sha256"));
            long size = Integer(Get(asset, "bytes"));
            Require(!assets.ContainsKey(id) && size > 0
                    && (kind == "json" || kind == "pdf"
                        || kind == "png" || kind == "jpg"
                        || kind == "jpeg" || kind == "ympcb"));
            // Example: a 64-character lowercase hex digest passes, while uppercase letters or any
            // other length throw.
            Require(sha.Length == 64);
            foreach (char ch in sha)
                Require((ch >= '0' && ch <= '9')
                        || (ch >= 'a' && ch <= 'f'));
            assets.Add(id, new AssetDescriptor(id, kind, size, sha));
        }
        List<object> boardValues = Array(Get(delivery, "boards"));
        Require(boardValues.Count <= 4096);
        boards = new Dictionary<string, BoardDescriptor>(
            StringComparer.Ordinal);
        foreach (object boardValue in boardValues) {
            JsonObject board = Map(boardValue);
            Require(Only(board, "id", "metadataAsset",
                         "geometryAsset"));
            string id = Identifier(Get(board, "id"));
            string metadata = Text(Get(board, "metadataAsset"));
            // Each delivery board must be known from the summary, appear only once and point at an
            // existing asset.
            Require(groups.ContainsKey(id) && !boards.ContainsKey(id)
                    && assets.ContainsKey(metadata));
            AssetDescriptor metadataAsset = assets[metadata];
            // Metadata must be json and no larger than the 16 MiB that ReadBoardMetadata accepts.
            Require(metadataAsset.Kind == "json"
                    && metadataAsset.Bytes <= 16777216);
            string geometry = null;
            if (board.Values.ContainsKey("geometryAsset")) {
                geometry = Text(Get(board, "geometryAsset"));
                Require(assets.ContainsKey(geometry)
                        && assets[geometry].Kind == "ympcb");
            }
            boards.Add(id, new BoardDescriptor(id, metadata, geometry));
        }
        // With the uniqueness and membership checks above, equal counts make delivery boards and
        // summary boards the same set. For example, a summary board missing from the delivery
        // leaves boards one short, and this throws.
        Require(boards.Count == groups.Count);
        indexBytes = index;
        // The packets are captured only after all validation has passed.
        orientationBytes = Packet(delivery, "orientation",
                                  "{\"records\":[]}");
        aliasBytes = Packet(delivery, "geometryAliases",
                            "{\"schemaVersion\":1,\"records\":[]}");
        qualityBytes = Packet(delivery, "quality",
                              "{\"perBoard\":[]}");
    }

    /// <summary>
    /// Checks both sizes, then clones the arrays so later changes by the caller cannot alter the
    /// stored index or what was validated. It decodes strictly and parses the index in lightweight
    /// mode and the delivery in full mode.
    /// </summary>
    public static WindowsLibraryCatalog Parse(
        byte[] index, byte[] delivery) {
        Require(index != null && delivery != null
                && index.Length > 0
                && index.Length <= MaximumIndexBytes
                && delivery.Length > 0
                && delivery.Length <= MaximumDeliveryBytes);
        byte[] stableIndex = (byte[])index.Clone();
        byte[] stableDelivery = (byte[])delivery.Clone();
        try {
            JsonObject summary = new Reader(
                Utf8.GetString(stableIndex), true).Root();
            JsonObject descriptors = new Reader(
                Utf8.GetString(stableDelivery), false).Root();
            return new WindowsLibraryCatalog(stableIndex, summary,
                                             descriptors);
        } catch (DecoderFallbackException) { throw Invalid(); }
    }

    /// <summary>
    /// Parses one board metadata document of up to 16 MiB in full mode with a 100000-element array
    /// limit. Depth and key limits stay at the full-mode 32 and 16384.
    /// </summary>
    internal static JsonObject ReadBoardMetadata(byte[] data) {
        Require(data != null && data.Length > 0
                && data.Length <= 16777216);
        try {
            return new Reader(Utf8.GetString(data), false, 100000)
                .Root();
        } catch (DecoderFallbackException) { throw Invalid(); }
    }

    /// <summary>
    /// Parses a native protocol message of at most 16 KiB with depth 8, 16 keys per object and 128
    /// items per array. Forbidden keys and scheme-bearing strings are allowed here.
    /// </summary>
    internal static JsonObject ReadNativeProtocol(byte[] data) {
        Require(data != null && data.Length > 0
                && data.Length <= 16384);
        try {
            return new Reader(Utf8.GetString(data), false, 128, true)
                .Root();
        } catch (DecoderFallbackException) { throw Invalid(); }
    }

    /// <summary>
    /// Returns a fresh ordinal copy of the board-id-to-phoneKey map, so callers can modify it
    /// without touching the catalog.
    /// </summary>
    public Dictionary<string, string> CopyBoardGroups() {
        return new Dictionary<string, string>(
            groups, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns null for a null or unknown id rather than throwing.
    /// </summary>
    public BoardDescriptor GetBoardDescriptor(string id) {
        BoardDescriptor value;
        return id != null && boards.TryGetValue(id, out value) ?
            value : null;
    }

    public AssetDescriptor GetAssetDescriptor(string id) {
        AssetDescriptor value;
        return id != null && assets.TryGetValue(id, out value) ?
            value : null;
    }

    /// <summary>
    /// Maps each public route to its stored bytes and returns a clone, so callers cannot change
    /// what later calls serve. Any other request kind throws ArgumentException, not
    /// InvalidDataException.
    /// </summary>
    public byte[] GetPublicMetadata(ResourceRequestKind kind) {
        byte[] value;
        switch (kind) {
        case ResourceRequestKind.Index: value = indexBytes; break;
        case ResourceRequestKind.Orientation:
            value = orientationBytes; break;
        case ResourceRequestKind.GeometryAliases:
            value = aliasBytes; break;
        case ResourceRequestKind.Quality: value = qualityBytes; break;
        default: throw new ArgumentException(
            "Not a public library metadata route.");
        }
        return (byte[])value.Clone();
    }

    /// <summary>
    /// Re-encodes the exact slice of delivery text from the object's opening brace at Start to just
    /// past its closing brace at End, so whitespace and key order are kept. A key that is present
    /// but holds no object throws.
    /// </summary>
    private static byte[] Packet(JsonObject delivery, string key,
                                 string fallback) {
        object raw;
        if (!delivery.Values.TryGetValue(key, out raw))
            return Utf8.GetBytes(fallback);
        JsonObject map = Map(raw);
        return Utf8.GetBytes(map.Source.Substring(map.Start,
                                                 map.End - map.Start));
    }

    /// <summary>
    /// These helpers throw through Require on a missing key or wrong type, so callers can chain
    /// them without null checks.
    /// </summary>
    private static object Get(JsonObject map, string key) {
        object result;
        Require(map.Values.TryGetValue(key, out result));
        return result;
    }
    private static JsonObject Map(object value) {
        JsonObject result = value as JsonObject;
        Require(result != null);
        return result;
    }
    private static List<object> Array(object value) {
        List<object> result = value as List<object>;
        Require(result != null);
        return result;
    }
    private static string Text(object value) {
        string result = value as string;
        Require(result != null);
        return result;
    }
    /// <summary>
    /// Accepts only numbers written without fraction or exponent. Values outside the long range
    /// fail TryParse and throw, for example 9223372036854775808.
    /// </summary>
    private static long Integer(object value) {
        JsonNumber number = value as JsonNumber;
        Require(number != null && number.IsInteger);
        long result;
        Require(long.TryParse(number.Raw, NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out result));
        return result;
    }
    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, underscores, dots or hyphens, excluding the names .
    /// and .. itself. For example, board_01.v2 passes, while an empty string or one containing a
    /// space throws.
    /// </summary>
    private static string Identifier(object value) {
        string result = Text(value);
        Require(result.Length > 0 && result.Length <= 128
                && result != "." && result != "..");
        foreach (char ch in result)
            Require(AlphaNumeric(ch) || ch == '_' || ch == '.'
                   || ch == '-');
        return result;
    }
    /// <summary>
    /// True when every key of map is among allowed. An empty map passes, and allowed keys that are
    /// absent are not required.
    /// </summary>
    private static bool Only(JsonObject map, params string[] allowed) {
        foreach (string key in map.Values.Keys) {
            bool found = false;
            foreach (string allow in allowed)
                if (key == allow) { found = true; break; }
            if (!found) return false;
        }
        return true;
    }
    private static bool Alpha(char c) {
        return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
    }
    private static bool Digit(char c) { return c >= '0' && c <= '9'; }
    private static bool AlphaNumeric(char c) {
        return Alpha(c) || Digit(c);
    }
    private static bool HasScheme(string text) {
        for (int at = 0; at + 2 < text.Length; at++) {
            if (text[at] != ':' || text[at + 1] != '/' ||
                text[at + 2] != '/') continue;
            bool letter = false;
            for (int scan = at - 1; scan >= 0 &&
                 (AlphaNumeric(text[scan]) || text[scan] == '+' ||
                  text[scan] == '.' || text[scan] == '-'); scan--)
                if (Alpha(text[scan])) letter = true;
            if (letter) return true;
        }
        return false;
    }

    /// <summary>
    /// Recursive-descent JSON reader over a decoded string, with position advancing through text.
    /// Objects become JsonObject, arrays List&lt;object&gt;, strings string, literals bool or null,
    /// and numbers JsonNumber; any syntax error or limit breach throws.
    /// </summary>
    private sealed class Reader {
        private readonly string text;
        private readonly bool lightweight;
        private readonly bool nativeCredentials;
        private readonly int maxDepth;
        private readonly int maxKeys;
        private readonly int maxArray;
        private int position;
        internal Reader(string source, bool light) :
            this(source, light, 16384) { }
        internal Reader(string source, bool light, int arrayLimit) :
            this(source, light, arrayLimit, false) { }
        internal Reader(string source, bool light, int arrayLimit,
                        bool native) {
            text = source;
            lightweight = light;
            nativeCredentials = native;
            // Limits per mode: native allows 8 levels and 16 keys, lightweight 12 and 64, full 32
            // and 16384. The array limit comes from the caller.
            maxDepth = native ? 8 : (light ? 12 : 32);
            maxKeys = native ? 16 : (light ? 64 : 16384);
            maxArray = arrayLimit;
        }
        /// <summary>
        /// The root must be an object and only whitespace may follow it, so {} [] throws at the
        /// length check.
        /// </summary>
        internal JsonObject Root() {
            object value = Value(0);
            White();
            Require(position == text.Length);
            return Map(value);
        }
        /// <summary>
        /// Only the four JSON whitespace characters are skipped; anything else, including a leading
        /// byte-order mark character, stops the scan.
        /// </summary>
        private void White() {
            while (position < text.Length && (text[position] == ' ' ||
                   text[position] == '\r' || text[position] == '\n' ||
                   text[position] == '\t')) position++;
        }
        private bool Take(char c) {
            White();
            if (position >= text.Length || text[position] != c)
                return false;
            position++;
            return true;
        }
        private object Value(int depth) {
            // The root is depth 0 and each nested value adds one, so a maxDepth of 12 allows 13
            // nested levels.
            Require(depth <= maxDepth);
            White();
            Require(position < text.Length);
            char c = text[position];
            if (c == '{') return ReadObject(depth);
            if (c == '[') return ReadArray(depth);
            if (c == '"') {
                string value = ReadString();
                // Outside native mode, any string value carrying a URL-like scheme is rejected;
                // keys are not checked this way.
                Require(nativeCredentials || !HasScheme(value));
                return value;
            }
            if (c == 't') { ReadLiteral("true"); return true; }
            if (c == 'f') { ReadLiteral("false"); return false; }
            if (c == 'n') { ReadLiteral("null"); return null; }
            // Anything not matched above must be a number, and ReadNumber throws otherwise.
            return ReadNumber();
        }
        private JsonObject ReadObject(int depth) {
            // Start records the position of the opening brace, which Packet later uses.
            JsonObject map = new JsonObject(text, position);
            position++;
            if (Take('}')) { map.End = position; return map; }
            while (true) {
                // Checked before each key, so an object holds at most maxKeys entries.
                Require(map.Values.Count < maxKeys);
                White();
                string key = ReadString();
                // Duplicate keys are rejected rather than overwritten.
                Require(!map.Values.ContainsKey(key) &&
                        (nativeCredentials ||
                         !Forbidden.Contains(key.ToLowerInvariant())) &&
                        Take(':'));
                object value = Value(depth + 1);
                // In lightweight mode these five keys may hold only scalar values, so the summary
                // index carries no nested link, component, pad, geometry or document data.
                Require(!lightweight || (key != "links" &&
                        key != "components" && key != "pads" &&
                        key != "geometry" && key != "documents") ||
                        !(value is JsonObject || value is List<object>));
                map.Values.Add(key, value);
                if (Take('}')) { map.End = position; return map; }
                // A missing comma fails here, and a trailing comma before a closing brace fails at
                // the next ReadString.
                Require(Take(','));
            }
        }
        private List<object> ReadArray(int depth) {
            position++;
            List<object> values = new List<object>();
            if (Take(']')) return values;
            while (true) {
                // Checked before each element is read, so an array holds at most maxArray
                // elements.
                Require(values.Count < maxArray);
                values.Add(Value(depth + 1));
                if (Take(']')) return values;
                Require(Take(','));
            }
        }
        /// <summary>
        /// Expects the opening quote at position and returns the unescaped text after the closing
        /// quote. Raw control characters below 32, unknown escapes and a missing closing quote all
        /// throw.
        /// </summary>
        private string ReadString() {
            Require(position < text.Length && text[position++] == '"');
            StringBuilder builder = new StringBuilder();
            while (position < text.Length) {
                char c = text[position++];
                if (c == '"') return builder.ToString();
                Require(c >= 32);
                if (c != '\\') { builder.Append(c); continue; }
                Require(position < text.Length);
                char escape = text[position++];
                switch (escape) {
                case '"': builder.Append('"'); break;
                case '\\': builder.Append('\\'); break;
                case '/': builder.Append('/'); break;
                case 'b': builder.Append('\b'); break;
                case 'f': builder.Append('\f'); break;
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case 'u':
                    Require(position + 4 <= text.Length);
                    int value = 0;
                    for (int i = 0; i < 4; i++) {
                        char h = text[position++];
                        int digit = h >= '0' && h <= '9' ? h - '0' :
                                    h >= 'a' && h <= 'f' ? h - 'a' + 10 :
                                    h >= 'A' && h <= 'F' ? h - 'A' + 10 : -1;
                        Require(digit >= 0);
                        value = value * 16 + digit;
                    }
                    builder.Append((char)value);
                    break;
                default: throw Invalid();
                }
            }
            throw Invalid();
        }
        private void ReadLiteral(string expected) {
            Require(position + expected.Length <= text.Length &&
                    string.Equals(text.Substring(position, expected.Length),
                                  expected, StringComparison.Ordinal));
            position += expected.Length;
        }
        /// <summary>
        /// Follows JSON number grammar: an optional minus, then either a single 0 or digits not
        /// starting with 0, then an optional fraction and exponent that each need at least one
        /// digit. Raw keeps the exact text, and whole stays true only when neither fraction nor
        /// exponent appears.
        /// </summary>
        private JsonNumber ReadNumber() {
            int start = position;
            bool whole = true;
            if (position < text.Length && text[position] == '-')
                position++;
            Require(position < text.Length && Digit(text[position]));
            // A leading 0 stands alone, so in 01 only the 0 is read and the following 1 then fails
            // the caller's separator check.
            if (text[position] == '0') position++;
            else while (position < text.Length && Digit(text[position]))
                position++;
            if (position < text.Length && text[position] == '.') {
                whole = false;
                position++;
                int digits = position;
                while (position < text.Length && Digit(text[position]))
                    position++;
                Require(position > digits);
            }
            if (position < text.Length && (text[position] == 'e' ||
                text[position] == 'E')) {
                whole = false;
                position++;
                if (position < text.Length && (text[position] == '+' ||
                    text[position] == '-')) position++;
                int digits = position;
                while (position < text.Length && Digit(text[position]))
                    position++;
                Require(position > digits);
            }
            string raw = text.Substring(start, position - start);
            if (!whole) Require(FiniteFloat(raw));
            return new JsonNumber(raw, whole);
        }
        /// <summary>
        /// Decides whether a non-integer literal is finite as a double without letting a huge
        /// exponent overflow int. It finds the decimal exponent of the first significant digit:
        /// 1.5e3 gives 1 - 0 - 1 + 3 = 3, and 0.001 gives 1 - 3 - 1 = -3.
        /// </summary>
        private static bool FiniteFloat(string raw) {
            int exponentStart = raw.IndexOfAny(new[]{'e', 'E'});
            int end = exponentStart < 0 ? raw.Length : exponentStart;
            int integerDigits = 0;
            int firstNonZero = -1;
            int digitsSeen = 0;
            bool afterDot = false;
            for (int i = raw[0] == '-' ? 1 : 0; i < end; i++) {
                if (raw[i] == '.') { afterDot = true; continue; }
                if (!afterDot) integerDigits++;
                if (raw[i] != '0' && firstNonZero < 0)
                    firstNonZero = digitsSeen;
                digitsSeen++;
            }
            if (firstNonZero < 0) return true; // positive or negative zero
            int exponent = 0;
            if (exponentStart >= 0) {
                int p = exponentStart + 1;
                bool negative = raw[p] == '-';
                if (raw[p] == '-' || raw[p] == '+') p++;
                // Exponent digits accumulate but are capped at 10000000 so the int never
                // overflows; for example, 1e99999999999 is treated as 1e10000000.
                for (; p < raw.Length; p++)
                    exponent = exponent >= 10000000 ? 10000000 :
                        Math.Min(10000000,
                                 (exponent * 10 + raw[p] - '0'));
                if (negative) exponent = -exponent;
            }
            int decimalExponent = integerDigits - firstNonZero - 1 +
                                  exponent;
            // Below 1e-400 the value lies under the smallest double and is accepted as an
            // underflow to zero without parsing. Anything else must parse to a value that is
            // neither NaN nor infinite, so 1e400 is rejected.
            if (decimalExponent < -400) return true;
            double value;
            return double.TryParse(raw, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) &&
                !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// Parsed object with its key map. Source, Start and End let Packet recover the original text,
    /// where End is the index just past the closing brace.
    /// </summary>
    internal sealed class JsonObject {
        internal readonly string Source;
        internal readonly int Start;
        internal int End;
        internal readonly Dictionary<string, object> Values =
            new Dictionary<string, object>(StringComparer.Ordinal);
        internal JsonObject(string source, int start) {
            Source = source; Start = start;
        }
    }
    /// <summary>
    /// A number kept as its literal text, so Integer can parse it exactly as a long and no
    /// precision is lost.
    /// </summary>
    internal sealed class JsonNumber {
        internal readonly string Raw;
        internal readonly bool IsInteger;
        internal JsonNumber(string raw, bool integer) {
            Raw = raw; IsInteger = integer;
        }
    }

    private static InvalidDataException Invalid() {
        return new InvalidDataException(
            "Invalid lightweight server catalog/descriptors.");
    }
    /// <summary>
    /// Single failure path: every validation failure raises the same InvalidDataException.
    /// </summary>
    private static void Require(bool condition) {
        if (!condition) throw Invalid();
    }
}
}
