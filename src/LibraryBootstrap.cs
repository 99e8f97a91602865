/*
 * Builds the Windows library host configuration from two catalog resources embedded in the
 * assembly, or returns null when neither resource is present. Create reads both resources under
 * their size caps and parses them together. It then passes the parsed catalog to an authority and
 * to an HTTPS asset transport limited to the authority's origin, and that transport calls back
 * into Revoke.
 */
using System.IO;

namespace LanneVo.Windows
{
    internal static class LibraryBootstrap
    {
        internal static WindowsLibraryHostConfiguration Create()
        {
            System.Reflection.Assembly assembly = typeof(LibraryBootstrap).Assembly;
            byte[] index = Read(assembly, "LanneVo.Catalog.index.json", WindowsLibraryCatalog.MaximumIndexBytes);
            byte[] catalog = Read(assembly, "LanneVo.Catalog.delivery.json", WindowsLibraryCatalog.MaximumDeliveryBytes);
            // If both resources are absent, the result is null and no library host is set up. If
            // exactly one is present, Create throws instead of running with half a catalog.
            if (index == null && catalog == null)
                return null;
            if (index == null || catalog == null)
                throw new InvalidDataException("Incomplete embedded library catalog.");
            WindowsLibraryCatalog parsed = WindowsLibraryCatalog.Parse(index, catalog);
            var authority = new NativeLibraryAuthority(parsed, new HttpsNativeLibraryApi(), new DpapiRefreshStore());
            return new WindowsLibraryHostConfiguration(
                parsed, authority,
                new HttpsLibraryAssetTransport(new[] { NativeLibraryAuthority.Origin }, authority.Revoke));
        }

        private static byte[] Read(System.Reflection.Assembly assembly, string name, int limit)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                // A missing resource yields null rather than an error, which lets Create tell an
                // absent catalog from an incomplete one.
                if (stream == null) return null;
                using (var buffer = new MemoryStream())
                {
                    var temp = new byte[16 * 1024];
                    int read;
                    while ((read = stream.Read(temp, 0, temp.Length)) != 0)
                    {
                        // The bound is checked before each write, so reading stops as soon as the
                        // running total would pass the limit. For example, with a 20 KiB limit, a
                        // 16 KiB chunk followed by a second 16 KiB chunk throws on the second.
                        if (buffer.Length + read > limit)
                            throw new InvalidDataException("Embedded catalog exceeds its bound.");
                        buffer.Write(temp, 0, read);
                    }
                    if (buffer.Length == 0)
                        throw new InvalidDataException("Embedded catalog is empty.");
                    return buffer.ToArray();
                }
            }
        }
    }
}
