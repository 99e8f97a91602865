// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms). There is no
// renderer, so the control paints the loaded document's title and address as plain text.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Must be called on the UI thread: the browser raises its events there.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            if (CoreWebView2 != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, ClientRectangle,
                    DefaultBackgroundColor.GetBrightness() < 0.5f ? Color.White : Color.Black,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            base.OnPaint(e);
        }
    }
}
