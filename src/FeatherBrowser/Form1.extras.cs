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

    public sealed class DownloadEntry
    {
        public string FileName;
        public string FullPath;
        public long BytesReceived;
        public long TotalBytes;
        public CoreWebView2DownloadState State;
        public CoreWebView2DownloadOperation Operation;
    }
}
