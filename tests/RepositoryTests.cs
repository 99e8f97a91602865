/*
 * Loads a board and acquires its metadata through a WindowsLibraryHostConfiguration built from the
 * embedded catalog. An authority grants whatever the catalog lists, and a transport serves the
 * fixture's asset file. Bind walks the session as a page would: start a document, activate the
 * sample_b2 phone with intent 1, then begin a board read under the epoch that activation gave. The
 * fault theory corrupts the body through Transport.Alter or makes the selection stale before
 * AcquireAsync, and each fault must surface as its own repository error.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanneVo.Windows;
using Xunit;

namespace LanneVo.Tests {
    public class RepositoryTests {
        const string Board = "sample_b2_mainboard_0002", Metadata = "sample-b2-0002-metadata.json";

        /// <summary>Grants what the catalog describes; the service's own checks are not under test.</summary>
        sealed class Authority : ILibraryAssetAuthority {
            readonly WindowsLibraryCatalog catalog;
            internal Authority(WindowsLibraryCatalog catalog) { this.catalog = catalog; }
            public Task<LibraryAssetGrant> AuthorizeAsync(LibraryAssetSelection selection, double deadline, CancellationToken cancellation) {
                var asset = catalog.GetAssetDescriptor(selection.AssetID);
                // The grant carries the catalog's size and SHA-256, so a body the transport alters
                // no longer matches what was granted.
                return Task.FromResult(new LibraryAssetGrant(selection, asset.Kind, asset.Bytes, asset.Sha256, deadline,
                    new Uri("https://localhost/v1/library/assets/" + asset.Id), null));
            }
            /// <summary>
            /// Empty, so a grant is never rejected by this authority.
            /// </summary>
            public void Validate(LibraryAssetGrant grant, CancellationToken cancellation) { }
        }

        /// <summary>Serves the stand-in service's asset file, passed through Alter.</summary>
        sealed class Transport : ILibraryAssetTransport {
            /// <summary>
            /// Passes the body through unchanged unless a test replaces it.
            /// </summary>
            internal Func<byte[], byte[]> Alter = body => body;
            public Task<LibraryAssetResponse> StreamAsync(LibraryAssetGrant grant, double deadline, CancellationToken cancellation,
                Action<byte[], int, int> receive) {
                byte[] body = Alter(LibraryServerFixture.Asset(grant.Selection.AssetID));
                // The whole body arrives in one receive call, and the response reports 200 with
                // the altered length.
                receive(body, 0, body.Length);
                return Task.FromResult(new LibraryAssetResponse(grant.RequestUri, 200, body.Length, false));
            }
        }

        /// <summary>An embedded catalog resource, as LibraryBootstrap reads it.</summary>
        internal static byte[] Embedded(string name) {
            // A resource that is missing gives a null stream, and CopyTo then throws.
            using (var stream = typeof(WindowsLibraryCatalog).Assembly.GetManifestResourceStream("LanneVo.Catalog." + name))
            using (var copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
        }

        static WindowsLibraryHostConfiguration Host(Transport transport) {
            var catalog = WindowsLibraryCatalog.Parse(Embedded("index.json"), Embedded("delivery.json"));
            return new WindowsLibraryHostConfiguration(catalog, new Authority(catalog), transport);
        }

        /// <summary>Selects the board's phone and begins a /api/board read, as MainWindow does.</summary>
        static LibraryRequestBinding Bind(LibrarySelectionSession session) {
            ResourceRequest request;
            LibrarySelectionActivation activation;
            LibraryRequestBinding binding;
            string document = session.BeginDocument();
            Assert.True(ResourceRequestPolicy.TryParse("GET", ResourceRequestPolicy.Origin +
                "/api/library-session/sample_b2?document=" + document + "&intent=1", out request));
            Assert.True(session.TryActivate(request, out activation));
            Assert.True(ResourceRequestPolicy.TryParse("GET", ResourceRequestPolicy.Origin +
                "/api/board/" + Board + "?epoch=" + activation.Epoch, out request));
            Assert.True(session.TryBegin(request, new LibraryReadCancellation(), out binding));
            return binding;
        }

        [Fact]
        public async Task BoardJobLoadsVerifiedMetadata() {
            using (var host = Host(new Transport())) {
                WindowsLibraryStore.Board board = await host.Store.LoadBoardAsync(Bind(host.Session), CancellationToken.None);
                Assert.Equal(Board, board.ID);
                Assert.Equal(new[] { "schematic", "layout", "bitmap" }, board.Documents.Select(document => document.ID));
                Assert.Equal(LibraryServerFixture.Asset(Metadata), board.CopyMetadata());
            }
        }

        [Theory]
        [InlineData("digest", LibraryAssetRepository.Error.DigestMismatch)]
        [InlineData("short", LibraryAssetRepository.Error.SizeMismatch)]
        [InlineData("stale", LibraryAssetRepository.Error.StaleSelection)]
        public async Task AcquireRefusesBadAssets(string fault, LibraryAssetRepository.Error expected) {
            var transport = new Transport();
            // Flipping the low bit of the middle byte keeps the length but changes the digest.
            if (fault == "digest") transport.Alter = body => { body[body.Length / 2] ^= 1; return body; };
            // Dropping the last byte leaves the body one byte shorter than granted.
            if (fault == "short") transport.Alter = body => { Array.Resize(ref body, body.Length - 1); return body; };
            using (var host = Host(transport)) {
                LibraryRequestBinding binding = Bind(host.Session);
                // Beginning another document after binding leaves the bound selection out of date.
                if (fault == "stale") host.Session.BeginDocument();
                var error = await Assert.ThrowsAsync<LibraryAssetRepository.RepositoryException>(() =>
                    host.Repository.AcquireAsync(new LibraryAssetSelection(binding, Metadata, "board-metadata"), CancellationToken.None, 600));
                Assert.Equal(expected, error.Code);
            }
        }
    }
}
