/*
 * Stamps outgoing HTTP requests with a fixed client version header.
 */
using System.Net.Http;

namespace LanneVo.Windows
{
    internal static class NativeClientVersion
    {
        internal const string HeaderName = "X-LANNEVO-App-Version";
        internal const string Identifier = "windows-library-r5-v2";

        internal static void Apply(HttpRequestMessage request)
        {
            // Removing first leaves a single value even if the request already carried this
            // header.
            request.Headers.Remove(HeaderName);
            request.Headers.TryAddWithoutValidation(HeaderName, Identifier);
        }
    }
}
