/*
 * Stores one refresh credential, encrypted with DPAPI for the current user, in a file named
 * refresh.dpapi inside its own directory. Load, Save and Clear each take a lock and hold handles
 * to the parent directories and the store directory while they work. Each also applies the
 * access-control check from LibraryAssetRepository.Native before touching the file. Load returns
 * null when the directory or file is absent, and plaintext and ciphertext buffers are zeroed after
 * use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanneVo.Windows
{
    /// <summary>
    /// Each operation is serialized by the gate lock, which covers this instance only.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000",
        Justification = "Handles and streams are owned by the enclosing using blocks after CreateFile success.")]
    public sealed class DpapiRefreshStore : INativeRefreshStore
    {
        /// <summary>
        /// Defaults to a LANNEVO-LibrarySession-v1 folder under local application data.
        /// </summary>
        private readonly string root;
        public DpapiRefreshStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANNEVO-LibrarySession-v1")) { }
        private readonly object gate = new object();
        /// <summary>
        /// Only the path syntax is checked at construction; the directory is created on the first
        /// Save.
        /// </summary>
        internal DpapiRefreshStore(string nativeDirectory) { LibraryAssetRepository.Native.PathSyntax(nativeDirectory); root = nativeDirectory; }
        /// <summary>
        /// The caller owns the returned handles and must dispose every one. On failure, this method
        /// closes the handles it collected before rethrowing.
        /// </summary>
        private List<SafeFileHandle> Pin(bool create)
        {
            List<SafeFileHandle> handles = LibraryAssetRepository.Native.PinParents(root);
            try { if (create) LibraryAssetRepository.Native.CreatePrivateDirectory(root); handles.Add(LibraryAssetRepository.Native.Directory(root)); LibraryAssetRepository.Native.PrivateAcl(root, true); return handles; }
            catch { foreach (SafeFileHandle handle in handles) handle.Dispose(); throw; }
        }
        private string FileName { get { return Path.Combine(root, "refresh.dpapi"); } }
        public string Load()
        {
            lock (gate)
            {
                if (!Directory.Exists(root)) return null;
                List<SafeFileHandle> pins = Pin(false);
                try
                {
                    // A missing file means nothing is stored, which Load reports as null rather
                    // than an error.
                    if (!File.Exists(FileName)) return null;
                    using (SafeFileHandle file = LibraryAssetRepository.Native.Open(FileName, 0x80000000, 1, 3, false, LibraryAssetRepository.Error.Ownership))
                    {
                        LibraryAssetRepository.Native.PrivateAcl(FileName, false);
                        LibraryAssetRepository.Native.Identity identity = LibraryAssetRepository.Native.Info(file);
                        // A size outside 1 to 4096 bytes is treated as storage failure, which also
                        // keeps the int cast in range.
                        if (identity.Size < 1L || identity.Size > 4096L) throw NativeLibraryAuthority.Failure(NativeLibraryError.Storage);
                        byte[] protectedValue = LibraryAssetRepository.Native.ReadSmall(file, (int)identity.Size);
                        byte[] plain = null;
                        try
                        {
                            plain = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
                            // File identity is compared again after decryption, so a file that
                            // changed during the read is rejected.
                            if (!identity.Same(LibraryAssetRepository.Native.Info(file))) throw NativeLibraryAuthority.Failure(NativeLibraryError.Storage);
                            // The strict decoder throws on malformed bytes instead of substituting
                            // characters.
                            string credential = new UTF8Encoding(false, true).GetString(plain);
                            if (!NativeLibraryAuthority.Opaque(credential)) throw NativeLibraryAuthority.Failure(NativeLibraryError.Storage);
                            return credential;
                        }
                        finally { Array.Clear(protectedValue, 0, protectedValue.Length); if (plain != null) Array.Clear(plain, 0, plain.Length); }
                    }
                }
                finally { foreach (SafeFileHandle handle in pins) handle.Dispose(); }
            }
        }
        public void Save(string credential)
        {
            if (!NativeLibraryAuthority.Opaque(credential)) throw NativeLibraryAuthority.Failure(NativeLibraryError.Storage);
            // Opaque is checked first, and an invalid credential fails before any file work.
            byte[] plain = Encoding.ASCII.GetBytes(credential);
            byte[] protectedValue = null;
            lock (gate)
            {
                List<SafeFileHandle> pins = null;
                try
                {
                    pins = Pin(true);
                    protectedValue = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    bool exists = File.Exists(FileName);
                    // OPEN_EXISTING (3) when the file exists, otherwise CREATE_NEW (1). Share mode
                    // 0 gives exclusive access during the write.
                    using (SafeFileHandle file = LibraryAssetRepository.Native.Open(FileName, 0x80000000u | 0x40000000u, 0, exists ? 3u : 1u, !exists, LibraryAssetRepository.Error.Ownership))
                    {
                        LibraryAssetRepository.Native.PrivateAcl(FileName, false);
                        using (FileStream stream = new FileStream(file, FileAccess.ReadWrite, 4096, false))
                        {
                            // SetLength trims any leftover bytes when the new ciphertext is
                            // shorter than the old one.
                            stream.SetLength(protectedValue.Length);
                            stream.Write(protectedValue, 0, protectedValue.Length);
                            stream.Flush(true);
                        }
                    }
                }
                finally { if (pins != null) foreach (SafeFileHandle handle in pins) handle.Dispose(); Array.Clear(plain, 0, plain.Length); if (protectedValue != null) Array.Clear(protectedValue, 0, protectedValue.Length); }
            }
        }
        public void Clear()
        {
            lock (gate)
            {
                if (!Directory.Exists(root)) return;
                List<SafeFileHandle> pins = Pin(false);
                try
                {
                    if (!File.Exists(FileName)) return;
                    // 0x00010000 is DELETE access, which is what the handle-based Delete call
                    // needs.
                    using (SafeFileHandle file = LibraryAssetRepository.Native.Open(FileName, 0x80000000u | 0x00010000u, 1, 3, false, LibraryAssetRepository.Error.Ownership))
                    {
                        LibraryAssetRepository.Native.PrivateAcl(FileName, false);
                        LibraryAssetRepository.Native.Delete(file);
                    }
                }
                finally { foreach (SafeFileHandle handle in pins) handle.Dispose(); }
            }
        }
        /// <summary>
        /// This entropy is mixed into Protect and Unprotect, so changing it makes existing files
        /// fail to decrypt.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("LANNEVO native library refresh v1");
        /// <summary>
        /// Returns a fixed label so the credential never appears in logs or debugger views.
        /// </summary>
        public override string ToString() { return "Native protected refresh store (redacted)"; }
    }
}
