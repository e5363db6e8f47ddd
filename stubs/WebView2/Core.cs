// Stand-in for the WebView2 runtime (the Edge renderer), which cannot run here.
// It loads documents itself (http(s) through the framework's web client, file://, chrome-extension://),
// keeps history, find, profiles, extensions, scripts and downloads, and runs no script.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

    public enum CoreWebView2TrackingPreventionLevel { None, Basic, Balanced, Strict }

    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2FaviconImageFormat { Png, Jpeg }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        /// <summary>
        /// In this stub nothing reads AdditionalBrowserArguments, so flags such as --disable-gpu
        /// have no effect, unlike WebView2, which passes them to the browser process.
        /// </summary>
        public string AdditionalBrowserArguments { get; set; }
        public bool AreBrowserExtensionsEnabled { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions() { }

        public bool IsInPrivateModeEnabled { get; set; }
        public Color DefaultBackgroundColor { get; set; }
    }

    public class CoreWebView2Environment
    {
        private readonly CoreWebView2EnvironmentOptions _options;

        internal CoreWebView2Environment(CoreWebView2EnvironmentOptions options)
        {
            _options = options ?? new CoreWebView2EnvironmentOptions();
            NormalProfile = new CoreWebView2Profile(_options.AreBrowserExtensionsEnabled);
        }

        internal CoreWebView2Profile NormalProfile { get; }

        /// <summary>
        /// This stub ignores both folder arguments and stores nothing on disk, whereas WebView2
        /// locates its runtime through browserExecutableFolder and keeps profile data in
        /// userDataFolder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment(options));
        }

        internal CoreWebView2Profile ProfileFor(CoreWebView2ControllerOptions options)
        {
            return options != null && options.IsInPrivateModeEnabled ? new CoreWebView2Profile(_options.AreBrowserExtensionsEnabled) : NormalProfile;
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();

        public CoreWebView2FindOptions CreateFindOptions() => new CoreWebView2FindOptions();

        /// <summary>
        /// This stub ignores the content, status code, reason phrase and headers and returns an
        /// empty response, whereas WebView2 builds the response from them.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse();
        }
    }

    public class CoreWebView2Profile
    {
        private readonly bool _extensionsEnabled;
        private readonly List<CoreWebView2BrowserExtension> _extensions = new List<CoreWebView2BrowserExtension>();

        internal CoreWebView2Profile(bool extensionsEnabled)
        {
            _extensionsEnabled = extensionsEnabled;
        }

        /// <summary>
        /// The color scheme and tracking prevention level are only stored here and change nothing,
        /// unlike in WebView2.
        /// </summary>
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
        public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel { get; set; } = CoreWebView2TrackingPreventionLevel.Balanced;

        public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
        {
            var manifest = Path.Combine(extensionFolderPath ?? "", "manifest.json");
            if (!_extensionsEnabled)
                return Task.FromException<CoreWebView2BrowserExtension>(new InvalidOperationException("Browser extensions are not enabled in this environment."));
            if (!File.Exists(manifest))
                return Task.FromException<CoreWebView2BrowserExtension>(new ArgumentException("No manifest.json in " + extensionFolderPath));

            var folder = Path.GetFullPath(extensionFolderPath);
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
            object name;
            data.TryGetValue("name", out name);

            var hash = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(folder.ToLowerInvariant()));
            var id = new string(hash.Take(16).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }).ToArray());

            _extensions.RemoveAll(e => e.Id == id);
            var ext = new CoreWebView2BrowserExtension(this, id, Convert.ToString(name), folder);
            _extensions.Add(ext);
            return Task.FromResult(ext);
        }

        public Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync()
        {
            return Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(_extensions.ToList());
        }

        internal void Remove(CoreWebView2BrowserExtension ext) => _extensions.Remove(ext);

        internal string ExtensionFile(string id, string relativePath)
        {
            var ext = _extensions.FirstOrDefault(e => e.Id == id && e.IsEnabled);
            return ext == null ? null : Path.Combine(ext.Folder, Uri.UnescapeDataString(relativePath).TrimStart('/'));
        }
    }

    public class CoreWebView2BrowserExtension
    {
        private readonly CoreWebView2Profile _profile;

        internal CoreWebView2BrowserExtension(CoreWebView2Profile profile, string id, string name, string folder)
        {
            _profile = profile;
            Id = id;
            Name = name;
            Folder = folder;
            IsEnabled = true;
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsEnabled { get; private set; }
        internal string Folder { get; }

        public Task EnableAsync(bool isEnabled)
        {
            IsEnabled = isEnabled;
            return Task.CompletedTask;
        }

        public Task RemoveAsync()
        {
            _profile.Remove(this);
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }

        /// <summary>
        /// These settings are only stored in this stub; in WebView2 they turn the status bar,
        /// DevTools, context menus and accelerator keys on or off.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2FindOptions
    {
        internal CoreWebView2FindOptions() { }

        public string FindTerm { get; set; }
        public bool ShouldHighlightAllMatches { get; set; }
        public bool SuppressDefaultFindDialog { get; set; }
    }

    public class CoreWebView2Find
    {
        private readonly CoreWebView2 _core;

        internal CoreWebView2Find(CoreWebView2 core)
        {
            _core = core;
        }

        public int MatchCount { get; private set; }
        public int ActiveMatchIndex { get; private set; } = -1;

        /// <summary>
        /// Counts case-insensitive, non-overlapping matches in the page's tag-stripped text and
        /// highlights nothing. ShouldHighlightAllMatches and SuppressDefaultFindDialog are ignored
        /// here, while WebView2 searches and highlights the rendered page.
        /// </summary>
        public Task StartAsync(CoreWebView2FindOptions options)
        {
            var text = _core.DocumentText;
            var term = options.FindTerm ?? "";
            var count = 0;
            for (int i = term.Length == 0 ? -1 : text.IndexOf(term, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = text.IndexOf(term, i + term.Length, StringComparison.OrdinalIgnoreCase))
                count++;
            MatchCount = count;
            ActiveMatchIndex = count > 0 ? 1 : -1;
            return Task.CompletedTask;
        }

        public void FindNext()
        {
            if (MatchCount > 0) ActiveMatchIndex = ActiveMatchIndex % MatchCount + 1;
        }

        public void FindPrevious()
        {
            if (MatchCount > 0) ActiveMatchIndex = ActiveMatchIndex <= 1 ? MatchCount : ActiveMatchIndex - 1;
        }

        public void Stop()
        {
            MatchCount = 0;
            ActiveMatchIndex = -1;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }

        public string Uri { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs() { }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }

        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath)
        {
            DownloadOperation = operation;
            ResultFilePath = resultFilePath;
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        private readonly CoreWebView2 _core;
        private readonly ManualResetEvent _running = new ManualResetEvent(true);
        private long _bytesReceived;
        private bool _paused;
        private bool _canceled;

        internal CoreWebView2DownloadOperation(CoreWebView2 core, long contentLength)
        {
            _core = core;
            TotalBytesToReceive = contentLength >= 0 ? (ulong?)contentLength : null;
        }

        public long BytesReceived => Interlocked.Read(ref _bytesReceived);
        public ulong? TotalBytesToReceive { get; }
        public CoreWebView2DownloadState State { get; private set; }
        public bool CanResume => State == CoreWebView2DownloadState.Interrupted && _paused;

        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;

        public void Pause()
        {
            if (State != CoreWebView2DownloadState.InProgress) return;
            _paused = true;
            _running.Reset();
            SetState(CoreWebView2DownloadState.Interrupted);
        }

        public void Resume()
        {
            if (!CanResume) return;
            _paused = false;
            _running.Set();
            SetState(CoreWebView2DownloadState.InProgress);
        }

        public void Cancel()
        {
            if (State == CoreWebView2DownloadState.Completed || _canceled) return;
            _canceled = true;
            _paused = false;
            _running.Set();
            SetState(CoreWebView2DownloadState.Interrupted);
        }

        private void SetState(CoreWebView2DownloadState state)
        {
            State = state;
            _core.Post(() => StateChanged?.Invoke(this, null));
        }

        internal void Run(WebResponse response, string path)
        {
            Task.Run(() =>
            {
                var failed = false;
                try
                {
                    using (response)
                    using (var input = response.GetResponseStream())
                    using (var output = File.Create(path))
                    {
                        var buffer = new byte[16384];
                        int read;
                        while (_running.WaitOne() && !_canceled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            Interlocked.Add(ref _bytesReceived, read);
                            _core.Post(() => BytesReceivedChanged?.Invoke(this, null));
                        }
                    }
                }
                catch (Exception)
                {
                    failed = true;
                }
                if (_canceled) File.Delete(path);
                _core.Post(() =>
                {
                    if (!_canceled) SetState(failed ? CoreWebView2DownloadState.Interrupted : CoreWebView2DownloadState.Completed);
                });
            });
        }
    }

    public class CoreWebView2
    {
        private sealed class HistoryEntry
        {
            public string Uri;
            public string Html;
        }

        private static readonly Regex TitlePattern = new Regex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex HiddenPattern = new Regex(@"<(head|script|style|template|dialog)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex BreakPattern = new Regex(@"<br\s*/?>|</(p|div|h\d|li|tr|form|label|button)\s*>", RegexOptions.IgnoreCase);
        private static readonly Regex TagPattern = new Regex(@"<[^>]*>");
        private static readonly Regex SrcPattern = new Regex(@"\ssrc\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase);

        private readonly WinForms.WebView2 _owner;
        private readonly List<HistoryEntry> _history = new List<HistoryEntry>();
        private readonly List<string> _filters = new List<string>();
        private readonly List<KeyValuePair<string, string>> _scripts = new List<KeyValuePair<string, string>>();
        private int _historyIndex = -1;
        private int _navigationId;
        private bool _navigating;
        private int _nextScriptId;

        internal CoreWebView2(WinForms.WebView2 owner, CoreWebView2Environment environment, CoreWebView2ControllerOptions options)
        {
            _owner = owner;
            Profile = environment.ProfileFor(options);
            Settings = new CoreWebView2Settings();
            Find = new CoreWebView2Find(this);
            Source = "about:blank";
            DocumentTitle = "";
            DocumentText = "";
        }

        public CoreWebView2Settings Settings { get; }
        public CoreWebView2Profile Profile { get; }
        public CoreWebView2Find Find { get; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        internal string DocumentText { get; private set; }
        public bool CanGoBack => _historyIndex > 0;
        public bool CanGoForward => _historyIndex >= 0 && _historyIndex < _history.Count - 1;
        public bool IsMuted { get; set; }
        /// <summary>
        /// Always false in this stub, and IsMuted and MemoryUsageTargetLevel are only stored;
        /// WebView2 reports whether audio plays and applies both settings.
        /// </summary>
        public bool IsDocumentPlayingAudio => false;
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 0067
        /// <summary>
        /// This stub never raises these two events, whereas WebView2 raises them when a page opens
        /// a new window or its favicon changes.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> FaviconChanged;
#pragma warning restore 0067

        /// <summary>Stand-in only, not in the real API: plays the page calling chrome.webview.postMessage(webMessage).</summary>
        public void PostWebMessageFromPage(string webMessage)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessage));
        }

        /// <summary>Stand-in only, not in the real API: the scripts added on document creation, in order.</summary>
        public IReadOnlyList<string> DocumentCreatedScripts => _scripts.Select(s => s.Value).ToList();

        /// <summary>
        /// This stub stores the scripts with their ids but never runs them; WebView2 injects each
        /// one into every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var id = (++_nextScriptId).ToString();
            _scripts.Add(new KeyValuePair<string, string>(id, javaScript));
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) => _scripts.RemoveAll(s => s.Key == id);

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => _filters.Add(uri);

        public void Navigate(string uri) => Load(uri, null, _historyIndex + 1, true);

        internal void NavigateToString(string htmlContent)
        {
            var dataUri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent));
            Load(dataUri, htmlContent, _historyIndex + 1, true);
        }

        public void GoBack()
        {
            if (CanGoBack) Open(_historyIndex - 1);
        }

        public void GoForward()
        {
            if (CanGoForward) Open(_historyIndex + 1);
        }

        public void Reload()
        {
            if (_historyIndex >= 0) Open(_historyIndex);
        }

        public void Stop()
        {
            if (!_navigating) return;
            _navigationId++;
            _navigating = false;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
        }

        /// <summary>
        /// Does nothing here; WebView2 opens the DevTools window.
        /// </summary>
        public void OpenDevToolsWindow() { }

        /// <summary>
        /// Always gives a null stream here; WebView2 gives the page's favicon image.
        /// </summary>
        public Task<Stream> GetFaviconAsync(CoreWebView2FaviconImageFormat format) => Task.FromResult<Stream>(null);

        /// <summary>
        /// Reports success without suspending anything, and Resume is empty; WebView2 actually
        /// suspends and resumes the renderer.
        /// </summary>
        public Task<bool> TrySuspendAsync() => Task.FromResult(true);

        public void Resume() { }

        internal void Post(Action action)
        {
            try
            {
                if (!_owner.IsDisposed) _owner.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Open(int index)
        {
            var entry = _history[index];
            Load(entry.Uri, entry.Html, index, false);
        }

        private void Load(string uri, string html, int historyIndex, bool newEntry)
        {
            var id = ++_navigationId;
            _navigating = true;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
            if (html != null)
            {
                Post(() => Commit(id, uri, html, true, true, historyIndex, newEntry));
                return;
            }
            if (IsBlocked(uri))
            {
                Post(() => Fail(id));
                return;
            }
            Task.Run(() =>
            {
                string body = null;
                var ok = false;
                try
                {
                    var target = new Uri(uri);
                    if (target.Scheme == "http" || target.Scheme == "https")
                    {
                        var response = Fetch(target, out ok);
                        if (IsDownload(response))
                        {
                            Post(() => StartDownload(id, target, response));
                            return;
                        }
                        using (response)
                        using (var reader = new StreamReader(response.GetResponseStream()))
                            body = reader.ReadToEnd();
                    }
                    else
                    {
                        var path = target.Scheme == "file" ? target.LocalPath
                            : target.Scheme == "chrome-extension" ? Profile.ExtensionFile(target.Host, target.AbsolutePath) : null;
                        ok = target.AbsoluteUri == "about:blank" || (path != null && File.Exists(path));
                        body = ok && path != null ? File.ReadAllText(path) : "";
                    }
                }
                catch (Exception ex)
                {
                    body = "<title>" + WebUtility.HtmlEncode(uri) + "</title>Can't reach this page. " + WebUtility.HtmlEncode(ex.Message);
                }
                Post(() => Commit(id, uri, body ?? "", false, ok, historyIndex, newEntry));
            });
        }

        private static HttpWebResponse Fetch(Uri target, out bool ok)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)WebRequest.Create(target).GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            ok = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
            return response;
        }

        private static bool IsDownload(HttpWebResponse response)
        {
            var type = (response.ContentType ?? "").ToLowerInvariant();
            var disposition = response.Headers["Content-Disposition"] ?? "";
            return disposition.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
                || (type.Length > 0 && !type.StartsWith("text/") && !type.Contains("xhtml"));
        }

        /// <summary>
        /// Here WebResourceRequested fires only for URIs that match an added filter. Setting any
        /// Response only makes the load fail, and its content is never served, whereas WebView2
        /// delivers the supplied response to the page.
        /// </summary>
        private bool IsBlocked(string uri)
        {
            if (!_filters.Any(f => Regex.IsMatch(uri, "^" + Regex.Escape(f).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase)))
                return false;
            var args = new CoreWebView2WebResourceRequestedEventArgs(uri);
            WebResourceRequested?.Invoke(this, args);
            return args.Response != null;
        }

        private void Fail(int id)
        {
            if (id != _navigationId) return;
            _navigating = false;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
        }

        private void StartDownload(int id, Uri target, HttpWebResponse response)
        {
            Fail(id);
            var name = Regex.Match(response.Headers["Content-Disposition"] ?? "", @"filename\s*=\s*""?([^"";]+)").Groups[1].Value;
            if (name.Length == 0) name = Path.GetFileName(target.LocalPath);
            if (name.Length == 0) name = "download";
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            for (int n = 1; File.Exists(path); n++)
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));

            var operation = new CoreWebView2DownloadOperation(this, response.ContentLength);
            var args = new CoreWebView2DownloadStartingEventArgs(operation, path);
            DownloadStarting?.Invoke(this, args);
            operation.Run(response, args.ResultFilePath);
        }

        private void Commit(int id, string uri, string html, bool fromString, bool ok, int historyIndex, bool newEntry)
        {
            if (id != _navigationId) return;
            _navigating = false;
            if (newEntry)
            {
                if (historyIndex < _history.Count) _history.RemoveRange(historyIndex, _history.Count - historyIndex);
                _history.Add(new HistoryEntry { Uri = uri, Html = fromString ? html : null });
            }
            _historyIndex = historyIndex;

            var source = fromString ? "about:blank" : uri;
            Source = source;
            var title = TitlePattern.Match(html);
            DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : source;
            var text = WebUtility.HtmlDecode(TagPattern.Replace(BreakPattern.Replace(HiddenPattern.Replace(html, " "), "\n"), " "));
            DocumentText = string.Join("\n", text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0));

            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            DocumentTitleChanged?.Invoke(this, null);
            HistoryChanged?.Invoke(this, null);
            Uri baseUri, resource;
            // Resources named in src attributes are requested and their responses discarded;
            // nothing is rendered, unlike in WebView2.
            foreach (Match src in SrcPattern.Matches(html))
            {
                if (Uri.TryCreate(source, UriKind.Absolute, out baseUri) && Uri.TryCreate(baseUri, WebUtility.HtmlDecode(src.Groups[1].Value), out resource)
                    && !IsBlocked(resource.AbsoluteUri)
                    && (resource.Scheme == "http" || resource.Scheme == "https"))
                {
                    var requested = resource;
                    Task.Run(() => { try { WebRequest.Create(requested).GetResponse().Close(); } catch (Exception) { } });
                }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
            _owner.Invalidate();
        }
    }
}
