using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using LanneVo.Windows;
using Xunit;

namespace LanneVo.Tests {
    /// <summary>Tests that talk to the library service stand-in join this collection, so they run one at a time.</summary>
    [CollectionDefinition("LibraryServer")]
    public sealed class LibraryServerCollection : ICollectionFixture<LibraryServerFixture> { }

    /// <summary>
    /// Builds and starts the stand-in (stubs/LibraryServer) on localhost:443 unless something already
    /// answers there, and stops what it started.
    /// </summary>
    public sealed class LibraryServerFixture : IDisposable {
        /// <summary>The stand-in's folder (stubs/LibraryServer), found above the tests' output.</summary>
        internal static readonly string Home = FindHome();
        Process server;

        static string FindHome() {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "LibraryServer", "LibraryServer.csproj"))) directory = directory.Parent;
            return Path.Combine(directory.FullName, "stubs", "LibraryServer");
        }

        /// <summary>A sample library asset as the stand-in serves it.</summary>
        internal static byte[] Asset(string id) { return File.ReadAllBytes(Path.Combine(Home, "library", id)); }

        public LibraryServerFixture() {
            // The app's origin comes from the tests' App.config; nothing may reach the address the code names.
            if (NativeLibraryAuthority.Origin != "https://localhost") throw new InvalidOperationException("LibraryOrigin must be https://localhost.");
            if (!Answers()) {
                Run("build -nologo -v q \"" + Path.Combine(Home, "LibraryServer.csproj") + "\"").WaitForExit();
                Start();
            }
        }

        static bool Answers() {
            try { using (var client = new TcpClient()) client.Connect("localhost", 443); return true; }
            catch (SocketException) { return false; }
        }

        static Process Run(string arguments) {
            return Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false });
        }

        /// <summary>(Re)starts the stand-in with these command-line options; only one this fixture started can be replaced.</summary>
        public void Start(string options = "") {
            if (server == null && Answers()) throw new InvalidOperationException("A stand-in started elsewhere holds port 443.");
            Dispose();
            server = Run("\"" + Path.Combine(Home, "bin", "Debug", "net10.0", "LibraryServer.dll") + "\" " + options);
            for (int tries = 0; !Answers(); tries++) {
                if (tries == 300 || server.HasExited) throw new InvalidOperationException("The library stand-in did not start.");
                Thread.Sleep(100);
            }
        }

        public void Dispose() {
            if (server == null) return;
            if (!server.HasExited) server.Kill();
            server.WaitForExit();
            server.Dispose();
            server = null;
        }
    }
}
