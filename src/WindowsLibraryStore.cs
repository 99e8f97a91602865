/*
 * Serves board metadata, board geometry and individual document pages from a selected library,
 * checking each request against the catalog revision and the selection session. Every asset read
 * goes through VerifyAsset, which streams the leased bytes, checks their length and SHA-256 digest
 * against the catalog descriptor, and can copy them out as it goes. Board metadata parsed by the
 * catalog is then checked by ValidateBoard, which rejects unknown keys, bounds every count and
 * size, and cross-checks link locations against the board's documents. AcquireDocumentAsync
 * reloads and validates the board before leasing a document's asset, and the SelectedDocument it
 * returns owns that lease until disposed. Every rejection surfaces as the same
 * InvalidDataException raised through Require.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanneVo.Windows {
    public sealed class WindowsLibraryStore {
        /// <summary>
        /// UTF-8 with no byte order mark that throws on invalid data, so Utf8Length can turn a
        /// string with a lone surrogate into a rejection instead of a silently replaced character.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly WindowsLibraryCatalog catalog;
        private readonly LibrarySelectionSession session;
        private readonly LibraryAssetRepository repository;
        private readonly PdfRenderer renderer;

        public sealed class Page {
            /// <summary>
            /// Dimensions as given in the metadata; ValidateBoard only builds pages with both
            /// values above 0 and at most 1,000,000.
            /// </summary>
            public readonly double Width, Height;

            internal Page(double width, double height) {
                Width = width;
                Height = height;
            }
        }

        public sealed class Document {
            public readonly string ID;
            public readonly string Kind;
            public readonly string AssetID;
            public readonly string AssetKind;
            public readonly ReadOnlyCollection<Page> Pages;
            /// <summary>
            /// Null means every page of the document may be selected; otherwise it holds distinct
            /// 1-based page numbers that ValidateBoard bounded by the page count.
            /// </summary>
            public readonly ReadOnlyCollection<int> SourcePages;
            internal readonly WindowsLibraryCatalog.AssetDescriptor Asset;

            internal Document(string id, string kind,
                WindowsLibraryCatalog.AssetDescriptor asset,
                List<Page> pages, List<int> source) {
                ID = id;
                Kind = kind;
                Asset = asset;
                AssetID = asset.Id;
                AssetKind = asset.Kind;
                Pages = pages.AsReadOnly();
                SourcePages = source == null ? null : source.AsReadOnly();
            }

            /// <summary>
            /// Example: with 3 pages and SourcePages [1, 3], page 2 is refused, page 3 is allowed,
            /// and 0 or 4 are refused by the range test before the list is consulted.
            /// </summary>
            internal bool Allows(int page) {
                return page > 0 && page <= Pages.Count &&
                    (SourcePages == null || SourcePages.Contains(page));
            }
        }

        public sealed class Board {
            public readonly string ID;
            public readonly ReadOnlyCollection<Document> Documents;
            /// <summary>
            /// Kept so callers can see the exact bytes that passed validation.
            /// </summary>
            private readonly byte[] metadata;

            internal Board(string id, List<Document> documents, byte[] bytes) {
                ID = id;
                Documents = documents.AsReadOnly();
                metadata = bytes;
            }

            /// <summary>
            /// Returns a clone, so a caller that edits the result cannot change what later callers
            /// of this board receive.
            /// </summary>
            public byte[] CopyMetadata() {
                return (byte[])metadata.Clone();
            }
        }

        /// <summary>
        /// Owns the lease taken by AcquireDocumentAsync for one document page; PageNumber has
        /// already passed Document.Allows, and disposing releases the lease.
        /// </summary>
        public sealed class SelectedDocument : IDisposable {
            private readonly WindowsLibraryStore store;
            private readonly LibraryRequestBinding binding;
            public readonly Document Document;
            public readonly int PageNumber;
            private readonly LibraryAssetRepository.Lease lease;

            internal SelectedDocument(WindowsLibraryStore store,
                LibraryRequestBinding binding, Document document,
                int page, LibraryAssetRepository.Lease lease) {
                this.store = store;
                this.binding = binding;
                Document = document;
                PageNumber = page;
                this.lease = lease;
            }

            public bool CloseConfirmed {
                get { return lease.CloseConfirmed; }
            }

            /// <summary>
            /// Wraps a consumer so it runs only inside the lease, between two binding checks, and
            /// only after the asset's digest has been verified again; a result computed while the
            /// selection changed is thrown away by the closing check.
            /// </summary>
            public Task<T> UseAsync<T>(
                Func<IPdfRenderLease, Task<T>> consume,
                CancellationToken cancellation) {
                if (consume == null) throw new ArgumentNullException("consume");
                return lease.UseAsync(async retained => {
                    store.Current(binding, cancellation);
                    // Hashes the whole asset on every use, so the consumer reads bytes proven to
                    // match the catalog at this moment; VerifyAsset rewinds the stream to 0 before
                    // returning.
                    VerifyAsset(retained, Document.Asset, cancellation);
                    T result = await consume(retained).ConfigureAwait(false);
                    // Checked after the consumer as well, because the lease can become invalid
                    // while the consumer awaits.
                    retained.Validate();
                    store.Current(binding, cancellation);
                    return result;
                }, cancellation, 30);
            }

            public Task<byte[]> RenderPageAsync(CancellationToken cancellation) {
                // Only PDF assets can be drawn here; a BITMAP document whose asset is png, jpg or
                // jpeg is refused.
                if (Document.AssetKind != "pdf")
                    throw new NotSupportedException(
                        "Raster bitmap rendering is unavailable.");
                // PageNumber is 1-based; subtracting one stays in range because Allows checked it
                // against Pages.Count when the document was acquired.
                Page page = Document.Pages[PageNumber - 1];
                return UseAsync(
                    retained => store.renderer.RenderPageAsync(retained,
                        PageNumber, Document.Pages.Count,
                        page.Width, page.Height, cancellation),
                    cancellation);
            }

            /// <summary>
            /// The tile rectangle and scale reach the renderer unchanged, together with the page's
            /// catalogued size and the document's page count.
            /// </summary>
            public Task<byte[]> RenderTileAsync(double x, double y,
                double width, double height, double scale,
                CancellationToken cancellation) {
                if (Document.AssetKind != "pdf")
                    throw new NotSupportedException(
                        "Raster bitmap rendering is unavailable.");
                Page page = Document.Pages[PageNumber - 1];
                return UseAsync(
                    retained => store.renderer.RenderTileAsync(retained,
                        PageNumber, Document.Pages.Count,
                        page.Width, page.Height,
                        x, y, width, height, scale, cancellation),
                    cancellation);
            }

            public void Dispose() {
                lease.Dispose();
            }
        }

        public WindowsLibraryStore(WindowsLibraryCatalog catalog,
            LibrarySelectionSession session,
            LibraryAssetRepository repository,
            PdfRenderer renderer) {
            // The catalog and session must agree on the revision, so the revision comparison in
            // Current means the same thing for both.
            if (catalog == null || session == null || repository == null ||
                renderer == null ||
                catalog.Revision != session.CatalogRevision)
                throw new ArgumentException(
                    "Invalid native library configuration.");
            this.catalog = catalog;
            this.session = session;
            this.repository = repository;
            this.renderer = renderer;
        }

        public bool GeometryAvailable {
            get {
                return true;
            }
        }

        /// <summary>
        /// Returns JSON bytes: a fixed "not available" object when the board lists no geometry
        /// asset, or else the decoder's response built from the verified asset bytes.
        /// </summary>
        public async Task<byte[]> LoadGeometryAsync(
            LibraryRequestBinding binding, CancellationToken cancellation) {
            Current(binding, cancellation);
            WindowsLibraryCatalog.BoardDescriptor board =
                catalog.GetBoardDescriptor(binding.BoardID);
            // No lease is taken on this path.
            if (board.GeometryAsset == null)
                return Utf8.GetBytes(
                    "{\"available\":false,\"reason\":\"geometryNotCatalogued\"}");
            var asset = catalog.GetAssetDescriptor(board.GeometryAsset);
            // Geometry assets must be catalogued with kind "ympcb".
            Require(asset != null && asset.Kind == "ympcb");
            // The using block releases the lease once UseAsync has finished, whether it returned
            // or threw.
            using (var lease = await repository.AcquireAsync(new LibraryAssetSelection(
                binding, asset.Id, "geometry"), cancellation, 600).ConfigureAwait(false))
                return await lease.UseAsync(retained => {
                    Current(binding, cancellation);
                    byte[] copy;
                    using (var output = new MemoryStream()) {
                        // The copy is written during hashing, so the decoder gets exactly the
                        // bytes whose digest matched, not a second read of the stream.
                        VerifyAsset(retained, asset, cancellation, output);
                        copy = output.ToArray();
                    }
                    byte[] response = WindowsGeometryDecoder.Response(
                        copy, binding.BoardID, cancellation);
                    // The lease and binding are checked again after decoding, so a response built
                    // while the selection changed is not returned.
                    retained.Validate();
                    Current(binding, cancellation);
                    return Task.FromResult(response);
                }, cancellation, 30).ConfigureAwait(false);
        }

        /// <summary>
        /// All failures share one generic message, so callers cannot tell which check failed.
        /// </summary>
        private static InvalidDataException Invalid() {
            return new InvalidDataException(
                "Invalid selected library metadata or request.");
        }

        private static void Require(bool condition) {
            if (!condition) throw Invalid();
        }

        /// <summary>
        /// Throws on cancellation first, then rejects a null binding, a binding from another
        /// catalog revision, one the session no longer considers current, or a board the catalog
        /// does not know. Callers repeat it after each await because the session can change
        /// meanwhile.
        /// </summary>
        private void Current(LibraryRequestBinding binding,
            CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            Require(binding != null &&
                binding.CatalogRevision == catalog.Revision &&
                session.IsCurrent(binding) &&
                catalog.GetBoardDescriptor(binding.BoardID) != null);
        }

        /// <summary>
        /// Leases the board's metadata asset, verifies and reads it, and returns the validated
        /// Board, with binding checks on either side of the read.
        /// </summary>
        public async Task<Board> LoadBoardAsync(LibraryRequestBinding binding,
            CancellationToken cancellation) {
            Current(binding, cancellation);
            WindowsLibraryCatalog.BoardDescriptor board =
                catalog.GetBoardDescriptor(binding.BoardID);
            var asset = catalog.GetAssetDescriptor(board.MetadataAsset);
            // The selection's resource name is the requested document ID when there is one, so the
            // same metadata load can be tied to a document request.
            string metadataResource = binding.ResourceDocumentID ??
                "board-metadata";
            using (var lease = await repository.AcquireAsync(
                new LibraryAssetSelection(binding, asset.Id, metadataResource),
                cancellation, 600).ConfigureAwait(false)) {
                return await lease.UseAsync(retained => {
                    Current(binding, cancellation);
                    byte[] raw = ReadMetadata(retained, asset, cancellation);
                    // Validation runs on every load; no Board is cached between calls.
                    Board result = ValidateBoard(catalog, raw, binding.BoardID);
                    retained.Validate();
                    Current(binding, cancellation);
                    return Task.FromResult(result);
                }, cancellation, 30).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The upper page limit of 4096 matches the most pages ValidateBoard accepts for one
        /// document.
        /// </summary>
        public async Task<SelectedDocument> AcquireDocumentAsync(
            LibraryRequestBinding binding, int page,
            CancellationToken cancellation) {
            Current(binding, cancellation);
            Require(binding.ResourceDocumentID != null &&
                page > 0 && page <= 4096);
            // The board is loaded and verified again here, so the document list and page rules
            // come from metadata that just matched its digest.
            Board board = await LoadBoardAsync(binding, cancellation).ConfigureAwait(false);
            Current(binding, cancellation);
            Document document = null;
            // Ordinal match on the ID; ValidateBoard has already rejected duplicate IDs, so at
            // most one document can match.
            foreach (Document candidate in board.Documents)
                if (candidate.ID == binding.ResourceDocumentID) {
                    document = candidate;
                    break;
                }
            Require(document != null && document.Allows(page));
            LibraryAssetRepository.Lease lease =
                await repository.AcquireAsync(new LibraryAssetSelection(
                    binding, document.AssetID, document.ID), cancellation, 600)
                    .ConfigureAwait(false);
            // If the last binding check fails, the lease is released here; on success it belongs
            // to the returned SelectedDocument.
            try {
                Current(binding, cancellation);
                return new SelectedDocument(
                    this, binding, document, page, lease);
            } catch {
                lease.Dispose();
                throw;
            }
        }

        private static byte[] ReadMetadata(IPdfRenderLease lease,
            WindowsLibraryCatalog.AssetDescriptor expected,
            CancellationToken cancellation) {
            // Metadata must be a json asset of at most 16 MiB, below the 64 MiB general limit in
            // VerifyAsset.
            Require(expected != null && expected.Kind == "json" &&
                expected.Bytes <= 16L * 1024 * 1024);
            using (var output = new MemoryStream()) {
                VerifyAsset(lease, expected, cancellation, output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Proves that the leased stream holds exactly the catalogued bytes: the sizes must agree,
        /// the stream is read from 0 in chunks while being hashed and optionally copied, any
        /// trailing byte is refused, and the lowercase hex digest must equal expected.Sha256
        /// exactly.
        /// </summary>
        private static void VerifyAsset(IPdfRenderLease lease,
            WindowsLibraryCatalog.AssetDescriptor expected,
            CancellationToken cancellation, Stream copy = null) {
            Require(expected != null && expected.Bytes > 0 &&
                expected.Bytes <= 64L * 1024 * 1024 &&
                lease.Length == expected.Bytes);
            Stream source = lease.VerifiedStream;
            Require(source.CanRead && source.CanSeek &&
                source.Length == expected.Bytes);
            // Rewinds first, because an earlier reader may have left the stream anywhere.
            source.Position = 0;
            byte[] buffer = new byte[64 * 1024];
            using (SHA256 digest = SHA256.Create()) {
                long done = 0;
                while (done < expected.Bytes) {
                    cancellation.ThrowIfCancellationRequested();
                    // The lease is checked before every chunk, so an invalidated lease stops a
                    // long read partway through.
                    lease.Validate();
                    // Reads never go past the expected size; for 150,000 bytes the reads ask for
                    // 65,536, 65,536 and then 18,928.
                    int read = source.Read(buffer, 0,
                        (int)Math.Min(buffer.Length, expected.Bytes - done));
                    // A zero-byte read before the expected count means the stream is shorter than
                    // it claimed.
                    Require(read > 0);
                    done += read;
                    digest.TransformBlock(buffer, 0, read, buffer, 0);
                    if (copy != null) copy.Write(buffer, 0, read);
                }
                // After exactly the expected count, one more byte must be absent and the length
                // unchanged, so appended data cannot slip past the size check.
                Require(source.ReadByte() == -1 &&
                    source.Length == expected.Bytes);
                digest.TransformFinalBlock(new byte[0], 0, 0);
                // The digest becomes lowercase hex with no separators and is compared ordinally,
                // so the catalog value matches only when written the same way.
                Require(BitConverter.ToString(digest.Hash)
                    .Replace("-", "")
                    .ToLowerInvariant() == expected.Sha256);
            }
            cancellation.ThrowIfCancellationRequested();
            lease.Validate();
            // Rewinds so the next reader starts at byte 0.
            source.Position = 0;
        }

        /// <summary>
        /// Checks board metadata against a strict schema and against the catalog, returning a Board
        /// built only from checked values; any violation throws.
        /// </summary>
        public static Board ValidateBoard(
            WindowsLibraryCatalog catalog, byte[] metadata, string boardID) {
            Require(catalog != null &&
                catalog.GetBoardDescriptor(boardID) != null &&
                metadata != null && metadata.Length > 0 &&
                metadata.Length <= 16 * 1024 * 1024);
            // The parse works on a private clone, and that same clone is stored, so the stored
            // bytes always match what was checked even if the caller later edits its array.
            byte[] copied = (byte[])metadata.Clone();
            var root = WindowsLibraryCatalog.ReadBoardMetadata(copied);
            // Only rejects unknown keys; the keys that are required are the ones read with Get,
            // which fails when a key is absent.
            Require(Only(root, "id", "identity", "documents", "links",
                "geometryHold") &&
                Text(Get(root, "id")) == boardID);

            var identity = Map(Get(root, "identity"));
            Require(Only(identity, "manufacturer", "model", "modelCode",
                "boardId", "part", "revision"));
            // Identity keys are all optional; each value present must be null or a string of at
            // most 1024 UTF-8 bytes.
            foreach (object value in identity.Values.Values)
                Require(value == null || (value is string &&
                    Utf8Length((string)value) <= 1024));
            object geometryHold;
            if (root.Values.TryGetValue("geometryHold", out geometryHold))
                Require(geometryHold is bool);

            var documentValues = Array(Get(root, "documents"));
            Require(documentValues.Count <= 32);
            var documents = new List<Document>();
            var byID = new Dictionary<string, Document>(StringComparer.Ordinal);
            foreach (object value in documentValues) {
                var item = Map(value);
                Require(Only(item, "id", "kind", "pages", "asset", "bytes",
                    "sourcePages", "displayName", "boardPart"));
                string id = Identifier(Get(item, "id"));
                string kind = Text(Get(item, "kind"));
                // Duplicate document IDs are refused, so later lookups by ID cannot be ambiguous.
                Require(!byID.ContainsKey(id) &&
                    (kind == "BITMAP" || kind == "LAYOUT" ||
                     kind == "SCHEMATIC"));
                var asset = catalog.GetAssetDescriptor(
                    Identifier(Get(item, "asset")));
                // BITMAP documents may use pdf, png, jpg or jpeg assets; LAYOUT and SCHEMATIC
                // documents must use pdf.
                Require(asset != null && (kind == "BITMAP"
                    ? asset.Kind == "pdf" || asset.Kind == "png" ||
                      asset.Kind == "jpg" || asset.Kind == "jpeg"
                    : asset.Kind == "pdf"));
                var rawPages = Array(Get(item, "pages"));
                Require(rawPages.Count > 0 && rawPages.Count <= 4096);
                var pages = new List<Page>();
                foreach (object rawPage in rawPages) {
                    var pageValue = Map(rawPage);
                    // The count of two plus Only means each page object has exactly width and
                    // height and nothing else.
                    Require(pageValue.Values.Count == 2 &&
                        Only(pageValue, "width", "height"));
                    double width = Number(Get(pageValue, "width"));
                    double height = Number(Get(pageValue, "height"));
                    Require(width > 0 && height > 0 &&
                        width <= 1000000 && height <= 1000000);
                    pages.Add(new Page(width, height));
                }
                object assetBytes;
                // The optional "bytes" field, when present, must equal the catalogued asset size.
                if (item.Values.TryGetValue("bytes", out assetBytes))
                    Require(Integer(assetBytes) == asset.Bytes);
                List<int> source = null;
                object sourcePages;
                // Example: with 3 pages, [1, 3] is kept, [1, 1] fails on the seen set, [4] fails
                // the range test and [] fails the count test; the int casts are safe because each
                // value is at most pages.Count.
                if (item.Values.TryGetValue("sourcePages", out sourcePages)) {
                    var rawSource = Array(sourcePages);
                    Require(rawSource.Count > 0 &&
                        rawSource.Count <= pages.Count);
                    source = new List<int>();
                    var seen = new HashSet<int>();
                    foreach (object rawSelected in rawSource) {
                        long selected = Integer(rawSelected);
                        Require(selected > 0 && selected <= pages.Count &&
                            seen.Add((int)selected));
                        source.Add((int)selected);
                    }
                }
                // These optional labels are checked for length and control characters but not
                // stored on the Document.
                string[] optional = { "displayName", "boardPart" };
                foreach (string name in optional) {
                    object optionalValue;
                    if (item.Values.TryGetValue(name, out optionalValue))
                        DisplayText(optionalValue, 512);
                }
                var document = new Document(id, kind, asset, pages, source);
                documents.Add(document);
                byID.Add(id, document);
            }

            var links = Array(Get(root, "links"));
            Require(links.Count <= 100000);
            var linkIDs = new HashSet<string>(StringComparer.Ordinal);
            var refs = new HashSet<string>(StringComparer.Ordinal);
            foreach (object value in links) {
                var link = Map(value);
                Require(Only(link, "id", "ref", "bitmap", "layout",
                    "schematic", "layoutOccurrences",
                    "schematicOccurrences", "sourceComponents"));
                // Link IDs and non-empty ref strings must each be unique across the whole board.
                Require(linkIDs.Add(Identifier(Get(link, "id"))));
                string mark = Text(Get(link, "ref"));
                Require(mark.Length > 0 && Utf8Length(mark) <= 256 &&
                    refs.Add(mark));
                // Each array key maps to a document kind: bitmap to BITMAP, layoutOccurrences to
                // LAYOUT, and schematicOccurrences to SCHEMATIC.
                string[] arrays = {
                    "bitmap", "layoutOccurrences", "schematicOccurrences" };
                foreach (string name in arrays) {
                    object selected;
                    if (link.Values.TryGetValue(name, out selected)) {
                        var values = Array(selected);
                        Require(values.Count <= 4096);
                        foreach (object location in values)
                            Location(location, name == "bitmap"
                                ? "BITMAP"
                                : name == "layoutOccurrences"
                                    ? "LAYOUT" : "SCHEMATIC", byID);
                    }
                }
                // Single-location forms of layout and schematic, each holding one location object
                // rather than an array.
                string[] singles = { "layout", "schematic" };
                foreach (string name in singles) {
                    object selected;
                    if (link.Values.TryGetValue(name, out selected))
                        Location(selected, name == "layout"
                            ? "LAYOUT" : "SCHEMATIC", byID);
                }
                object components;
                if (link.Values.TryGetValue("sourceComponents", out components)) {
                    var values = Array(components);
                    Require(values.Count <= 4096);
                    foreach (object rawComponent in values) {
                        var component = Map(rawComponent);
                        // Exactly four keys, all of them required, with no extras allowed.
                        Require(component.Values.Count == 4 && Only(component,
                            "face", "renderKey", "id", "sourceRef"));
                        string face = Text(Get(component, "face"));
                        string key = Text(Get(component, "renderKey"));
                        // "component-" is 10 characters, so lengths 11 to 16 allow 1 to 6 trailing
                        // digits; "component-42" passes, while "component-" and "component-4a"
                        // fail.
                        Require((face == "top_l1" || face == "bottom_l32") &&
                            key.StartsWith("component-",
                                StringComparison.Ordinal) &&
                            key.Length >= 11 && key.Length <= 16);
                        for (int i = 10; i < key.Length; i++)
                            Require(key[i] >= '0' && key[i] <= '9');
                        string[] names = { "id", "sourceRef" };
                        foreach (string name in names) {
                            string text = Text(Get(component, name));
                            Require(text.Length > 0 &&
                                Utf8Length(text) <= 256);
                        }
                    }
                }
            }
            return new Board(boardID, documents, copied);
        }

        /// <summary>
        /// Checks one location object: the document ID must name a document of the expected kind,
        /// the page must exist in it, and bbox [x, y, right, bottom] must have positive area inside
        /// the page with one unit of slack. On a 100-wide page, right 100.5 passes and 101.5 fails.
        /// </summary>
        private static void Location(object value, string kind,
            Dictionary<string, Document> documents) {
            var location = Map(value);
            Require(Only(location, "documentId", "page", "bbox"));
            string documentID = Text(Get(location, "documentId"));
            Document document;
            Require(documents.TryGetValue(documentID, out document) &&
                document.Kind == kind);
            long page = Integer(Get(location, "page"));
            Require(page > 0 && page <= document.Pages.Count);
            List<object> box = Array(Get(location, "bbox"));
            Require(box.Count == 4);
            double x = Number(box[0]), y = Number(box[1]),
                right = Number(box[2]), bottom = Number(box[3]);
            Page content = document.Pages[(int)page - 1];
            Require(x >= 0 && y >= 0 && right > x && bottom > y &&
                right <= content.Width + 1 && bottom <= content.Height + 1);
        }

        /// <summary>
        /// Counts UTF-8 bytes, not characters; a string with an unpaired surrogate becomes a
        /// rejection through the throwing encoder.
        /// </summary>
        private static int Utf8Length(string text) {
            try {
                return Utf8.GetByteCount(text);
            } catch (EncoderFallbackException) {
                throw Invalid();
            }
        }

        /// <summary>
        /// Refuses empty text, text over the byte limit, C0 control characters and DEL; the value
        /// is only checked, never returned.
        /// </summary>
        private static void DisplayText(object value, int maximum) {
            string text = Text(value);
            Require(text.Length > 0 && Utf8Length(text) <= maximum);
            foreach (char ch in text)
                Require(ch >= 32 && ch != 127);
        }

        /// <summary>
        /// ASCII letters, digits, '_', '-' and '.', 1 to 128 characters, and never exactly "." or
        /// "..".
        /// </summary>
        private static string Identifier(object value) {
            string text = Text(value);
            Require(text.Length > 0 && text.Length <= 128 &&
                text != "." && text != "..");
            foreach (char ch in text)
                Require((ch >= 'a' && ch <= 'z') ||
                    (ch >= 'A' && ch <= 'Z') ||
                    (ch >= '0' && ch <= '9') ||
                    ch == '_' || ch == '-' || ch == '.');
            return text;
        }

        /// <summary>
        /// A missing key is a rejection, so each Get call makes that key required.
        /// </summary>
        private static object Get(WindowsLibraryCatalog.JsonObject map,
            string key) {
            object value;
            Require(map.Values.TryGetValue(key, out value));
            return value;
        }

        private static WindowsLibraryCatalog.JsonObject Map(object value) {
            var map = value as WindowsLibraryCatalog.JsonObject;
            Require(map != null);
            return map;
        }

        private static List<object> Array(object value) {
            var array = value as List<object>;
            Require(array != null);
            return array;
        }

        private static string Text(object value) {
            string text = value as string;
            Require(text != null);
            return text;
        }

        /// <summary>
        /// Needs an integer-flagged number whose raw text fits in a long; a leading sign is
        /// allowed, so negative values get through here and are rejected by the callers' range
        /// checks.
        /// </summary>
        private static long Integer(object value) {
            var number = value as WindowsLibraryCatalog.JsonNumber;
            Require(number != null && number.IsInteger);
            long result;
            Require(long.TryParse(number.Raw,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out result));
            return result;
        }

        /// <summary>
        /// Accepts any JSON number, exponents included, but refuses text that does not parse and
        /// results that are NaN or infinite.
        /// </summary>
        private static double Number(object value) {
            var number = value as WindowsLibraryCatalog.JsonNumber;
            Require(number != null);
            double result;
            Require(double.TryParse(number.Raw,
                NumberStyles.Float,
                CultureInfo.InvariantCulture, out result) &&
                !double.IsNaN(result) && !double.IsInfinity(result));
            return result;
        }

        /// <summary>
        /// Returns true when every key in the map is in the allowed list, comparing ordinally; an
        /// empty map passes, and no key is required by this check.
        /// </summary>
        private static bool Only(
            WindowsLibraryCatalog.JsonObject map,
            params string[] allowed) {
            foreach (string name in map.Values.Keys) {
                bool found = false;
                foreach (string allow in allowed)
                    if (name == allow) {
                        found = true;
                        break;
                    }
                if (!found) return false;
            }
            return true;
        }
    }
}
