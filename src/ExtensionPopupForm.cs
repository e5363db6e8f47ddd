/*
 * Shows an extension's popup page in a small themed window at the mouse pointer, creating its
 * WebView2 on the shared environment once the form loads and then navigating to the popup URL.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FeatherBrowser
{
    public sealed class ExtensionPopupForm : Form
    {
        public ExtensionPopupForm(string name, string url, CoreWebView2Environment env, ThemePalette theme)
        {
            Text = name;
            Size = new Size(380, 500);
            DialogTheme.StyleForm(this, theme);
            StartPosition = FormStartPosition.Manual;
            Location = Cursor.Position;

            var webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = theme.ToolbarBg };
            Controls.Add(webView);
            Load += async (s, e) =>
            {
                await webView.EnsureCoreWebView2Async(env);
                webView.CoreWebView2.Navigate(url);
            };
        }
    }
}
