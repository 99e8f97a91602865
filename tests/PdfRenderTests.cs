/*
 * Renders a page of a PDF built in memory through PdfRenderer and checks the PNG's size and pixel
 * colours. It also checks that a page count the PDF does not have is refused.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanneVo.Windows;
using Xunit;

namespace LanneVo.Tests {
    public class PdfRenderTests {
        /// <summary>A lease over a PDF's bytes that stays valid.</summary>
        sealed class Lease : IPdfRenderLease {
            readonly byte[] bytes;
            internal Lease(byte[] bytes) { this.bytes = bytes; }
            /// <summary>
            /// Each read gets a new read-only stream over the same bytes, so the renderer may open
            /// it more than once.
            /// </summary>
            public Stream VerifiedStream { get { return new MemoryStream(bytes, false); } }
            public long Length { get { return bytes.Length; } }
            public void Validate() { }
        }

        /// <summary>Page 1 is 612 x 792 pt; page 2 is 300 x 200 pt with its lower-left quarter blue.</summary>
        static byte[] TwoPagePdf() {
            // Sets the fill to RGB 0 0 1 and fills the 150 by 100 rectangle at the origin, the
            // lower-left quarter of a 300 by 200 page.
            const string blue = "0 0 1 rg 0 0 150 100 re f";
            string[] objects = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Contents 5 0 R >>",
                "<< /Length " + blue.Length + " >>\nstream\n" + blue + "\nendstream" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int index = 0; index < objects.Length; index++) {
                // Every character is ASCII, so the builder's length is the byte offset the xref
                // table needs for each object.
                offsets.Add(pdf.Length);
                pdf.Append(index + 1).Append(" 0 obj\n").Append(objects[index]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // The table covers objects 0 to 5; object 0 is the required free entry with generation
            // 65535.
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        [Fact]
        public async Task RendersPageAtPreviewScale() {
            // A 300 x 200 display is scaled by the preview's maximum of 4.
            byte[] png = await new PdfRenderer().RenderPageAsync(new Lease(TwoPagePdf()), 2, 2, 300, 200, CancellationToken.None);
            using (var image = new Bitmap(new MemoryStream(png))) {
                Assert.Equal(new Size(1200, 800), image.Size);
                // Scaled by 4, the blue area is x 0 to 600 and y 400 to 800 counted from the top,
                // so (10, 790) is blue and (1190, 10) is white.
                Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(10, 790).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(1190, 10).ToArgb());
            }
        }

        [Fact]
        public async Task RefusesWrongPageCount() {
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                new PdfRenderer().RenderPageAsync(new Lease(TwoPagePdf()), 1, 3, 612, 792, CancellationToken.None));
        }
    }
}
