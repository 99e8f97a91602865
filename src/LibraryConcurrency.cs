/*
 * Tracks in-flight native library requests as tickets and hands each accepted response to the host
 * as a read-only stream. The stream's bytes stay charged against a budget until it is disposed or
 * garbage-collected. A document must be admitted before tickets are issued. A ticket publishes at
 * most one response, and EndNative removes it, ending its binding and completing WhenDrained once
 * no work remains. Retiring selected work cancels bound requests, while retiring the document
 * cancels every ticket and frees every stream reservation. Control requests have their own ticket,
 * stream and byte limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace LanneVo.Windows
{
    /// <summary>
    /// Owns bounded native work and bounded immutable response bytes until a
    /// request-bound host object has been published. Host-bound work first
    /// confirms that the selection session still accepts the response.
    /// </summary>
    public sealed class LibraryResponseCoordinator
    {
        /// <summary>
        /// Caps data tickets only; control tickets count against MaximumControlWork instead.
        /// </summary>
        public const int MaximumWork = 8;
        /// <summary>
        /// Default data budget; the internal constructor may pass any smaller positive budget,
        /// which is useful for exercising the limit.
        /// </summary>
        public const long MaximumRetainedBytes = 192 * 1024 * 1024;
        public const int MaximumControlWork = 2;
        /// <summary>
        /// Each control ticket reserves this many bytes when it is issued. That means at most eight
        /// such reservations fit in MaximumControlRetainedBytes, though MaximumControlWork already
        /// caps open control tickets at two.
        /// </summary>
        public const int MaximumControlResponseBytes = 8 * 1024;
        public const int MaximumControlRetainedBytes = 64 * 1024;
        public const int MaximumDataStreams = 512;
        public const int MaximumControlStreams = 128;

        /// <summary>
        /// Per-request state. All fields except Stop change only under the coordinator's gate.
        /// Completion is handed out at most once, when the response is published or the ticket is
        /// retired. Terminal marks that EndNative has removed the ticket.
        /// </summary>
        public sealed class Ticket
        {
            internal readonly LibraryResponseCoordinator Owner;
            internal readonly string Document;
            internal readonly LibraryRequestBinding Binding;
            internal readonly int MaximumBytes;
            internal readonly bool Control;
            internal int ReservedControlBytes;
            internal Action Completion;
            internal bool Terminal;
            internal readonly CancellationTokenSource Stop = new CancellationTokenSource();
            internal bool ResponsePending = true;

            internal Ticket(LibraryResponseCoordinator owner, string document,
                LibraryRequestBinding binding, int maximumBytes, Action complete, bool control)
            {
                Owner = owner;
                Document = document;
                Binding = binding;
                MaximumBytes = maximumBytes;
                Completion = complete;
                Control = control;
                // Control tickets hold their whole response cap as a reservation until publishing
                // or retirement gives it back.
                ReservedControlBytes = control ? maximumBytes : 0;
            }

            public CancellationToken Cancellation { get { return Stop.Token; } }
        }

        private readonly LibrarySelectionSession session;
        private readonly object gate = new object();
        private readonly HashSet<Ticket> work = new HashSet<Ticket>();
        /// <summary>
        /// Keys are live response reservations. The weak reference lets an undisposed stream be
        /// collected, after which pruning or RetireDocument releases its bytes.
        /// </summary>
        private readonly Dictionary<Reservation, WeakReference> streams =
            new Dictionary<Reservation, WeakReference>();
        private readonly long retainedMaximum;
        private string document;
        /// <summary>
        /// Starts completed so WhenDrained resolves at once while there is no work; Begin swaps in
        /// a pending source when the first ticket arrives.
        /// </summary>
        private TaskCompletionSource<bool> drained = Completed();
        private long retained;
        private long controlRetained;
        private long controlReserved;

        public LibraryResponseCoordinator(LibrarySelectionSession session)
            : this(session, MaximumRetainedBytes) { }

        internal LibraryResponseCoordinator(LibrarySelectionSession session, long retainedMaximum)
        {
            if (session == null) throw new ArgumentNullException("session");
            // The budget must be between one byte and MaximumRetainedBytes inclusive.
            if (retainedMaximum < 1 || retainedMaximum > MaximumRetainedBytes)
                throw new ArgumentException("Invalid response budget.");
            this.session = session;
            this.retainedMaximum = retainedMaximum;
        }

        private static TaskCompletionSource<bool> Completed()
        {
            var result = new TaskCompletionSource<bool>();
            result.SetResult(true);
            return result;
        }

        public int WorkCount { get { lock (gate) return work.Count; } }
        public long RetainedBytes { get { lock (gate) return retained; } }
        public long ControlRetainedBytes { get { lock (gate) return controlRetained; } }
        public Task WhenDrained { get { lock (gate) return drained.Task; } }

        /// <summary>
        /// The document is validated with the session before the gate is taken. Only one document
        /// may be admitted at a time: a second call throws until RetireDocument clears it, even
        /// when it passes the same document again.
        /// </summary>
        public void AdmitDocument(string nativeDocument)
        {
            if (!session.ValidateDocument(nativeDocument))
                throw new InvalidOperationException("Invalid native library document.");
            lock (gate)
            {
                if (document != null) throw new InvalidOperationException("Retire the previous document first.");
                document = nativeDocument;
            }
        }

        public bool TryBegin(string nativeDocument, LibraryRequestBinding binding,
            int maximumResponseBytes, Action complete, out Ticket ticket)
        {
            return Begin(nativeDocument, binding, maximumResponseBytes, complete, false, out ticket);
        }

        public bool TryBeginControl(string nativeDocument, Action complete, out Ticket ticket)
        {
            return Begin(nativeDocument, null, MaximumControlResponseBytes, complete, true, out ticket);
        }

        private bool Begin(string nativeDocument, LibraryRequestBinding binding,
            int maximumResponseBytes, Action complete, bool control, out Ticket ticket)
        {
            ticket = null;
            // The 128 MiB ceiling applies to every ticket. Control tickets always ask for
            // MaximumControlResponseBytes, so this check can only reject them for a null
            // completion.
            if (complete == null || maximumResponseBytes <= 0 || maximumResponseBytes > 128 * 1024 * 1024)
                return false;
            lock (gate)
            {
                // Pruning first frees bytes and stream slots held by collected streams, so they
                // don't count against the limits checked next.
                PruneLocked();
                int pending = 0;
                foreach (Ticket candidate in work) if (candidate.Control) pending++;
                int streamCount = 0;
                foreach (Reservation reservation in streams.Keys) if (reservation.Control) streamCount++;
                // Rejects when the document is not the admitted one or is no longer valid. For
                // control requests, it rejects at two open control tickets, at 128 control tickets
                // plus control streams, or when 8 KiB doesn't fit in what remains of 64 KiB. For
                // example, 40 KiB retained plus 16 KiB reserved leaves exactly 8 KiB, so one more
                // fits. Data requests are refused at eight open data tickets. A binding must name
                // this document and still be current.
                if (document == null || document != nativeDocument || !session.ValidateDocument(nativeDocument) ||
                    (control && (pending >= MaximumControlWork || pending + streamCount >= MaximumControlStreams ||
                        maximumResponseBytes > MaximumControlRetainedBytes - controlRetained - controlReserved)) ||
                    (!control && work.Count - pending >= MaximumWork) ||
                    (binding != null && (binding.NativeDocumentID != nativeDocument || !session.IsCurrent(binding))))
                    return false;
                // A new pending drain source is created only when work goes from empty to
                // non-empty, so earlier waiters are not stranded on a replaced task.
                if (work.Count == 0) drained = new TaskCompletionSource<bool>();
                ticket = new Ticket(this, nativeDocument, binding, maximumResponseBytes, complete, control);
                work.Add(ticket);
                controlReserved += ticket.ReservedControlBytes;
                return true;
            }
        }

        /// <summary>
        /// Caller holds the gate. A ticket may publish only while it belongs to this coordinator,
        /// is still in work, and has not ended or already answered. Its document and binding must
        /// also still be current.
        /// </summary>
        private bool Current(Ticket ticket)
        {
            return ticket != null && ReferenceEquals(ticket.Owner, this) && work.Contains(ticket) &&
                !ticket.Terminal && ticket.ResponsePending &&
                document == ticket.Document && session.ValidateDocument(ticket.Document) &&
                (ticket.Binding == null || session.IsCurrent(ticket.Binding));
        }

        public bool TryPublish(Ticket ticket, byte[] bytes, Action<Stream> publish)
        {
            Action run = null;
            bool published = false;
            OwnedStream stream = null;
            try
            {
                lock (gate)
                {
                    PruneLocked();
                    // A data response must fit the remaining budget: with 192 MiB allowed and 190
                    // MiB retained, a 3 MiB response is refused. Control responses are bounded by
                    // the ticket's cap and its earlier reservation instead.
                    if (!Current(ticket) || bytes == null || bytes.Length == 0 ||
                        bytes.Length > ticket.MaximumBytes || (!ticket.Control && bytes.Length > retainedMaximum - retained) || publish == null)
                        return false;
                    int activeStreams = 0;
                    foreach (Reservation existing in streams.Keys) if (existing.Control) activeStreams++;
                    // Data and control streams are counted separately against their own slot
                    // limits.
                    if (ticket.Control ? activeStreams >= MaximumControlStreams : streams.Count - activeStreams >= MaximumDataStreams)
                        return false;
                    var reservation = new Reservation(this, bytes.Length, ticket.Control);
                    stream = new OwnedStream(reservation, bytes);
                    streams.Add(reservation, new WeakReference(stream));
                    // The up-front reservation becomes actual retained bytes. For example, a 3 KiB
                    // control response gives back the remaining 5 KiB of its 8 KiB reservation.
                    ReleaseControlReservation(ticket);
                    if (ticket.Control) controlRetained += bytes.Length; else retained += bytes.Length;
                    ticket.ResponsePending = false;
                    run = ticket.Completion;
                    ticket.Completion = null;
                    // publish runs while the gate is held. If it throws, disposing the stream
                    // returns its bytes, and the exception propagates after the completion has
                    // run.
                    try { publish(stream); published = true; }
                    catch { stream.Dispose(); throw; }
                }
                return published;
            }
            finally { if (run != null) run(); }
        }

        /// <summary>
        /// Caller holds the gate. Marks the response as no longer expected and returns the
        /// completion for the caller to run after unlocking. It returns null for an already
        /// answered ticket, so a completion never fires twice.
        /// </summary>
        private Action RetireLocked(Ticket ticket)
        {
            if (!ticket.ResponsePending) return null;
            ticket.ResponsePending = false;
            ReleaseControlReservation(ticket);
            Action run = ticket.Completion;
            ticket.Completion = null;
            return run;
        }

        private void ReleaseControlReservation(Ticket ticket)
        {
            controlReserved -= ticket.ReservedControlBytes;
            ticket.ReservedControlBytes = 0;
        }

        /// <summary>
        /// Called outside the gate. Cancelling Stop throws ObjectDisposedException once EndNative
        /// has disposed it, and AggregateException if registered callbacks fail. Both are swallowed
        /// so one ticket can't stop the others from being cancelled.
        /// </summary>
        private static void Cancel(Ticket ticket)
        {
            if (ticket.Binding != null) ticket.Binding.Cancellation.Cancel();
            try { ticket.Stop.Cancel(); }
            catch (ObjectDisposedException) { }
            catch (AggregateException) { }
        }

        /// <summary>
        /// Only bound tickets still awaiting a response are retired, and control tickets are
        /// untouched. Retired tickets stay in work until EndNative removes them.
        /// </summary>
        public void RetireSelectedWork()
        {
            var cancelled = new List<Ticket>();
            var completions = new List<Action>();
            lock (gate)
            {
                foreach (Ticket ticket in work)
                    if (ticket.Binding != null && ticket.ResponsePending)
                    {
                        cancelled.Add(ticket);
                        Action run = RetireLocked(ticket);
                        if (run != null) completions.Add(run);
                    }
            }
            foreach (Ticket ticket in cancelled) Cancel(ticket);
            foreach (Action run in completions) run();
        }

        /// <summary>
        /// Clearing the document first makes every later Begin and publish fail. Live streams are
        /// gathered under the gate but disposed after it is released, since disposal takes the gate
        /// again through Release. Entries whose streams were already collected are released
        /// directly.
        /// </summary>
        public void RetireDocument()
        {
            Ticket[] tickets;
            var owned = new List<OwnedStream>();
            var stale = new List<Reservation>();
            var completions = new List<Action>();
            lock (gate)
            {
                document = null;
                tickets = new Ticket[work.Count];
                work.CopyTo(tickets);
                foreach (Ticket ticket in tickets)
                {
                    Action run = RetireLocked(ticket);
                    if (run != null) completions.Add(run);
                }
                foreach (KeyValuePair<Reservation, WeakReference> entry in streams)
                {
                    var stream = entry.Value.Target as OwnedStream;
                    if (stream != null) owned.Add(stream); else stale.Add(entry.Key);
                }
            }
            // Tickets remain in work here; only EndNative removes them and completes the drain.
            foreach (Ticket ticket in tickets) Cancel(ticket);
            foreach (OwnedStream stream in owned) stream.Dispose();
            foreach (Reservation reservation in stale) reservation.Release();
            foreach (Action run in completions) run();
        }

        /// <summary>
        /// Returns without effect for a second call or for a ticket from another coordinator.
        /// Ending the binding, disposing Stop, running the completion and completing the drain
        /// source all happen after the gate is released.
        /// </summary>
        public void EndNative(Ticket ticket)
        {
            Action run;
            TaskCompletionSource<bool> complete = null;
            lock (gate)
            {
                if (ticket == null || !ReferenceEquals(ticket.Owner, this) || !work.Remove(ticket)) return;
                ticket.Terminal = true;
                run = RetireLocked(ticket);
                if (work.Count == 0) complete = drained;
            }
            if (ticket.Binding != null) session.End(ticket.Binding);
            ticket.Stop.Dispose();
            if (run != null) run();
            if (complete != null) complete.TrySetResult(true);
        }

        private void PruneLocked()
        {
            var stale = new List<Reservation>();
            foreach (KeyValuePair<Reservation, WeakReference> entry in streams)
                if (!entry.Value.IsAlive) stale.Add(entry.Key);
            foreach (Reservation reservation in stale) reservation.Release();
        }

        /// <summary>
        /// Removal from the map guards the accounting, so each reservation's bytes are subtracted
        /// once.
        /// </summary>
        private void Release(Reservation reservation)
        {
            lock (gate)
            {
                if (streams.Remove(reservation))
                {
                    if (reservation.Control) controlRetained -= reservation.Bytes; else retained -= reservation.Bytes;
                }
            }
        }

        private sealed class Reservation
        {
            private readonly LibraryResponseCoordinator owner;
            private int released;
            internal readonly int Bytes;
            internal readonly bool Control;

            internal Reservation(LibraryResponseCoordinator owner, int bytes, bool control)
            {
                this.owner = owner;
                Bytes = bytes;
                Control = control;
            }

            internal void Release()
            {
                // The interlocked flag makes release single-shot across explicit disposal, the
                // finalizer, pruning and document retirement.
                if (Interlocked.Exchange(ref released, 1) == 0) owner.Release(this);
            }
        }

        /// <summary>
        /// Read-only, seekable view over one response that returns its reservation on first
        /// disposal, whether explicit or through the finalizer. The io lock keeps disposal from
        /// interleaving with a read or seek.
        /// </summary>
        private sealed class OwnedStream : Stream
        {
            private readonly Reservation reservation;
            private MemoryStream content;
            private readonly object io = new object();

            internal OwnedStream(Reservation reservation, byte[] bytes)
            {
                this.reservation = reservation;
                // The stream is neither writable nor publicly visible, so GetBuffer can't hand out
                // the array.
                content = new MemoryStream(bytes, 0, bytes.Length, false, false);
            }

            ~OwnedStream()
            {
                try { Dispose(false); } catch { }
            }

            private MemoryStream Active()
            {
                if (content == null) throw new ObjectDisposedException("Library response");
                return content;
            }

            public override bool CanRead { get { lock (io) return content != null; } }
            public override bool CanSeek { get { lock (io) return content != null; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { lock (io) return Active().Length; } }

            public override long Position
            {
                get { lock (io) return Active().Position; }
                set { lock (io) Active().Position = value; }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Each call returns at most 64 KiB regardless of count, so callers must loop until
                // Read returns 0.
                lock (io) return Active().Read(buffer, offset, Math.Min(count, MaximumControlRetainedBytes));
            }
            public override int ReadByte() { lock (io) return Active().ReadByte(); }
            public override long Seek(long offset, SeekOrigin origin) { lock (io) return Active().Seek(offset, origin); }
            /// <summary>
            /// Flush has nothing to write; it only throws once the stream is disposed.
            /// </summary>
            public override void Flush() { lock (io) Active(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override void SetLength(long length) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                bool release = false;
                lock (io)
                {
                    if (content != null)
                    {
                        content.Dispose();
                        content = null;
                        release = true;
                    }
                }
                // Release runs outside the io lock and only on the disposal that actually closed
                // the content.
                if (release) reservation.Release();
                if (disposing) GC.SuppressFinalize(this);
                base.Dispose(disposing);
            }
        }
    }

    /// <summary>
    /// One-way flag: once Cancel sets it, IsCancellationRequested stays true. CompareExchange with
    /// equal values serves as an atomic read.
    /// </summary>
    public sealed class LibraryReadCancellation
    {
        private int stopped;
        public bool IsCancellationRequested
        {
            get { return Interlocked.CompareExchange(ref stopped, 0, 0) != 0; }
        }
        public void Cancel() { Interlocked.Exchange(ref stopped, 1); }
    }

    public sealed class LibrarySelectionActivation
    {
        public readonly string PhoneKey;
        public readonly string DocumentID;
        public readonly string Epoch;
        internal LibrarySelectionActivation(string phone, string document, string epoch)
        { PhoneKey = phone; DocumentID = document; Epoch = epoch; }
    }

    /// <summary>
    /// Captures a request's identity at issue time. The coordinator checks NativeDocumentID against
    /// the ticket's document and asks the session whether the binding is still current.
    /// </summary>
    public sealed class LibraryRequestBinding
    {
        public readonly string CatalogRevision;
        public readonly string BoardID;
        public readonly string ResourceDocumentID;
        public readonly string NativeDocumentID;
        public readonly string Epoch;
        public readonly ulong Generation;
        public readonly LibraryReadCancellation Cancellation;

        internal LibraryRequestBinding(string revision, ResourceRequest request,
            string nativeDocument, string epoch, ulong generation,
            LibraryReadCancellation cancellation)
        {
            CatalogRevision = revision;
            BoardID = request.BoardID;
            ResourceDocumentID = request.DocumentID;
            NativeDocumentID = nativeDocument;
            Epoch = epoch;
            Generation = generation;
            Cancellation = cancellation;
        }
    }
}
