// Stand-in for Windows' WinRT PDF/imaging API: Windows.Graphics.Imaging, a PNG decoder and a
// transcoding encoder that rescales the decoded PNG, both with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    /// <summary>
    /// Fant is the only mode here; Windows also has NearestNeighbor, Linear and Cubic.
    /// </summary>
    public enum BitmapInterpolationMode { Fant }

    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }

    public sealed class BitmapDecoder
    {
        internal readonly byte[] Image;

        BitmapDecoder(byte[] image, int width, int height) { Image = image; PixelWidth = (uint)width; PixelHeight = (uint)height; }

        public uint PixelWidth { get; }
        public uint PixelHeight { get; }

        /// <summary>Decodes the image from the stream's position to its end.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            // Any stream other than InMemoryRandomAccessStream fails this cast, while Windows
            // accepts any IRandomAccessStream.
            var source = (InMemoryRandomAccessStream)stream;
            return Operation<BitmapDecoder>.Run(cancellation =>
            {
                byte[] bytes = source.ReadToEnd();
                using (var image = new Bitmap(new MemoryStream(bytes))) return new BitmapDecoder(bytes, image.Width, image.Height);
            });
        }
    }

    public sealed class BitmapEncoder
    {
        public static Guid PngEncoderId { get; } = new Guid("557cf406-1a04-11d3-9a73-0000f81ef32e");

        readonly InMemoryRandomAccessStream output;
        readonly BitmapDecoder source;

        BitmapEncoder(InMemoryRandomAccessStream output, BitmapDecoder source) { this.output = output; this.source = source; }

        public BitmapTransform BitmapTransform { get; } = new BitmapTransform();

        public static IAsyncOperation<BitmapEncoder> CreateForTranscodingAsync(IRandomAccessStream stream, BitmapDecoder bitmapDecoder)
        {
            var output = (InMemoryRandomAccessStream)stream;
            return Operation<BitmapEncoder>.Run(cancellation => new BitmapEncoder(output, bitmapDecoder));
        }

        /// <summary>
        /// Writes the decoded image, scaled to ScaledWidth by ScaledHeight, as PNG (the only format
        /// this stand-in decodes).
        /// </summary>
        public IAsyncAction FlushAsync()
        {
            int width = (int)BitmapTransform.ScaledWidth, height = (int)BitmapTransform.ScaledHeight;
            return Operation.Run(cancellation =>
            {
                using (var image = new Bitmap(new MemoryStream(source.Image)))
                using (var scaled = new Bitmap(width, height))
                using (var edges = new ImageAttributes())
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(scaled))
                    {
                        // The InterpolationMode chosen on BitmapTransform is never read; scaling
                        // is always bicubic here, where Windows applies the chosen mode.
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // Mirrors the edge pixels, so the border is not blended with transparency.
                        edges.SetWrapMode(WrapMode.TileFlipXY);
                        graphics.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, edges);
                    }
                    output.Write(Png(scaled));
                }
            });
        }

        internal static byte[] Png(Bitmap bitmap)
        {
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }
    }
}
