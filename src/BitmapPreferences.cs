/*
 * Keeps seven color settings in a small JSON file and answers request dictionaries whose action is
 * "load" or "save". TryResponse checks the request shape, then, under a per-instance lock, opens a
 * handle on every directory along the stored path and holds them for the duration of the
 * operation. Loading reads and decodes the file, and any failure yields null colors. Saving
 * encodes validated colors, writes them to a temporary file, renames it over the target and reads
 * it back to verify. Each file opened must be a regular disk file with one link and no reparse
 * point, and content is capped at 1024 bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace LanneVo.Windows
{
    /// <summary>
    /// Instances are bound to one directory chosen at construction, and all file access goes
    /// through TryResponse.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000",
        Justification = "All created path handles are added to disposable collections before use can fail.")]
    public sealed class BitmapPreferences
    {
        /// <summary>
        /// Holds the open directory handles. Pin shares them for read and write but not delete, so
        /// pinned directories cannot be renamed or removed until Dispose closes them.
        /// </summary>
        private sealed class DirectoryPins : IDisposable
        {
            internal readonly List<SafeFileHandle> Handles = new List<SafeFileHandle>();
            public void Dispose()
            {
                foreach (SafeFileHandle handle in Handles) handle.Dispose();
            }
        }

        /// <summary>
        /// This is the exact key set TryValidateColors demands, and its order fixes the order
        /// Encode writes.
        /// </summary>
        private static readonly string[] Keys = new[] { "background", "defaultPad", "selectedPad", "groundPad", "ncPad", "connectedPad", "connectionLine" };
        /// <summary>
        /// Uses no byte-order mark, and throwOnInvalidBytes makes malformed UTF-8 raise
        /// DecoderFallbackException, which ReadText turns into null.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Captures each quoted string followed by a colon so TryDecodeStored can reject duplicate
        /// keys before deserializing.
        /// </summary>
        private static readonly Regex JsonKeys = new Regex("\"([^\"]*)\"\\s*:", RegexOptions.CultureInvariant);

        /// <summary>
        /// One bound applied to characters, UTF-8 bytes, on-disk size, the serializer's
        /// MaxJsonLength and the encoded payload.
        /// </summary>
        public const int MaximumStoredBytes = 1024;
        public const string StoreFileName = "bitmap-appearance-v1.json";
        private readonly string directory;
        /// <summary>
        /// Serializes loads and saves on this instance only; separate instances on the same
        /// directory do not share it.
        /// </summary>
        private readonly object gate = new object();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(
            string name,
            uint access,
            uint share,
            IntPtr security,
            uint creation,
            uint flags,
            IntPtr template
        );

        /// <summary>
        /// Matches the Win32 BY_HANDLE_FILE_INFORMATION layout; the 64-bit size arrives as SizeHigh
        /// and SizeLow and is recombined in ReadText.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFileType(SafeFileHandle handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string replacement, uint flags);

        /// <summary>
        /// Defaults to a LANNEVO folder under the user's local application data.
        /// </summary>
        public BitmapPreferences()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANNEVO"))
        {
        }

        /// <summary>
        /// Only the path syntax is checked here; the directory need not exist until a save creates
        /// its last component.
        /// </summary>
        internal BitmapPreferences(string nativeDirectory)
        {
            ValidateDirectorySyntax(nativeDirectory);
            directory = nativeDirectory;
        }

        /// <summary>
        /// Succeeds only for a dictionary holding exactly the seven Keys, each mapped to '#' plus
        /// six hex digits; the output copies them in lowercase.
        /// </summary>
        public static bool TryValidateColors(object value, out Dictionary<string, string> colors)
        {
            colors = null;
            IDictionary<string, object> source = value as IDictionary<string, object>;
            // The count check together with the unknown-key loop means every key in Keys must be
            // present exactly once.
            if (source == null || source.Count != Keys.Length) return false;
            foreach (string key in source.Keys)
            {
                bool known = false;
                foreach (string name in Keys)
                    if (name == key) { known = true; break; }
                if (!known) return false;
            }
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in Keys)
            {
                object item;
                if (!source.TryGetValue(key, out item)) return false;
                string color = item as string;
                // For example, "#A1B2C3" passes and is stored as "#a1b2c3", while "#abc" fails the
                // length test and "#12345g" fails the hex loop.
                if (color == null || color.Length != 7 || color[0] != '#') return false;
                for (int i = 1; i < color.Length; i++)
                {
                    bool hex = (color[i] >= '0' && color[i] <= '9') || (color[i] >= 'a' && color[i] <= 'f') ||
                               (color[i] >= 'A' && color[i] <= 'F');
                    if (!hex) return false;
                }
                result.Add(key, color.ToLowerInvariant());
            }
            colors = result;
            return true;
        }

        /// <summary>
        /// Parses stored text of the form {"version":1,"colors":{...}}, returning false instead of
        /// throwing for any malformed input.
        /// </summary>
        public static bool TryDecodeStored(string text, out Dictionary<string, string> colors)
        {
            colors = null;
            try
            {
                // Because backslashes are rejected, no JSON escapes can occur, so the key text the
                // regex captures equals the key the serializer sees.
                if (text == null || text.Length > MaximumStoredBytes || text.IndexOf('\\') >= 0) return false;
                if (Utf8.GetByteCount(text) > MaximumStoredBytes) return false;

                HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (Match item in JsonKeys.Matches(text))
                    if (!keys.Add(item.Groups[1].Value)) return false;

                // A recursion limit of 4 leaves room for the root object and the nested colors
                // object.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaximumStoredBytes, RecursionLimit = 4 };
                Dictionary<string, object> root = serializer.DeserializeObject(text) as Dictionary<string, object>;
                object version, value;
                // The root must contain exactly two entries, version and colors, and nothing else.
                if (root == null || root.Count != 2 || !root.TryGetValue("version", out version) ||
                    !root.TryGetValue("colors", out value) || !VersionOne(version)) return false;
                return TryValidateColors(value, out colors);
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }

        /// <summary>
        /// Accepts the number 1 in any of these boxed numeric types; a string "1" or a boolean
        /// fails.
        /// </summary>
        private static bool VersionOne(object value)
        {
            return (value is int && (int)value == 1) || (value is long && (long)value == 1L) ||
                   (value is decimal && (decimal)value == 1M) || (value is double && (double)value == 1D);
        }

        /// <summary>
        /// Returns false for a malformed request or a failed save. A well-formed load always
        /// returns true, with a null colors entry when nothing valid could be read.
        /// </summary>
        public bool TryResponse(object body, out Dictionary<string,object> reply)
        {
            reply = null;
            IDictionary<string, object> request = body as IDictionary<string, object>;
            object actionValue;
            if (request == null || !request.TryGetValue("action", out actionValue)) return false;
            foreach (string key in request.Keys)
                if (key != "action" && key != "colors") return false;
            string action = actionValue as string;
            // A load request must carry only the action key.
            if (action == "load" && request.Count == 1)
            {
                Dictionary<string, string> colors = null;
                lock (gate)
                {
                    try
                    {
                        // A missing directory or file surfaces as IOException and is caught below.
                        // ReadText may also return null for invalid UTF-8, which TryDecodeStored
                        // rejects, leaving colors null.
                        using (DirectoryPins pins = PinDirectory(directory, false))
                            TryDecodeStored(ReadText(), out colors);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (SecurityException) { }
                }
                reply = new Dictionary<string, object> { { "colors", colors } };
                return true;
            }
            object colorsValue;
            Dictionary<string, string> validColors;
            // A save request must carry exactly action and colors, and the colors must pass
            // validation.
            if (action != "save" || request.Count != 2 || !request.TryGetValue("colors", out colorsValue) ||
                !TryValidateColors(colorsValue, out validColors)) return false;
            lock (gate)
            {
                try
                {
                    string encoded = Encode(validColors);
                    // With createLeaf true, only the final directory is created if missing; every
                    // parent must already exist.
                    using (DirectoryPins pins = PinDirectory(directory, true)) WriteAtomic(encoded);
                    // The reply echoes the normalized lowercase colors rather than the caller's
                    // original strings.
                    reply = new Dictionary<string,object> { { "colors", validColors } };
                    return true;
                }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
                catch (SecurityException) { return false; }
            }
        }

        /// <summary>
        /// The values are already validated hex strings and the keys are fixed, so plain
        /// concatenation needs no escaping and the result decodes through TryDecodeStored.
        /// </summary>
        private static string Encode(Dictionary<string, string> colors)
        {
            StringBuilder builder = new StringBuilder("{\"version\":1,\"colors\":{");
            for (int i = 0; i < Keys.Length; i++)
            {
                if (i != 0) builder.Append(',');
                builder.Append('"').Append(Keys[i]).Append("\":\"").Append(colors[Keys[i]]).Append('"');
            }
            return builder.Append("}}").ToString();
        }

        [SuppressMessage("Reliability", "CA2000",
            Justification = "Handles are disposed by the enclosing releases.")]
        private string ReadText()
        {
            // Opened for read with read-only sharing, which keeps writers out during the read. The
            // reparse point itself is opened rather than followed.
            using (SafeFileHandle file = OpenExisting(Path.Combine(directory, StoreFileName)))
            {
                FileInformation information = RegularFile(file);
                // For example, SizeHigh 0 and SizeLow 300 give 300; any nonzero SizeHigh exceeds
                // the bound and throws.
                UInt64 size = ((UInt64)information.SizeHigh << 32) | information.SizeLow;
                if (size > MaximumStoredBytes) throw new IOException("Preference file exceeds its bound.");
                using (FileStream stream = new FileStream(file, FileAccess.Read, 4096, false))
                {
                    // The size has already been checked against 1024, so the cast fits in an int.
                    byte[] data = new byte[(int)size];
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read == 0) break;
                        offset += read;
                    }
                    // A short read, or any byte beyond the expected size, means the file changed
                    // after its size was taken.
                    if (offset != data.Length || stream.ReadByte() != -1) throw new IOException("Preference file changed.");
                    try { return Utf8.GetString(data); }
                    catch (DecoderFallbackException) { return null; }
                }
            }
        }

        [SuppressMessage("Reliability", "CA2000",
            Justification = "The temporary handle's lifetime is controlled by the explicit disposal flag.")]
        private void WriteAtomic(string encoded)
        {
            byte[] payload = Utf8.GetBytes(encoded);
            if (payload.Length > MaximumStoredBytes) throw new IOException("Preference encoding exceeds its bound.");
            string target = Path.Combine(directory, StoreFileName);
            // The call uses GENERIC_READ, read sharing, OPEN_EXISTING and
            // FILE_FLAG_OPEN_REPARSE_POINT. An existing target must be a regular file. Error 2
            // (file not found) is allowed so the first save can proceed, and any other failure
            // aborts.
            using (SafeFileHandle existing = CreateFile(target, 0x80000000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero))
            {
                if (existing.IsInvalid)
                {
                    if (Marshal.GetLastWin32Error() != 2) throw new IOException("Preference destination is unavailable.");
                }
                else RegularFile(existing);
            }
            // The random name sits in the same directory, so the later rename stays on one volume.
            string temporaryPath = Path.Combine(directory, ".bitmap-appearance-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool temporaryExists = false;
            try
            {
                // CreateNew fails if the name already exists. WriteThrough together with
                // Flush(true) pushes the bytes to disk before the rename.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // This is set only once creation succeeded, so the finally block deletes only
                    // a file this call made.
                    temporaryExists = true;
                    RegularFile(stream.SafeFileHandle);
                    stream.Write(payload, 0, payload.Length);
                    stream.Flush(true);
                }
                // Flags 1 and 8 are MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH.
                if (!MoveFileEx(temporaryPath, target, 0x1u | 0x8u)) throw new IOException("Preference replacement failed.");
                temporaryExists = false;
                // ReadText checks the file type again and must return exactly the encoded text.
                if (!string.Equals(ReadText(), encoded, StringComparison.Ordinal)) throw new IOException("Preference replacement could not be verified.");
            }
            finally
            {
                // Removes the temporary file when a failure happened before the rename.
                if (temporaryExists) File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// Accepts only a drive-letter absolute path such as C:\Users\x\AppData\Local\LANNEVO,
        /// which GetFullPath must leave unchanged. This rules out UNC and relative forms, forward
        /// slashes, extra colons and null characters.
        /// </summary>
        private static void ValidateDirectorySyntax(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 200 || path.Length < 3 || path[1] != ':' || path[2] != '\\' ||
                !((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z')) ||
                path.IndexOf(':', 2) >= 0 || path.IndexOf('/') >= 0 || path.IndexOf('\0') >= 0 ||
                !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid native preference directory.");
            // Every component after the drive prefix must be a real name. "C:\" alone leaves one
            // empty component and is rejected, as are doubled or trailing backslashes and names
            // ending in a dot or space.
            string[] components = path.Substring(3).Split('\\');
            foreach (string component in components)
            {
                if (component.Length == 0 || component == "." || component == ".." ||
                    component.EndsWith(".", StringComparison.Ordinal) ||
                    component.EndsWith(" ", StringComparison.Ordinal))
                    throw new ArgumentException("Invalid native preference directory.");
            }
        }

        /// <summary>
        /// Confirms that every directory on the path currently exists as a plain directory,
        /// releasing the handles immediately.
        /// </summary>
        internal static void ValidateNativeDirectory(string path)
        {
            ValidateDirectorySyntax(path);
            using (PinDirectory(path, false)) { }
        }

        [SuppressMessage("Reliability", "CA2000",
            Justification = "Pinned handles are returned in the disposable output object; partial failure closes the object.")]
        private static DirectoryPins PinDirectory(string path, bool createLeaf)
        {
            ValidateDirectorySyntax(path);
            DirectoryPins pins = new DirectoryPins();
            try
            {
                string current = path.Substring(0, 3);
                Pin(current, pins);
                string[] components = path.Substring(3).Split('\\');
                for (int index = 0; index < components.Length; index++)
                {
                    current = Path.Combine(current, components[index]);
                    // Only the last component is ever created; a missing parent makes Pin throw.
                    if (createLeaf && index == components.Length - 1 && !Directory.Exists(current)) Directory.CreateDirectory(current);
                    Pin(current, pins);
                }
                return pins;
            }
            catch
            {
                pins.Dispose();
                throw;
            }
        }

        private static void Pin(string path, DirectoryPins pins)
        {
            // The call uses FILE_READ_ATTRIBUTES, read and write sharing without delete,
            // OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS (required to open a directory) and
            // FILE_FLAG_OPEN_REPARSE_POINT, so a link is opened as itself.
            SafeFileHandle handle = CreateFile(path, 0x80, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Preference directory is unavailable."); }
            FileInformation information;
            // Attribute 0x10 marks a directory and 0x400 a reparse point; the first must be set
            // and the second clear.
            if (!GetFileInformationByHandle(handle, out information) || (information.Attributes & 0x10) == 0 || (information.Attributes & 0x400) != 0)
            { handle.Dispose(); throw new IOException("Preference directory is invalid."); }
            pins.Handles.Add(handle);
        }

        private static SafeFileHandle OpenExisting(string path)
        {
            // GENERIC_READ with read-only sharing on an existing file, opening a reparse point as
            // itself rather than its target.
            SafeFileHandle handle = CreateFile(path, 0x80000000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Preference file is unavailable."); }
            return handle;
        }

        private static FileInformation RegularFile(SafeFileHandle handle)
        {
            FileInformation information;
            // GetFileType 1 means a disk file; mask 0x410 rejects directories and reparse points;
            // exactly one hard link is required.
            if (!GetFileInformationByHandle(handle, out information) || GetFileType(handle) != 1 ||
                (information.Attributes & 0x410) != 0 || information.Links != 1)
                throw new IOException("Preference file is invalid.");
            return information;
        }
    }
}
