/*
 * Decides which library requests may run: only those tied to the current document and the newest
 * accepted selection intent. BeginDocument issues a fresh document ID. TryActivate then accepts a
 * library-session request that carries that ID, a known phone key and a higher intent, and starts
 * a new epoch. TryBegin registers board, geometry, render or tile reads whose board belongs to the
 * active group under that epoch. Each reset or activation retires all registered bindings and
 * cancels them after releasing the lock. A UI gate counts open/lock generations, window helpers
 * clamp rectangles to a working area, and the host configuration shares one session between
 * repository and store.
 */
using System;
using System.Collections.Generic;

namespace LanneVo.Windows {
    /// <summary>Serialized intent authority for the library reset/select handoff.</summary>
    public sealed class LibrarySelectionSession {
        public readonly string CatalogRevision;
        /// <summary>
        /// Maps each board ID to its group key; TryBegin uses it to find the group a board must
        /// belong to.
        /// </summary>
        private readonly Dictionary<string, string> groups;
        /// <summary>
        /// Distinct group keys from the board map; a TryActivate PhoneKey must be one of them.
        /// </summary>
        private readonly HashSet<string> phones;
        /// <summary>
        /// Guards documentID, lastIntent, group, epoch, next and requests; groups and phones are
        /// filled only in the constructor, so they are read without it.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<ulong, LibraryRequestBinding> requests =
            new Dictionary<ulong, LibraryRequestBinding>();
        /// <summary>
        /// Generation counter for bindings; BeginDocument never resets it, so generations stay
        /// unique for the session's lifetime.
        /// </summary>
        private ulong next;
        /// <summary>
        /// Highest intent accepted for the current document; reset to 0 by BeginDocument, so a new
        /// document accepts intent 1 again.
        /// </summary>
        private ulong lastIntent;
        private string documentID;
        private string group;
        private string epoch;

        public LibrarySelectionSession(string catalogRevision, IDictionary<string, string> boardGroups) {
            if (String.IsNullOrEmpty(catalogRevision))
                throw new ArgumentException("Catalog revision is required.", "catalogRevision");
            if (boardGroups == null) throw new ArgumentNullException("boardGroups");
            CatalogRevision = catalogRevision;
            groups = new Dictionary<string, string>(StringComparer.Ordinal);
            phones = new HashSet<string>(StringComparer.Ordinal);
            // A repeated board key throws from Add, while boards sharing a group collapse into one
            // entry in phones.
            foreach (KeyValuePair<string, string> item in boardGroups) {
                if (String.IsNullOrEmpty(item.Key) || String.IsNullOrEmpty(item.Value))
                    throw new ArgumentException("Invalid board membership.", "boardGroups");
                groups.Add(item.Key, item.Value);
                phones.Add(item.Value);
            }
        }

        public string BeginDocument() {
            String stable;
            List<LibraryRequestBinding> retired;
            lock (gate) {
                stable = Guid.NewGuid().ToString("D");
                retired = new List<LibraryRequestBinding>(requests.Values);
                requests.Clear();
                documentID = stable;
                lastIntent = 0;
                // With group and epoch cleared, TryBegin refuses every read until a TryActivate
                // succeeds for this document.
                group = epoch = null;
            }
            // Cancelling after the lock is released keeps whatever Cancel triggers from running
            // while gate is held.
            CancelRetired(retired);
            return stable;
        }

        public bool ValidateDocument(String supplied) {
            lock (gate)
                return documentID != null && String.Equals(documentID, supplied, StringComparison.Ordinal);
        }

        public bool TryActivate(ResourceRequest request, out LibrarySelectionActivation activation) {
            activation = null;
            // These checks touch only the request and the constructor-built phones set, so they
            // run before taking the lock.
            if (request == null || request.Kind != ResourceRequestKind.LibrarySession ||
                request.PhoneKey == null || !phones.Contains(request.PhoneKey) ||
                !request.Intent.HasValue || request.Intent.Value == 0) return false;
            List<LibraryRequestBinding> retired;
            string stable;
            lock (gate) {
                // Intents must strictly increase: with lastIntent 5, a repeated 5 or an older 4 is
                // rejected and 6 is accepted.
                if (documentID == null || !String.Equals(documentID, request.DocumentID, StringComparison.Ordinal) ||
                    request.Intent.Value <= lastIntent) return false;
                stable = Guid.NewGuid().ToString("D");
                retired = new List<LibraryRequestBinding>(requests.Values);
                requests.Clear();
                lastIntent = request.Intent.Value;
                group = request.PhoneKey;
                epoch = stable;
                activation = new LibrarySelectionActivation(group, documentID, epoch);
            }
            CancelRetired(retired);
            return true;
        }

        public bool TryBegin(ResourceRequest request, LibraryReadCancellation cancellation, out LibraryRequestBinding binding) {
            binding = null;
            string expected;
            if (request == null || cancellation == null || cancellation.IsCancellationRequested ||
                (request.Kind != ResourceRequestKind.Board && request.Kind != ResourceRequestKind.Geometry &&
                 request.Kind != ResourceRequestKind.Render && request.Kind != ResourceRequestKind.Tile) ||
                request.BoardID == null || !groups.TryGetValue(request.BoardID, out expected)) return false;
            lock (gate) {
                // The board's group must match the active group and the request must carry the
                // current epoch; board "B1" in group "P2" is refused while "P1" is active.
                if (group == null || epoch == null || !String.Equals(group, expected, StringComparison.Ordinal) ||
                    !String.Equals(epoch, request.Epoch, StringComparison.Ordinal) ||
                    cancellation.IsCancellationRequested || next == UInt64.MaxValue) return false;
                // Pre-increment makes the first generation 1, and the MaxValue check above stops
                // the counter from wrapping.
                next++;
                binding = new LibraryRequestBinding(CatalogRevision, request, documentID, epoch, next, cancellation);
                requests.Add(next, binding);
                return true;
            }
        }

