// Stand-in for Windows' WinRT PDF/imaging API: Windows.Data.Pdf. Page count and sizes are read,
// and pages rendered, by Debian's poppler-utils (pdfinfo, pdftocairo) in a private temporary folder.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    /// <summary>
    /// Loads a PDF by copying its bytes out of an in-memory stream and sizing its pages from
    /// pdfinfo's report. Each page is rendered on request by running pdftocairo on those kept
    /// bytes, and the PNG is laid on a canvas of the requested size.
    /// </summary>
    public sealed class PdfPageRenderOptions
    {
        public Windows.UI.Color BackgroundColor { get; set; }
        public bool IsIgnoringHighContrast { get; set; }
        /// <summary>
        /// Never read in this stub, which always writes PNG; in WinRT this picks the encoder, with
        /// PNG as the default.
        /// </summary>
        public Guid BitmapEncoderId { get; set; }
        /// <summary>The part of the page shown, in device-independent pixels (96 per inch).</summary>
        public Rect SourceRect { get; set; }
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }

    public sealed class PdfDocument
    {
        readonly byte[] document;
        readonly Size[] sizes;

        PdfDocument(byte[] document, Size[] sizes) { this.document = document; this.sizes = sizes; }

        public uint PageCount { get { return (uint)sizes.Length; } }

        public PdfPage GetPage(uint pageIndex) { return new PdfPage(document, (int)pageIndex, sizes[pageIndex]); }

        /// <summary>
        /// Reads the document from the stream's position to its end. Each page's size is its crop
        /// box, turned by its rotation, in device-independent pixels.
        /// </summary>
        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
        {
            // Unlike WinRT, which takes any IRandomAccessStream, this stub accepts only
            // InMemoryRandomAccessStream; any other stream throws InvalidCastException here.
            var source = (InMemoryRandomAccessStream)inputStream;
            return Operation<PdfDocument>.Run(cancellation =>
            {
                byte[] document = source.ReadToEnd();
                string info = Poppler.Info(document, cancellation);
                var sizes = new Size[int.Parse(Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture)];
                foreach (Match page in Regex.Matches(info, @"^Page\s+(\d+) size:\s+([\d.]+) x ([\d.]+) pts.*\r?\n^Page\s+\1 rot:\s+(\d+)", RegexOptions.Multiline))
                {
                    double width = Dips(page.Groups[2].Value), height = Dips(page.Groups[3].Value);
                    bool turned = int.Parse(page.Groups[4].Value, CultureInfo.InvariantCulture) % 180 == 90;
                    sizes[int.Parse(page.Groups[1].Value, CultureInfo.InvariantCulture) - 1] = turned ? new Size(height, width) : new Size(width, height);
                }
                return new PdfDocument(document, sizes);
            });
        }

        static double Dips(string points) { return double.Parse(points, CultureInfo.InvariantCulture) * 96 / 72; }
    }

    public sealed class PdfPage : IDisposable
    {
        readonly byte[] document;
        readonly int index;

        internal PdfPage(byte[] document, int index, Size size) { this.document = document; this.index = index; Size = size; }

        public Size Size { get; }

        /// <summary>
        /// Writes a PNG of exactly DestinationWidth by DestinationHeight pixels showing SourceRect
        /// on BackgroundColor.
        /// </summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            var output = (InMemoryRandomAccessStream)outputStream;
            Rect source = options.SourceRect;
            // In WinRT, destination sizes of 0 stand for the page's own size; this stub uses them
            // as given, so zero sizes fail instead of rendering the page.
            int width = (int)options.DestinationWidth, height = (int)options.DestinationHeight;
            var background = options.BackgroundColor;
            return Operation.Run(cancellation =>
            {
                double scaleX = width / source.Width, scaleY = height / source.Height;
                // pdftocairo renders transparent paper at the two resolutions, and crops in pixels.
                byte[] rendered = Poppler.Render(document, string.Format(CultureInfo.InvariantCulture,
                    "-png -cropbox -transp -singlefile -f {0} -l {0} -rx {1:R} -ry {2:R} -x {3} -y {4} -W {5} -H {6}",
                    index + 1, scaleX * 96, scaleY * 96, (long)Math.Round(source.X * scaleX), (long)Math.Round(source.Y * scaleY),
                    width, height), cancellation);
                // The crop stops at the page's edge, so the page is laid on a canvas of the exact size.
                using (var page = new System.Drawing.Bitmap(new MemoryStream(rendered)))
                using (var canvas = new System.Drawing.Bitmap(width, height))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(canvas))
                    {
                        graphics.Clear(System.Drawing.Color.FromArgb(background.A, background.R, background.G, background.B));
                        graphics.DrawImage(page, new System.Drawing.Rectangle(0, 0, page.Width, page.Height));
                    }
                    output.Write(BitmapEncoder.Png(canvas));
                }
            });
        }

        /// <summary>
        /// Empty in this stub; in WinRT, disposing the page frees its resources.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Runs poppler-utils on a copy of the document in a private temporary folder.</summary>
    static class Poppler
    {
        const int Timeout = 120000;

        [DllImport("libc", SetLastError = true)]
        static extern int mkdir(string path, uint mode);

        /// <summary>pdfinfo's report on every page.</summary>
        internal static string Info(byte[] document, CancellationToken cancellation)
        {
            return InFolder(document, (pdf, folder) => Tool("pdfinfo", "-f 1 -l " + int.MaxValue + " " + pdf, cancellation));
        }

        /// <summary>The PNG that pdftocairo renders with these options.</summary>
        internal static byte[] Render(byte[] document, string options, CancellationToken cancellation)
        {
            return InFolder(document, (pdf, folder) =>
            {
                Tool("pdftocairo", options + " " + pdf + " " + Quote(Path.Combine(folder, "page")), cancellation);
                return File.ReadAllBytes(Path.Combine(folder, "page.png"));
            });
        }

        static T InFolder<T>(byte[] document, Func<string, string, T> work)
        {
            string folder = Path.Combine(Path.GetTempPath(), "winrt-" + Path.GetRandomFileName());
            if (mkdir(folder, Convert.ToUInt32("700", 8)) != 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                string pdf = Path.Combine(folder, "document.pdf");
                File.WriteAllBytes(pdf, document);
                return work(Quote(pdf), folder);
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>Runs the tool and returns its output; Cancel or the timeout kills it.</summary>
        static string Tool(string tool, string arguments, CancellationToken cancellation)
        {
            var start = new ProcessStartInfo(tool, arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                bool exited;
                using (cancellation.Register(() => Kill(process))) exited = process.WaitForExit(Timeout);
                if (!exited) Kill(process);
                process.WaitForExit();
                cancellation.ThrowIfCancellationRequested();
                if (!exited) throw new TimeoutException(tool + " timed out.");
                if (process.ExitCode != 0) throw new COMException(tool + ": " + error.Result.Trim());
                return output.Result;
            }
        }

        static string Quote(string path) { return "\"" + path + "\""; }

        static void Kill(Process process)
        {
            try { process.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }
    }
}
