using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace LanneVo.Windows
{
    /// <summary>
    /// Values run from zero in declaration order, so reordering renumbers every later kind.
    /// </summary>
    public enum ResourceRequestKind
    {
        StaticFile,
        Index,
        Quality,
        Orientation,
        GeometryAliases,
        ChipCandidates,
        LibraryRuntime,
        LibrarySession,
        Board,
        Geometry,
        Render,
        Tile,
    }

    /// <summary>
    /// The default value zero reads as PairingRequired.
    /// </summary>
    public enum NativeLibraryError
    {
        PairingRequired,
        Denied,
        Unavailable,
        InvalidResponse,
        Storage,
        Timeout,
        UpdateRequired,
    }
}
