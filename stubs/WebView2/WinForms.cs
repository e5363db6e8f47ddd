// Stand-in for the WebView2 runtime (the Edge renderer), which cannot run here.
// The control paints the loaded document as plain text: its title, then its text without tags.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Paints text instead of rendering HTML: once EnsureCoreWebView2Async creates the
    /// CoreWebView2, OnPaint draws its DocumentTitle in bold and then its DocumentText, sized by
    /// ZoomFactor.
    /// </summary>
    public class WebView2 : Control
    {
        private Color _defaultBackgroundColor = Color.White;
        private double _zoomFactor = 1.0;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return _defaultBackgroundColor; }
            set { _defaultBackgroundColor = value; Invalidate(); }
        }

        public double ZoomFactor
        {
            get { return _zoomFactor; }
            set { _zoomFactor = value; Invalidate(); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (CoreWebView2 == null)
            {
                if (!IsHandleCreated) CreateHandle();
                if (controllerOptions != null) _defaultBackgroundColor = controllerOptions.DefaultBackgroundColor;
                CoreWebView2 = new CoreWebView2(this, environment ?? CoreWebView2Environment.CreateAsync().Result, controllerOptions);
            }
            // This returns an already completed task, unlike the real control, whose
            // initialization finishes asynchronously.
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent) => CoreWebView2.NavigateToString(htmlContent);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var bg = _defaultBackgroundColor;
            e.Graphics.Clear(bg);
            if (CoreWebView2 == null) return;
            var fore = bg.GetBrightness() < 0.5f ? Color.FromArgb(232, 234, 237) : Color.FromArgb(31, 35, 40);
            var size = (float)(9.5 * _zoomFactor);
            using (var titleFont = new Font(Font.FontFamily, size * 1.5f, FontStyle.Bold))
            using (var textFont = new Font(Font.FontFamily, size))
            {
                var area = new Rectangle(24, 20, Math.Max(1, Width - 48), Math.Max(1, Height - 40));
                var titleHeight = TextRenderer.MeasureText(e.Graphics, CoreWebView2.DocumentTitle, titleFont, area.Size, TextFormatFlags.WordBreak).Height;
                TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle, titleFont, area, fore, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                area.Y += titleHeight + 12;
                area.Height = Math.Max(1, area.Height - titleHeight - 12);
                TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentText, textFont, area, fore, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            }
        }
    }
}
