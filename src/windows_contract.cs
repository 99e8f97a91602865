/*
 * Declares the contracts a library client works through: turning an asset selection into a grant,
 * streaming that grant's bytes, posting dictionary bodies with a bearer token, and keeping one
 * refresh credential. Enums name render phases, views and PNG check failures. Behavior lies with
 * the implementers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace LanneVo.Windows
{
    public interface ILibraryAssetAuthority
    {
        /// <summary>
        /// Each call takes both a deadline and a cancellation token, so an implementation can be
        /// stopped either way.
        /// </summary>
        Task<LibraryAssetGrant> AuthorizeAsync(
            LibraryAssetSelection selection,
            double deadline,
            CancellationToken cancellation);

        void Validate(LibraryAssetGrant grant, CancellationToken cancellation);
    }

    public interface IPdfRenderLease
    {
        Stream VerifiedStream { get; }
        long Length { get; }
        void Validate();
    }

    public interface INativeLibraryApi
    {
        Task<byte[]> PostAsync(
            string path,
            IDictionary<string, object> body,
            string bearer,
            double deadline,
            CancellationToken cancellation);
    }

    public interface ILibraryAssetTransport
    {
        Task<LibraryAssetResponse> StreamAsync(
            LibraryAssetGrant grant,
            double deadline,
            CancellationToken cancellation,
            Action<byte[], int, int> receive);
    }

    /// <summary>
    /// Holds a single refresh credential as a string, which Save replaces and Clear removes.
    /// </summary>
    public interface INativeRefreshStore
    {
        string Load();
        void Save(string credential);
        void Clear();
    }

    /// <summary>
    /// The stages a render request can be recorded at: the request, each kind of rejection,
    /// queueing, resource start and outcome, and the PDF steps.
    /// </summary>
    internal enum LibraryRenderPhase
    {
        Requested,
        PolicyRejected,
        AccessRejected,
        SessionRejected,
        SelectionRejected,
        CapacityRejected,
        Queued,
        ResourceStarted,
        ResourceReady,
        PublishRejected,
        Published,
        ResourceFailed,
        PdfWaiting,
        PdfSnapshot,
        PdfLoad,
        PdfGeometry,
        PdfRender,
        PdfReadPng,
        PdfVerifyPng,
        PdfCancellation,
        PdfComplete,
    }

    internal enum LibraryRenderView
    {
        Unknown,
        Bitmap,
        Layout,
        Schematic,
    }

    internal enum PngFailureReason
    {
        /// <summary>
        /// Marks that no PNG check failed. The other members name the check that did.
        /// </summary>
        None,
        TooShort,
        Signature,
        Header,
        Dimensions,
    }
}
