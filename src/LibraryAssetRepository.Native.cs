using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace LanneVo.Windows {
    public sealed partial class LibraryAssetRepository {
        /// <summary>
        /// The private file layer of the saved login and the render diagnostics. Folders are held
        /// by handles that refuse links and reparse points; files and folders belong to the
        /// current user and are open to that user alone.
        /// </summary>
        internal static class Native {
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool CreateDirectory(string name, ref SecurityAttributes security);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern uint GetFileType(SafeFileHandle handle);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool ReadFile(SafeFileHandle handle, byte[] buffer, int count, out int read, ref NativeOverlapped overlapped);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int type, ref byte information, int size);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool CloseHandle(IntPtr handle);

            [DllImport("kernel32.dll")]
            private static extern IntPtr GetCurrentProcess();

            [DllImport("kernel32.dll")]
            private static extern IntPtr LocalFree(IntPtr memory);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            private static extern uint GetNamedSecurityInfo(string name, int type, uint information, out IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr descriptor);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            private static extern uint SetNamedSecurityInfo(string name, int type, uint information, IntPtr owner, IntPtr group, byte[] dacl, IntPtr sacl);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool GetTokenInformation(IntPtr token, int type, IntPtr buffer, int size, out int needed);

            [StructLayout(LayoutKind.Sequential)]
            internal struct FileInformation {
                public uint Attributes;
                public System.Runtime.InteropServices.ComTypes.FILETIME Created;
                public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
                public System.Runtime.InteropServices.ComTypes.FILETIME Written;
                public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct SecurityAttributes {
                public int Length;
                public IntPtr Descriptor;
                public bool Inherit;
            }

            /// <summary>
            /// A file as its volume knows it (volume and file id), with its size and last write.
            /// </summary>
            internal struct Identity {
                private readonly uint volume;
                private readonly ulong index;
                private readonly long written;
                internal readonly long Size;

                internal Identity(FileInformation information) {
                    volume = information.Volume;
                    index = ((ulong)information.IndexHigh << 32) | information.IndexLow;
                    Size = ((long)information.SizeHigh << 32) | information.SizeLow;
                    written = ((long)information.Written.dwHighDateTime << 32) | (uint)information.Written.dwLowDateTime;
                }

                internal bool SameObject(Identity other) { return volume == other.volume && index == other.index; }
                internal bool Same(Identity other) { return SameObject(other) && Size == other.Size && written == other.written; }
            }

            /// <summary>
            /// Accepts an absolute path that GetFullPath leaves unchanged (so no relative, mixed
            /// separator or trimmed form), with no empty, "." or ".." component, which also rules
            /// out a trailing separator and the bare root.
            /// </summary>
            internal static void PathSyntax(string path) {
                if (string.IsNullOrEmpty(path) || !string.Equals(Path.GetFullPath(path), path, StringComparison.Ordinal)) throw new ArgumentException("Invalid native path.");
                foreach (string component in path.Substring(Path.GetPathRoot(path).Length).Split(Path.DirectorySeparatorChar))
                    if (component.Length == 0 || component == "." || component == "..") throw new ArgumentException("Invalid native path.");
            }

            /// <summary>
            /// Opens the directory itself for its attributes, shared for reading and writing but not
            /// for deletion, so it can be neither renamed nor removed while held. Backup semantics
            /// open a directory; with the reparse-point flag a link or junction is opened itself
            /// and refused here.
            /// </summary>
            internal static SafeFileHandle Directory(string path) {
                SafeFileHandle handle = CreateFile(path, 0x80, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
                FileInformation information;
                if (handle.IsInvalid || !GetFileInformationByHandle(handle, out information) || (information.Attributes & 0x410) != 0x10) {
                    Close(handle);
                    throw new IOException("The path is no real directory.");
                }
                return handle;
            }

            /// <summary>
            /// Pins each ancestor from the root down to the parent, in that order.
            /// </summary>
            internal static List<SafeFileHandle> PinParents(string path) {
                PathSyntax(path);
                List<string> parents = new List<string>();
                for (string parent = Path.GetDirectoryName(path); parent != null; parent = Path.GetDirectoryName(parent)) parents.Insert(0, parent);
                List<SafeFileHandle> handles = new List<SafeFileHandle>();
                try {
                    foreach (string parent in parents) handles.Add(Directory(parent));
                    return handles;
                } catch {
                    foreach (SafeFileHandle handle in handles) Close(handle);
                    throw;
                }
            }

            /// <summary>
            /// Creates the folder with a protected DACL for the current user alone. An existing
            /// folder (ERROR_ALREADY_EXISTS) is accepted here; Directory, which every caller takes
            /// next, refuses anything that is not a real one.
            /// </summary>
            internal static void CreatePrivateDirectory(string path) {
                RawSecurityDescriptor descriptor = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclProtected | ControlFlags.SelfRelative, null, null, null, Acl(User(), true));
                byte[] binary = new byte[descriptor.BinaryLength];
                descriptor.GetBinaryForm(binary, 0);
                GCHandle pinned = GCHandle.Alloc(binary, GCHandleType.Pinned);
                try {
                    SecurityAttributes security = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = pinned.AddrOfPinnedObject() };
                    if (!CreateDirectory(path, ref security) && Marshal.GetLastWin32Error() != 183) throw new IOException("The private directory could not be created.");
                } finally { pinned.Free(); }
            }

            /// <summary>
            /// Requires the current user to own the object, then replaces its access with a
            /// protected DACL (nothing inherited) that grants that user alone.
            /// </summary>
            internal static void PrivateAcl(string path, bool directory) {
                SecurityIdentifier user = User();
                IntPtr owner, descriptor;
                // SE_FILE_OBJECT, OWNER_SECURITY_INFORMATION.
                if (GetNamedSecurityInfo(path, 1, 1, out owner, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out descriptor) != 0) throw new RepositoryException(Error.Ownership);
                try { if (!new SecurityIdentifier(owner).Equals(user)) throw new RepositoryException(Error.Ownership); }
                finally { LocalFree(descriptor); }
                RawAcl acl = Acl(user, directory);
                byte[] binary = new byte[acl.BinaryLength];
                acl.GetBinaryForm(binary, 0);
                // DACL_SECURITY_INFORMATION | PROTECTED_DACL_SECURITY_INFORMATION.
                if (SetNamedSecurityInfo(path, 1, 0x80000004u, IntPtr.Zero, IntPtr.Zero, binary, IntPtr.Zero) != 0) throw new IOException("The private access could not be set.");
            }

            /// <summary>
            /// One entry for the user: a folder gets full access, inherited by what is made in it;
            /// a file gets read, write and delete (FILE_GENERIC_READ | FILE_GENERIC_WRITE | DELETE).
            /// </summary>
            private static RawAcl Acl(SecurityIdentifier user, bool directory) {
                RawAcl acl = new RawAcl(GenericAcl.AclRevision, 1);
                acl.InsertAce(0, new CommonAce(directory ? AceFlags.ContainerInherit | AceFlags.ObjectInherit : AceFlags.None, AceQualifier.AccessAllowed, directory ? 0x1F01FF : 0x13019F, user, false, null));
                return acl;
            }

            private static SecurityIdentifier User() {
                IntPtr token, buffer = Marshal.AllocHGlobal(256);
                try {
                    // TOKEN_QUERY.
                    if (!OpenProcessToken(GetCurrentProcess(), 0x8, out token)) throw new IOException("The process token is unavailable.");
                    try {
                        int needed;
                        // TokenUser: a TOKEN_USER starts with the address of the user's SID, which
                        // lies in the same buffer.
                        if (!GetTokenInformation(token, 1, buffer, 256, out needed)) throw new IOException("The current user is unavailable.");
                        return new SecurityIdentifier(Marshal.ReadIntPtr(buffer));
                    } finally { CloseHandle(token); }
                } finally { Marshal.FreeHGlobal(buffer); }
            }

            /// <summary>
            /// Opens a regular file with one link that is the entry at the path itself. Any failure
            /// throws RepositoryException(error).
            /// </summary>
            internal static SafeFileHandle Open(string path, uint access, uint share, uint creation, bool created, Error error) {
                SafeFileHandle handle = null;
                try {
                    // The Win32 creation and share values are those of FileMode and FileShare.
                    FileStream stream = new FileStream(path, (FileMode)creation, (access & 0x40000000u) == 0 ? FileAccess.Read : (access & 0x80000000u) == 0 ? FileAccess.Write : FileAccess.ReadWrite, (FileShare)share);
                    // The stream is kept from finalizing, and the handle handed out closes the file
                    // once. Mono takes into a FileStream only a handle its own FileStream opened, and
                    // that stream's handle does not own the descriptor, so under Mono the handle
                    // handed out is a new one that owns it.
                    GC.SuppressFinalize(stream);
                    handle = Type.GetType("Mono.Runtime") == null ? stream.SafeFileHandle : new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true);
                    FileInformation information;
                    // FileStream follows a link, so the file must also be the entry named by the path.
                    if (!GetFileInformationByHandle(handle, out information) || GetFileType(handle) != 1 || (information.Attributes & 0x410) != 0 || information.Links != 1 || !new Identity(information).SameObject(Named(path))) throw new IOException("The path is no regular file.");
                    // A file this call may have made is cut to the user before it is handed out.
                    if (created) PrivateAcl(path, false);
                    return handle;
                } catch {
                    if (handle != null) Close(handle);
                    throw new RepositoryException(error);
                }
            }

            internal static Identity Info(SafeFileHandle handle) {
                FileInformation information;
                if (!GetFileInformationByHandle(handle, out information)) throw new IOException("The file information is unavailable.");
                return new Identity(information);
            }

            /// <summary>
            /// The object at the path, a link rather than its target.
            /// </summary>
            internal static Identity Named(string path) {
                SafeFileHandle handle = CreateFile(path, 0x80, 7, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
                if (handle.IsInvalid) throw new IOException("The path is unavailable.");
                try { return Info(handle); }
                finally { Close(handle); }
            }

            /// <summary>
            /// Reads exactly count bytes from the start. On a synchronous handle the overlapped
            /// offset is where the read starts.
            /// </summary>
            internal static byte[] ReadSmall(SafeFileHandle handle, int count) {
                byte[] data = new byte[count];
                NativeOverlapped start = new NativeOverlapped();
                int read;
                if (!ReadFile(handle, data, count, out read, ref start) || read != count) throw new IOException("The file is shorter than expected.");
                return data;
            }

            /// <summary>
            /// Marks the file for deletion (FileDispositionInfo); the handle must carry DELETE.
            /// </summary>
            internal static void Delete(SafeFileHandle handle) {
                byte delete = 1;
                if (!SetFileInformationByHandle(handle, 4, ref delete, 1)) throw new IOException("The file could not be deleted.");
            }

            /// <summary>
            /// True once the handle is closed, also when it was closed before. CloseHandle closes
            /// what CreateFile opened; under Mono it refuses a handle FileStream opened, which
            /// Dispose then closes.
            /// </summary>
            internal static bool Close(SafeFileHandle handle) {
                if (handle.IsClosed) return true;
                if (handle.IsInvalid || !CloseHandle(handle.DangerousGetHandle())) { handle.Dispose(); return handle.IsClosed; }
                handle.SetHandleAsInvalid();
                return true;
            }
        }
    }
}
