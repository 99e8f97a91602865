using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LanneVo.Windows {
    /// <summary>
    /// Grants, streams and verifies catalogued assets into private memory and hands them out as
    /// leases. Nothing is written to disk.
    /// </summary>
    public sealed partial class LibraryAssetRepository : IDisposable {
        public enum Error {
            Busy,
            Cancelled,
            Denied,
            DigestMismatch,
            Disposed,
            Expired,
            HttpRejected,
            InvalidGrant,
            InvalidRequest,
            Ownership,
            SizeMismatch,
            StaleSelection,
            Timeout,
            TransportFailed,
            UpdateRequired,
        }

        /// <summary>
        /// Derives from IOException so existing I/O handlers also catch rejections; Code keeps the
        /// reason.
        /// </summary>
        public sealed class RepositoryException : IOException {
            public readonly Error Code;

            public RepositoryException(Error code)
                : base("Library asset repository rejected: " + code + ".") {
                Code = code;
            }
        }

        private const long MaximumBytes = 64L * 1024 * 1024;
        private readonly WindowsLibraryCatalog catalog;
        private readonly LibrarySelectionSession session;
        private readonly ILibraryAssetAuthority authority;
        private readonly ILibraryAssetTransport transport;
        private readonly object gate = new object();
        private readonly HashSet<Lease> live = new HashSet<Lease>();
        private bool disposed;

        public LibraryAssetRepository(WindowsLibraryCatalog catalog,
            LibrarySelectionSession session, ILibraryAssetAuthority authority,
            ILibraryAssetTransport transport) {
            if (catalog == null || session == null || authority == null || transport == null ||
                catalog.Revision != session.CatalogRevision)
                throw new ArgumentException("Invalid native library configuration.");
            this.catalog = catalog;
            this.session = session;
            this.authority = authority;
            this.transport = transport;
        }

        private static RepositoryException Failure(Error code) {
            return new RepositoryException(code);
        }

        /// <summary>
        /// Seconds on the monotonic clock that the authority and the transport also use, so one
        /// deadline means the same instant to all three.
        /// </summary>
        private static double Now() {
            return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        }

        /// <summary>
        /// The asset is held in an array of exactly the granted size, so a body that runs long
        /// fails before anything is written past it. Length and digest are checked against both
        /// the grant and the catalog, then the grant is validated once more before the lease is
        /// handed out.
        /// </summary>
        public async Task<Lease> AcquireAsync(LibraryAssetSelection selection,
            CancellationToken cancellation, int seconds) {
            cancellation.ThrowIfCancellationRequested();
            lock (gate) if (disposed) throw Failure(Error.Disposed);
            var descriptor = selection == null ? null : catalog.GetAssetDescriptor(selection.AssetID);
            if (descriptor == null || seconds < 1 || seconds > 600) throw Failure(Error.InvalidRequest);
            if (!session.IsCurrent(selection.Binding)) throw Failure(Error.StaleSelection);
            double deadline = Now() + seconds;
            byte[] bytes = null;
            Lease lease = null;
            try {
                LibraryAssetGrant grant = await authority.AuthorizeAsync(selection, deadline, cancellation)
                    .ConfigureAwait(false);
                if (grant == null || !selection.Same(grant.Selection) || grant.Kind != descriptor.Kind ||
                    grant.ExpectedBytes != descriptor.Bytes || grant.Sha256 != descriptor.Sha256 ||
                    grant.ExpectedBytes < 1 || grant.ExpectedBytes > MaximumBytes)
                    throw Failure(Error.InvalidGrant);
                bytes = new byte[grant.ExpectedBytes];
                int received = 0;
                await transport.StreamAsync(grant, deadline, cancellation, (buffer, offset, count) => {
                    if (buffer == null || offset < 0 || count < 0 || offset > buffer.Length - count ||
                        count > bytes.Length - received) throw Failure(Error.SizeMismatch);
                    Buffer.BlockCopy(buffer, offset, bytes, received, count);
                    received += count;
                }).ConfigureAwait(false);
                if (received != bytes.Length) throw Failure(Error.SizeMismatch);
                string digest;
                using (SHA256 hash = SHA256.Create())
                    digest = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                if (digest != grant.Sha256 || digest != descriptor.Sha256) throw Failure(Error.DigestMismatch);
                cancellation.ThrowIfCancellationRequested();
                authority.Validate(grant, cancellation);
                if (!session.IsCurrent(selection.Binding)) throw Failure(Error.StaleSelection);
                if (Now() >= deadline) throw Failure(Error.Timeout);
                lock (gate) {
                    if (disposed) throw Failure(Error.Disposed);
                    lease = new Lease(this, grant, bytes);
                    live.Add(lease);
                }
                return lease;
            } catch (NativeLibraryException) { throw; }
            catch (RepositoryException) { throw; }
            catch (OperationCanceledException) {
                // Caller cancellation stays cancellation. Only a stop the caller did not ask for
                // becomes Timeout.
                if (cancellation.IsCancellationRequested) throw;
                throw Failure(Error.Timeout);
            }
            catch { throw Failure(Error.TransportFailed); }
            finally {
                // Bytes that never reached a lease are wiped on every failing exit.
                if (lease == null && bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Disposes every live lease and refuses later acquisitions.
        /// </summary>
        public void Dispose() {
            List<Lease> leases;
            lock (gate) {
                disposed = true;
                leases = new List<Lease>(live);
            }
            foreach (Lease lease in leases) lease.Dispose();
        }

        /// <summary>
        /// Owns one verified asset until disposed. Every use gets its own read-only stream, so
        /// concurrent uses never share a position.
        /// </summary>
        public sealed class Lease : IDisposable {
            private readonly LibraryAssetRepository owner;
            private readonly LibraryAssetGrant grant;
            private byte[] bytes;

            internal Lease(LibraryAssetRepository owner, LibraryAssetGrant grant, byte[] bytes) {
                this.owner = owner;
                this.grant = grant;
                this.bytes = bytes;
            }

            /// <summary>True once the verified bytes have been wiped and released.</summary>
            public bool CloseConfirmed {
                get { lock (owner.gate) return bytes == null; }
            }

            /// <summary>
            /// The consumer is bounded by seconds twice: the lease it holds stops validating at the
            /// deadline, and a consumer that has not finished by then is abandoned with Timeout.
            /// </summary>
            public async Task<T> UseAsync<T>(Func<IPdfRenderLease, Task<T>> consume,
                CancellationToken cancellation, int seconds) {
                if (consume == null) throw new ArgumentNullException("consume");
                if (seconds < 1 || seconds > 600) throw Failure(Error.InvalidRequest);
                cancellation.ThrowIfCancellationRequested();
                byte[] content;
                lock (owner.gate) content = bytes;
                if (content == null) throw Failure(Error.Disposed);
                var retained = new Retained(this, content, Now() + seconds, cancellation);
                retained.Validate();
                using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                    Task<T> work = consume(retained);
                    Task timer = Task.Delay(TimeSpan.FromSeconds(seconds), stop.Token);
                    if (await Task.WhenAny(work, timer).ConfigureAwait(false) != work) {
                        cancellation.ThrowIfCancellationRequested();
                        throw Failure(Error.Timeout);
                    }
                    stop.Cancel();
                    return await work.ConfigureAwait(false);
                }
            }

            public void Dispose() {
                lock (owner.gate) {
                    if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                    bytes = null;
                    owner.live.Remove(this);
                }
            }

            private sealed class Retained : IPdfRenderLease {
                private readonly Lease lease;
                private readonly Stream stream;
                private readonly long length;
                private readonly double deadline;
                private readonly CancellationToken cancellation;

                internal Retained(Lease lease, byte[] content, double deadline, CancellationToken cancellation) {
                    this.lease = lease;
                    stream = new MemoryStream(content, false);
                    length = content.Length;
                    this.deadline = deadline;
                    this.cancellation = cancellation;
                }

                public Stream VerifiedStream { get { return stream; } }
                public long Length { get { return length; } }

                /// <summary>
                /// Order decides which error surfaces when several apply: disposal, then a stale
                /// selection, then the consumer deadline, then the authority's refusal.
                /// </summary>
                public void Validate() {
                    LibraryAssetRepository owner = lease.owner;
                    lock (owner.gate)
                        if (lease.bytes == null || owner.disposed) throw Failure(Error.Disposed);
                    if (!owner.session.IsCurrent(lease.grant.Selection.Binding))
                        throw Failure(Error.StaleSelection);
                    if (Now() >= deadline) throw Failure(Error.Timeout);
                    try { owner.authority.Validate(lease.grant, cancellation); }
                    catch (NativeLibraryException) { throw Failure(Error.Denied); }
                }
            }
        }
    }
}