        /// <summary>
        /// Current only if this exact instance is still registered under its generation and its
        /// revision, document and epoch still match, uncancelled; a reset clears requests, so older
        /// bindings fail the lookup.
        /// </summary>
        public bool IsCurrent(LibraryRequestBinding binding) {
            LibraryRequestBinding latest;
            lock (gate)
                return binding != null && requests.TryGetValue(binding.Generation, out latest) &&
                    Object.ReferenceEquals(binding, latest) &&
                    String.Equals(binding.CatalogRevision, CatalogRevision, StringComparison.Ordinal) &&
                    String.Equals(binding.NativeDocumentID, documentID, StringComparison.Ordinal) &&
                    String.Equals(binding.Epoch, epoch, StringComparison.Ordinal) &&
                    !binding.Cancellation.IsCancellationRequested;
        }

        /// <summary>
        /// Removes only the same instance, so ending a binding that a reset already retired changes
        /// nothing.
        /// </summary>
        public void End(LibraryRequestBinding binding) {
            if (binding == null) return;
            LibraryRequestBinding latest;
            lock (gate)
                if (requests.TryGetValue(binding.Generation, out latest) && Object.ReferenceEquals(binding, latest))
                    requests.Remove(binding.Generation);
        }

        private static void CancelRetired(List<LibraryRequestBinding> retired) {
            foreach (LibraryRequestBinding binding in retired) binding.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Every Accept and Lock bumps generation, so any generation recorded before the change no
    /// longer passes IsCurrent.
    /// </summary>
    internal sealed class LibraryUiAccess {
        private long generation;
        private bool open;
        internal bool IsOpen { get { return open; } }
        internal long Generation { get { return generation; } }

        internal bool Accept(bool nativeSessionAccepted) {
            // A rejected native session locks the UI, which also invalidates earlier admissions.
            if (!nativeSessionAccepted) {
                Lock();
                return false;
            }
            unchecked { generation = generation + 1; }
            open = true;
            return true;
        }

        internal void Lock() {
            unchecked { generation = generation + 1; }
            open = false;
        }

        /// <summary>
        /// Example: admitted at generation 3, a Lock makes it 4, so IsCurrent(3) is false even
        /// after a later Accept.
        /// </summary>
        internal bool IsCurrent(long admitted) { return open && admitted == generation; }
        internal bool Allows(ResourceRequestKind kind) { return open; }

        internal static System.Drawing.Rectangle RestoreWindow(System.Drawing.Rectangle original,
            System.Drawing.Rectangle working) {
            // Size shrinks to fit the working area with a floor of 1, and the position is then
            // clamped so the whole rectangle lies inside; original (-100, 50, 800, 600) in working
            // (0, 0, 1920, 1040) becomes (0, 50, 800, 600).
            int width = Math.Max(1, Math.Min(original.Width, working.Width));
            int height = Math.Max(1, Math.Min(original.Height, working.Height));
            return new System.Drawing.Rectangle(
                Math.Max(working.Left, Math.Min(original.Left, working.Right - width)),
                Math.Max(working.Top, Math.Min(original.Top, working.Bottom - height)),
                width, height);
        }

        internal static System.Drawing.Rectangle FitWindow(System.Drawing.Rectangle working,
            System.Drawing.Size requested) {
            // Margin is one twentieth of the working area's shorter side, capped at 12: 1920x1040
            // gives 12, 200x100 gives 5; the clamped size is then centred.
            int margin = Math.Min(12, Math.Max(0, Math.Min(working.Width, working.Height) / 20));
            int width = Math.Max(1, Math.Min(requested.Width, working.Width - margin * 2));
            int height = Math.Max(1, Math.Min(requested.Height, working.Height - margin * 2));
            return new System.Drawing.Rectangle(working.Left + (working.Width - width) / 2,
                working.Top + (working.Height - height) / 2, width, height);
        }
    }

    /// <summary>Composition seam for a genuine native authority/transport pair only.</summary>
    internal sealed class WindowsLibraryHostConfiguration : IDisposable {
        internal readonly WindowsLibraryCatalog Catalog;
        internal readonly LibrarySelectionSession Session;
        internal readonly LibraryAssetRepository Repository;
        internal readonly WindowsLibraryStore Store;
        internal readonly NativeLibraryAuthority NativeAuthority;

        internal WindowsLibraryHostConfiguration(WindowsLibraryCatalog catalog, ILibraryAssetAuthority authority,
            ILibraryAssetTransport transport) {
            // All three collaborators are required; a null one throws before anything is built.
            if (catalog == null || authority == null || transport == null)
                throw new ArgumentException("A genuine native library provider is required.");
            Catalog = catalog;
            Session = new LibrarySelectionSession(catalog.Revision, catalog.CopyBoardGroups());
            // Holds null when the authority is not a NativeLibraryAuthority.
            NativeAuthority = authority as NativeLibraryAuthority;
            Repository = new LibraryAssetRepository(catalog, Session, authority, transport);
            Store = new WindowsLibraryStore(catalog, Session, Repository, new PdfRenderer());
        }

        /// <summary>
        /// Only the repository is disposed; the other members are left as they are.
        /// </summary>
        public void Dispose() { Repository.Dispose(); }
    }
}
