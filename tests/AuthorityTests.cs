/*
 * Drives NativeLibraryAuthority through logging in, restoring a saved refresh credential, logging
 * out and turning service refusals into NativeLibraryError codes, against the service shared by
 * the LibraryServer collection. xUnit builds a new instance per test, so each test gets its own
 * host configuration and its own temporary folder, and Dispose removes both. Every authority from
 * Authority() writes to that one folder, which is how a second authority finds the first one's
 * login. The refusal test restarts the service with a version option and restarts it plain in
 * finally, so later tests see the default service.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanneVo.Windows;
using Xunit;

namespace LanneVo.Tests {
    /// <summary>Jobs 1 to 4 through NativeLibraryAuthority against the library service stand-in.</summary>
    [Collection("LibraryServer")]
    public class AuthorityTests : IDisposable {
        const string Email = "demo@example.com", Password = "demo-library-2024";
        readonly LibraryServerFixture server;
        readonly WindowsLibraryHostConfiguration library = LibraryBootstrap.Create();
        readonly string folder = Path.Combine(Path.GetTempPath(), "authority-" + Guid.NewGuid().ToString("N"));

        public AuthorityTests(LibraryServerFixture server) { this.server = server; }

        public void Dispose() {
            library.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>Joined as LibraryBootstrap joins it, over a private refresh store.</summary>
        NativeLibraryAuthority Authority() {
            return new NativeLibraryAuthority(library.Catalog, new HttpsNativeLibraryApi(), new DpapiRefreshStore(folder));
        }

        /// <summary>
        /// Requires the action to throw exactly NativeLibraryException, not a subclass, and hands
        /// back its error code for comparison.
        /// </summary>
        static async Task<NativeLibraryError> Refused(Func<Task> action) {
            return (await Assert.ThrowsAsync<NativeLibraryException>(action)).Code;
        }

        [Fact]
        public async Task LogsInRestoresTheSavedLoginAndLogsOut() {
            var first = Authority();
            await first.LoginAsync(Email, Password, CancellationToken.None);
            Assert.True(first.IsConnected);
            Assert.Equal(Email, first.AccountEmail);
            var restored = Authority();
            // Succeeds only from the credential the first authority saved in the shared folder;
            // nothing is typed here.
            await restored.ConnectAsync(CancellationToken.None);
            Assert.True(restored.IsConnected);
            await restored.LogoutAsync(CancellationToken.None);
            Assert.False(restored.IsConnected);
            Assert.Null(new DpapiRefreshStore(folder).Load());
        }

        [Fact]
        public async Task RefusalsSurfaceAsTheirErrors() {
            var authority = Authority();
            var store = new DpapiRefreshStore(folder);
            Assert.Equal(NativeLibraryError.Denied, await Refused(() => authority.LoginAsync(Email, "not-the-password", CancellationToken.None)));
            await authority.LoginAsync(Email, Password, CancellationToken.None);
            // Read before logout so the same credential can be written back and replayed against
            // the service.
            string spent = store.Load();
            await authority.LogoutAsync(CancellationToken.None);
            // After logout nothing is stored to refresh from; a credential put back is refused by the service and forgotten.
            Assert.Equal(NativeLibraryError.PairingRequired, await Refused(() => authority.ConnectAsync(CancellationToken.None)));
            store.Save(spent);
            Assert.Equal(NativeLibraryError.Denied, await Refused(() => authority.ConnectAsync(CancellationToken.None)));
            Assert.Null(store.Load());
            // A service that accepts only a newer client answers 426.
            server.Start("--accepted-versions windows-library-r6-v1");
            try {
                Assert.Equal(NativeLibraryError.UpdateRequired, await Refused(() => authority.LoginAsync(Email, Password, CancellationToken.None)));
            } finally { server.Start(); }
        }
    }
}
