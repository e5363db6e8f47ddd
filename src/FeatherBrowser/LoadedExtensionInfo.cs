/*
 * This is a plain data holder for one loaded browser extension: its identity, display text, folder
 * and popup paths, enabled flag, and the underlying WebView2 extension object.
 */
using System.IO;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace FeatherBrowser
{
    public sealed class LoadedExtensionInfo
    {
        public string Id;
        public string Name;
        public string Description;
        public string Path;
        public string PopupRelativePath;
        public bool IsEnabled;
        public CoreWebView2BrowserExtension Raw;
    }
}
