/*
 * Exercises the private file handling of DpapiRefreshStore and the status file of
 * LibraryRenderDiagnostics on a Unix-like host. It reads permissions with the stat tool and calls
 * libc for symlink and chown. Each test gets a new folder under the temp path, created in the
 * constructor and removed recursively in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using LanneVo.Windows;
using Xunit;

namespace LanneVo.Tests {
    /// <summary>
    /// The private file layer (LibraryAssetRepository.Native over stubs/win32) as the saved login
    /// (jobs 1 to 3) and the render diagnostics (job 17) use it.
    /// </summary>
    public sealed class NativeTests : IDisposable {
        private const string Credential = "abcdefghijklmnopqrstu-ABCDEFGHIJKLMNOPQRS_0";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lannevo-native-" + Guid.NewGuid().ToString("N"));

        public NativeTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// These libc calls return 0 on success, so the asserts and the chown check compare against
        /// 0.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string link);

        [DllImport("libc", SetLastError = true)]
        private static extern int chown(string path, int owner, int group);

        private static string Mode(string path) {
            // stat -c %a prints the permission bits in octal, for example 600 for a file that only
            // its owner may read and write.
            using (Process stat = Process.Start(new ProcessStartInfo("stat", "-c %a \"" + path + "\"") { RedirectStandardOutput = true, UseShellExecute = false })) {
                string mode = stat.StandardOutput.ReadToEnd().Trim();
                stat.WaitForExit();
                return mode;
            }
        }

        [Fact]
        public void SavedLoginRoundTripsPrivately() {
            string root = Path.Combine(folder, "session"), file = Path.Combine(root, "refresh.dpapi");
            DpapiRefreshStore store = new DpapiRefreshStore(root);
            store.Save(Credential);
            // 700 lets only the owner list and enter the folder; 600 lets only the owner read and
            // write the file.
            Assert.Equal("700", Mode(root));
            Assert.Equal("600", Mode(file));
            Assert.Equal(Credential, store.Load());
            store.Clear();
            Assert.False(File.Exists(file));
            Assert.Null(store.Load());
        }

        [Fact]
        public void RefusesDotDotLinkedFolderAndForeignFile() {
            // A path with a .. segment is refused by the constructor itself, before any file is
            // touched.
            Assert.Throws<ArgumentException>(() => new DpapiRefreshStore(Path.Combine(folder, "a", "..", "session")));

            string real = Path.Combine(folder, "real"), link = Path.Combine(folder, "link");
            Directory.CreateDirectory(real);
            Assert.Equal(0, symlink(real, link));
            Assert.Throws<IOException>(() => new DpapiRefreshStore(link).Save(Credential));
            // The failed save through the link must leave the real folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(real));

            // Only root can give a file away; elsewhere this part cannot be arranged.
            string root = Path.Combine(folder, "session");
            DpapiRefreshStore store = new DpapiRefreshStore(root);
            store.Save(Credential);
            // The -1 group leaves the group unchanged; when the call fails, the ownership check is
            // skipped.
            if (chown(Path.Combine(root, "refresh.dpapi"), 4242, -1) == 0)
                Assert.Equal(LibraryAssetRepository.Error.Ownership, Assert.Throws<LibraryAssetRepository.RepositoryException>(() => store.Load()).Code);
        }

        [Fact]
        public void RenderDiagnosticsWriteStatusPrivately() {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANNEVO-LibraryDiagnostics-v1", "render-status.json");
            // Deleting first makes Record create the file, so the mode read next is the one it
            // set.
            if (File.Exists(file)) File.Delete(file);
            LibraryRenderDiagnostics.Shared.Record(LibraryRenderPhase.PdfRender, LibraryRenderView.Schematic, 7, new InvalidDataException());
            Assert.Equal("600", Mode(file));
            Assert.Contains("\"phase\":\"PdfRender\",\"view\":\"Schematic\",\"page\":7,\"category\":\"InvalidData\"", File.ReadAllText(file));
        }
    }
}
