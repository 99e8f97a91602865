/*
 * Checks the embedded catalog that LibraryBootstrap loads: its public index, its two boards, and
 * their validated metadata and geometry. It also checks that WindowsLibraryCatalog.Parse throws
 * InvalidDataException on edited index or delivery text. Assets come from the files of
 * LibraryServerFixture, and the edits are plain string replacements on the embedded JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LanneVo.Windows;
using Xunit;

namespace LanneVo.Tests {
    public class CatalogTests {
        const string Alias = "samsung_a225f_m_mainboard_1390", Plain = "sample_b2_mainboard_0002";

        static byte[] Asset(string id) { return LibraryServerFixture.Asset(id); }

        [Fact]
        public void EmbeddedCatalogServesItsIndexAndEachBoardsAssetsValidate() {
            using (var library = LibraryBootstrap.Create()) {
                Assert.Equal(RepositoryTests.Embedded("index.json"),
                    library.Catalog.GetPublicMetadata(ResourceRequestKind.Index));
                // Ordinal order compares char codes: sample_ and samsung_ first differ at the
                // fourth letter, p before s, so Plain comes first.
                Assert.Equal(new[] { Plain, Alias }, library.Catalog.CopyBoardGroups().Keys.OrderBy(id => id, StringComparer.Ordinal));
                foreach (string id in new[] { Alias, Plain }) {
                    var board = library.Catalog.GetBoardDescriptor(id);
                    // Each board's metadata asset must validate into two schematic pages, one
                    // layout page and one bitmap page, in that order.
                    var parsed = WindowsLibraryStore.ValidateBoard(library.Catalog, Asset(board.MetadataAsset), id);
                    Assert.Equal(new[] { "SCHEMATIC:2", "LAYOUT:1", "BITMAP:1" },
                        parsed.Documents.Select(document => document.Kind + ":" + document.Pages.Count));
                    string geometry = Encoding.UTF8.GetString(
                        WindowsGeometryDecoder.Response(Asset(board.GeometryAsset), id, CancellationToken.None));
                    // Only the Alias board's geometry starts with the ym-geometry-response-1
                    // header; the Plain board's must not, yet both carry the board id, units and
                    // outline fragment.
                    Assert.Equal(id == Alias, geometry.StartsWith("{\"schemaVersion\":\"ym-geometry-response-1\"", StringComparison.Ordinal));
                    Assert.Contains("\"boardId\":\"" + id + "\",\"units\":\"mm\",\"outline\":", geometry);
                }
            }
        }

        [Fact]
        public void ParserRefusesEditedCatalogs() {
            string index = Encoding.UTF8.GetString(RepositoryTests.Embedded("index.json")),
                delivery = Encoding.UTF8.GetString(RepositoryTests.Embedded("delivery.json"));
            // The digest is read from the parsed catalog so that the uppercase edit below replaces
            // text that is surely present in delivery.
            string digest = WindowsLibraryCatalog.Parse(Encoding.UTF8.GetBytes(index), Encoding.UTF8.GetBytes(delivery))
                .GetAssetDescriptor("a225f-1390-schematic.pdf").Sha256;
            Action<string, string> refused = (badIndex, badDelivery) => Assert.Throws<InvalidDataException>(() =>
                WindowsLibraryCatalog.Parse(Encoding.UTF8.GetBytes(badIndex), Encoding.UTF8.GetBytes(badDelivery)));
            // An unknown key in the delivery.
            refused(index, delivery.Replace("\"revision\":", "\"extra\": 0, \"revision\":"));
            // An uppercase digest.
            refused(index, delivery.Replace(digest, digest.ToUpperInvariant()));
            // A delivered board that no device in the index lists.
            refused(index.Replace(Plain, "sample_b2_mainboard_0003"), delivery);
            // The same board under two devices.
            refused(index.Replace(Plain, Alias), delivery);
        }
    }
}
