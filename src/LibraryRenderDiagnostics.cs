/*
 * Keeps a bounded in-memory log of render diagnostic events and rewrites the whole log as one JSON
 * document each time an event is recorded. Record checks its enum inputs, sorts the exception into
 * a category and code, and keeps a one-line failure summary for the current resource. It then
 * appends a JSON entry, holding at most 32 entries. The shared instance persists through
 * WritePrivate, which writes to a fixed file under local application data using the repository's
 * native helpers. All state is guarded by one lock, and after the first exception from the persist
 * callback, no further writes are attempted by that instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LanneVo.Windows {
    internal sealed class LibraryRenderDiagnostics {
        internal static readonly LibraryRenderDiagnostics Shared = new LibraryRenderDiagnostics(WritePrivate);
        private readonly object gate = new object();
        private readonly Action<byte[]> persist;
        private readonly Queue<string> events = new Queue<string>();
        private long sequence;
        private bool persistenceFailed;

        internal LibraryRenderDiagnostics(Action<byte[]> persist) { this.persist = persist; }
        internal int Count { get { lock (gate) return events.Count; } }
        internal string FailureSummary { get { lock (gate) return failureSummary; } }
        private string failureSummary;
        private PngFailureReason pngFailure;

        internal void Record(LibraryRenderPhase phase, LibraryRenderView view, int page, Exception error, int expectedWidth = 0, int expectedHeight = 0, int actualWidth = 0, int actualHeight = 0, PngFailureReason pngReason = PngFailureReason.None) {
            // Undefined enum values drop the event silently, before the lock is taken, so no
            // sequence number is used up.
            if (!Enum.IsDefined(typeof(LibraryRenderPhase), phase) || !Enum.IsDefined(typeof(LibraryRenderView), view) || !Enum.IsDefined(typeof(PngFailureReason), pngReason)) return;
            lock (gate) {
                // Recording stops once the counter reaches long.MaxValue, so the increment below
                // cannot overflow.
                if (sequence == long.MaxValue) return;
                string category = "None", code = "None";
                var repositoryError = error as LibraryAssetRepository.RepositoryException;
                var nativeLibraryError = error as NativeLibraryException;
                // The first matching type wins, so an ArgumentNullException lands in "Argument".
                // Codes outside their enum become "Other", so the JSON only ever holds enum names.
                if (repositoryError != null) { category = "Repository"; code = Enum.IsDefined(typeof(LibraryAssetRepository.Error), repositoryError.Code) ? repositoryError.Code.ToString() : "Other"; }
                else if (nativeLibraryError != null) { category = "Native"; code = Enum.IsDefined(typeof(NativeLibraryError), nativeLibraryError.Code) ? nativeLibraryError.Code.ToString() : "Other"; }
                else if (error is OperationCanceledException) category = "Cancelled";
                else if (error is COMException) category = "COM";
                else if (error is InvalidDataException) category = "InvalidData";
                else if (error is ArgumentException) category = "Argument";
                else if (error != null) category = "Other";
                // A new resource starts with a clean summary and PNG state, so the summary only
                // describes the current resource.
                if (phase == LibraryRenderPhase.ResourceStarted) { failureSummary = null; pngFailure = PngFailureReason.None; }
                // Sizes outside 0..100000 are stored as 0, e.g. -5 or 200000 both become 0.
                expectedWidth = Bound(expectedWidth); expectedHeight = Bound(expectedHeight); actualWidth = Bound(actualWidth); actualHeight = Bound(actualHeight);
                // These rejection phases count as failures even when no exception is passed.
                bool interactionFailure = phase == LibraryRenderPhase.PolicyRejected || phase == LibraryRenderPhase.AccessRejected || phase == LibraryRenderPhase.SessionRejected || phase == LibraryRenderPhase.SelectionRejected || phase == LibraryRenderPhase.CapacityRejected || phase == LibraryRenderPhase.PublishRejected;
                // ResourceFailed only sets a summary if none exists yet. A PdfVerifyPng event
                // without a PNG reason does not overwrite a summary after a PNG failure. Example:
                // PolicyRejected with no error gives "PolicyRejected / None / 0x00000000".
                if ((error != null || interactionFailure) && (phase != LibraryRenderPhase.ResourceFailed || failureSummary == null) && !(phase == LibraryRenderPhase.PdfVerifyPng && pngReason == PngFailureReason.None && pngFailure != PngFailureReason.None)) failureSummary = phase + " / " + category + (code == "None" ? "" : "." + code) + " / 0x" + (error == null ? 0 : error.HResult).ToString("X8", CultureInfo.InvariantCulture);
                // The reason and both sizes are appended, e.g. " [reason: 100x200 -> 100x150]".
                // With no earlier summary the text starts at the bracket.
                if (pngReason != PngFailureReason.None) { pngFailure = pngReason; failureSummary = failureSummary + " [" + pngReason + ": " + expectedWidth + "x" + expectedHeight + " -> " + actualWidth + "x" + actualHeight + "]"; }
                // Pages outside 1..4096 are recorded as 0, and the HRESULT is written as eight hex
                // digits.
                var entry = "{\"sequence\":" + (++sequence).ToString(CultureInfo.InvariantCulture) + ",\"phase\":\"" + phase + "\",\"view\":\"" + view + "\",\"page\":" + (page > 0 && page <= 4096 ? page : 0).ToString(CultureInfo.InvariantCulture) + ",\"category\":\"" + category + "\",\"code\":\"" + code + "\",\"hresult\":\"" + (error == null ? 0 : error.HResult).ToString("X8", CultureInfo.InvariantCulture) +
                    "\",\"pngReason\":\"" + pngReason + "\",\"expectedWidth\":" + expectedWidth + ",\"expectedHeight\":" + expectedHeight + ",\"actualWidth\":" + actualWidth + ",\"actualHeight\":" + actualHeight +
                    "}";
                // Drops the oldest entry first.
                if (events.Count == 32) events.Dequeue();
                events.Enqueue(entry);
                // The full document is rebuilt from every queued entry, so each write replaces the
                // file with the current window.
                var bytes = Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"events\":[" + string.Join(",", events.ToArray()) + "]}\n");
                // Oversized documents are skipped for this event only. A throwing persist callback
                // is swallowed and stops all later writes. The callback runs inside the lock.
                if (bytes.Length <= 16384 && !persistenceFailed && persist != null) try { persist(bytes); } catch { persistenceFailed = true; }
            }
        }

        private static int Bound(int value) { return value >= 0 && value <= 100000 ? value : 0; }
        /// <summary>
        /// Pins the parent directories, creates and restricts the private directory, and opens the
        /// file. It checks the handle still names the same file before truncating and writing, and
        /// again after flushing to disk.
        /// </summary>
        private static void WritePrivate(byte[] bytes) {
            string ownDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANNEVO-LibraryDiagnostics-v1");
            string file = Path.Combine(ownDirectory, "render-status.json");
            System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> rootHandles = null;
            Microsoft.Win32.SafeHandles.SafeFileHandle handle = null;
            bool closed = true;
            try {
                rootHandles = LibraryAssetRepository.Native.PinParents(ownDirectory);
                LibraryAssetRepository.Native.CreatePrivateDirectory(ownDirectory);
                rootHandles.Add(LibraryAssetRepository.Native.Directory(ownDirectory));
                LibraryAssetRepository.Native.PrivateAcl(ownDirectory, true);
                handle = LibraryAssetRepository.Native.Open(file, 0x40000000u, 1u, 4u, true, LibraryAssetRepository.Error.Ownership);
                LibraryAssetRepository.Native.PrivateAcl(file, false);
                var identity = LibraryAssetRepository.Native.Info(handle);
                // An existing file over 16384 bytes, or a path that now resolves to another
                // object, aborts before anything is truncated.
                if (identity.Size > 16384L || !identity.SameObject(LibraryAssetRepository.Native.Named(file))) throw new InvalidDataException();
                using (var stream = new FileStream(handle, FileAccess.Write, 4096, false)) { stream.SetLength(0L); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); if (!LibraryAssetRepository.Native.Info(handle).SameObject(LibraryAssetRepository.Native.Named(file))) throw new InvalidDataException(); }
            } finally {
                // Every handle is closed even if an earlier close fails. Any failure raises
                // IOException, which also replaces an exception thrown in the try block.
                if (handle != null && !LibraryAssetRepository.Native.Close(handle)) closed = false;
                if (rootHandles != null) foreach (var opened in rootHandles) if (!LibraryAssetRepository.Native.Close(opened)) closed = false;
                if (!closed) throw new IOException();
            }
        }
    }
}
