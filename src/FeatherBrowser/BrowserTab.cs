using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FeatherBrowser {
    public sealed class BrowserTab : IDisposable {
        private readonly Panel _host;
        private readonly WebView2 _webView;
        private readonly BrowserStorage _storage;
        private readonly AdBlocker _adBlocker;
        private readonly ExtensionHost _extHost;
        private readonly bool _incognito;
        /// <summary>
        /// IDs returned for the userscripts now installed, kept so SyncUserscriptsAsync can remove
        /// exactly those before installing the current set.
        /// </summary>
        private readonly List<string> _scriptIds = new List<string>();
        /// <summary>
        /// Target recorded while the core is not ready; InitializeAsync navigates to it as its last
        /// step.
        /// </summary>
        private string _pendingUrl;
        /// <summary>
        /// Set once the core exists; members that touch CoreWebView2 check it because that property
        /// is null before EnsureCoreWebView2Async completes.
        /// </summary>
        private bool _ready;
        private bool _disposed;
        private bool _loadingInternalPage;

        public string Title { get; private set; }
        public string CurrentUrl { get; private set; }
        public Image Favicon { get; private set; }
        public bool Pinned { get; set; }
        public bool IsLoading { get; private set; }
        public bool IsSuspended { get; private set; }
        public DateTime LastActiveUtc { get; private set; }
        public Control ViewControl { get { return _host; } }
        /// <summary>
        /// Returns null before initialization, so callers must check before use.
        /// </summary>
        public CoreWebView2 Core { get { return _ready ? _webView.CoreWebView2 : null; } }
        public bool CanGoBack { get { return _ready && _webView.CoreWebView2.CanGoBack; } }
        public bool CanGoForward { get { return _ready && _webView.CoreWebView2.CanGoForward; } }
        /// <summary>
        /// Reads false and ignores writes until the core is ready.
        /// </summary>
        public bool IsMuted {
            get { return _ready && _webView.CoreWebView2.IsMuted; }
            set { if (_ready) _webView.CoreWebView2.IsMuted = value; }
        }

        public event Action<BrowserTab> StateChanged;
        public event Action<BrowserTab, string> NewTabRequested;
        public event Action<DownloadEntry> DownloadStarted;
        public event Action SettingsOrBookmarksUpdated;
        public event Action OpenExtensionsRequested;

        public BrowserTab(BrowserStorage storage, AdBlocker adBlocker, ExtensionHost extHost,
                          bool incognito, Color initialBg) {
            _storage = storage;
            _adBlocker = adBlocker;
            _extHost = extHost;
            _incognito = incognito;
            Title = "New Tab";
            CurrentUrl = "feather://newtab";
            LastActiveUtc = DateTime.UtcNow;

            // The panel is what the owner embeds through ViewControl; both controls start with
            // initialBg so the area shows that colour before any page paints.
            _host = new Panel { Dock = DockStyle.Fill, BackColor = initialBg };
            _webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = initialBg };
            _host.Controls.Add(_webView);
        }

        public async Task InitializeAsync(CoreWebView2Environment env, string initialUrl) {
            // A null or empty initial URL falls back to the new tab page.
            _pendingUrl = string.IsNullOrEmpty(initialUrl) ? "feather://newtab" : initialUrl;
            CoreWebView2ControllerOptions opts = env.CreateCoreWebView2ControllerOptions();
            opts.IsInPrivateModeEnabled = _incognito;
            opts.DefaultBackgroundColor = _host.BackColor;
            await _webView.EnsureCoreWebView2Async(env, opts);
            // Dispose may run while the await is pending; returning here keeps handlers off a
            // disposed control.
            if (_disposed) return;
            CoreWebView2 core = _webView.CoreWebView2;
            _ready = true;

            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = true;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            // Extensions are attached only for non-private tabs.
            if (!_incognito) await _extHost.AttachProfileAsync(core.Profile);
            core.Profile.PreferredColorScheme = _storage.Settings.DarkTheme
                ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
            core.Profile.PreferredTrackingPreventionLevel = _storage.Settings.TrackingPrevention
                ? CoreWebView2TrackingPreventionLevel.Balanced
                : CoreWebView2TrackingPreventionLevel.None;

            // The "*" filter over all contexts sends every request through WebResourceRequested,
            // so the ad blocker judges each one against the current page URL; a blocked request
            // gets an empty 403 response.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate (object s, CoreWebView2WebResourceRequestedEventArgs e) {
                if (_adBlocker.ShouldBlock(e.Request.Uri, CurrentUrl)) {
                    e.Response = env.CreateWebResourceResponse(null, 403, "Blocked", "");
                }
            };

            core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e) {
                IsLoading = true;
                IsSuspended = false;
                if (!_loadingInternalPage && e.Uri != null && e.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)) {
                    _loadingInternalPage = true;
                    CurrentUrl = "feather://newtab";
                }
                if (!string.IsNullOrEmpty(e.Uri) &&
                    (!_loadingInternalPage || !e.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase))) {
                    _loadingInternalPage = false;
                    CurrentUrl = e.Uri;
                }
                NotifyState();
            };
            core.SourceChanged += delegate (object s, CoreWebView2SourceChangedEventArgs e) {
                string source = core.Source ?? "";
                bool isInternalLoad = _loadingInternalPage && source.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase);
                bool isUnmappedAboutBlank = source.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase) &&
                                            CurrentUrl.StartsWith("feather://", StringComparison.OrdinalIgnoreCase);
                if (!isInternalLoad && !isUnmappedAboutBlank) CurrentUrl = source;
                NotifyState();
            };
            // Empty titles are ignored, so the previous title such as "New Tab" stays.
            core.DocumentTitleChanged += delegate (object s, object e) {
                if (!string.IsNullOrEmpty(core.DocumentTitle)) Title = core.DocumentTitle;
                NotifyState();
            };
            // History is written only for successful navigations in non-private tabs, using the
            // Title and CurrentUrl held at completion.
            core.NavigationCompleted += delegate (object s, CoreWebView2NavigationCompletedEventArgs e) {
                IsLoading = false;
                _loadingInternalPage = false;
                if (!_incognito && e.IsSuccess) _storage.AddHistory(Title, CurrentUrl);
                NotifyState();
            };
            core.HistoryChanged += delegate (object s, object e) { NotifyState(); };
            // Marking the request handled stops WebView2 from opening its own window; the URI goes
            // to NewTabRequested instead, and with no subscriber it is dropped.
            core.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true;
                if (NewTabRequested != null) NewTabRequested(this, e.Uri);
            };
            // An entry is built only when someone listens; an unknown size becomes TotalBytes 0,
            // and the operation reference lets the subscriber follow progress.
            core.DownloadStarting += delegate (object s, CoreWebView2DownloadStartingEventArgs e) {
                if (DownloadStarted != null) {
                    CoreWebView2DownloadOperation op = e.DownloadOperation;
                    DownloadEntry entry = new DownloadEntry {
                        FileName = Path.GetFileName(e.ResultFilePath),
                        FullPath = e.ResultFilePath,
                        BytesReceived = op.BytesReceived,
                        TotalBytes = op.TotalBytesToReceive.HasValue ? (long)op.TotalBytesToReceive.Value : 0,
                        State = op.State,
                        Operation = op
                    };
                    DownloadStarted(entry);
                }
            };
            // The decoded icon is copied into a new Bitmap so the stream can be closed, since GDI+
            // images from a stream need that stream open. The old icon is disposed only after
            // replacement, and any failure leaves the previous icon.
            core.FaviconChanged += async delegate (object s, object e) {
                try {
                    using (Stream iconStream = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png)) {
                        if (iconStream != null && iconStream.Length > 0L) {
                            Image previous = Favicon;
                            using (Image loaded = Image.FromStream(iconStream)) Favicon = new Bitmap(loaded);
                            if (previous != null) previous.Dispose();
                            NotifyState();
                        }
                    }
                } catch { }
            };
            core.WebMessageReceived += delegate (object s, CoreWebView2WebMessageReceivedEventArgs e) {
                if (!(string.Equals(CurrentUrl, "feather://newtab", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(CurrentUrl, "feather://welcome", StringComparison.OrdinalIgnoreCase))) return;
                HandleInternalPageMessage(e.TryGetWebMessageAsString());
            };

            // Userscripts are installed before the first navigation so they also run on it.
            await SyncUserscriptsAsync();
            Navigate(_pendingUrl);
        }

        /// <summary>
        /// Expects a JSON object with an "action" key; unknown actions do nothing, and malformed
        /// JSON or storage errors are swallowed by the outer catch.
        /// </summary>
        private void HandleInternalPageMessage(string rawJson) {
            if (string.IsNullOrEmpty(rawJson)) return;
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> data = ser.Deserialize<Dictionary<string, object>>(rawJson);
                if (data == null || !data.ContainsKey("action")) return;
                string action = Convert.ToString(data["action"]);

                if (action == "add_bookmark") {
                    string u = data.ContainsKey("url") ? Convert.ToString(data["url"]) : "";
                    string t = data.ContainsKey("title") ? Convert.ToString(data["title"]) : "";
                    if (!string.IsNullOrWhiteSpace(u)) {
                        if (!(u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                              u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                            u = "https://" + u.Trim();
                        _storage.AddBookmark(!string.IsNullOrWhiteSpace(t) ? t.Trim() : u, u.Trim());
                    }
                    // Listeners are notified even when the URL was blank, and the new tab page is
                    // rebuilt so its list reflects storage.
                    if (SettingsOrBookmarksUpdated != null) SettingsOrBookmarksUpdated();
                    Navigate("feather://newtab");
                }
                else if (action == "remove_bookmark") {
                    string u = data.ContainsKey("url") ? Convert.ToString(data["url"]) : "";
                    if (!string.IsNullOrWhiteSpace(u)) _storage.RemoveBookmark(u);
                    if (SettingsOrBookmarksUpdated != null) SettingsOrBookmarksUpdated();
                    Navigate("feather://newtab");
                }
                else if (action == "set_opt") {
                    string key = data.ContainsKey("key") ? Convert.ToString(data["key"]) : "";
                    string value = data.ContainsKey("value") ? Convert.ToString(data["value"]) : "";
                    // For "theme" any value other than "light" selects dark; "adblock" and "bmbar"
                    // are true only for "1". An unknown key still saves and notifies.
                    if (key == "search") _storage.Settings.SearchEngine = value;
                    else if (key == "profile") _storage.Settings.ApplyProfile(value);
                    else if (key == "theme") _storage.Settings.DarkTheme = (value != "light");
                    else if (key == "adblock") _storage.Settings.AdBlockEnabled = (value == "1");
                    else if (key == "bmbar") _storage.Settings.ShowBookmarksBar = (value == "1");
                    _storage.SaveSettings();
                    if (SettingsOrBookmarksUpdated != null) SettingsOrBookmarksUpdated();
                }
                else if (action == "open_extensions") {
                    if (OpenExtensionsRequested != null) OpenExtensionsRequested();
                }
                else if (action == "open_default_apps") {
                    // Opens the Windows default-apps settings page through its URI; a failure to
                    // launch is ignored.
                    try { System.Diagnostics.Process.Start("ms-settings:defaultapps"); } catch { }
                }
                else if (action == "finish_setup") {
                    _storage.Settings.FirstRunCompleted = true;
                    _storage.SaveSettings();
                    if (SettingsOrBookmarksUpdated != null) SettingsOrBookmarksUpdated();
                    Navigate("feather://newtab");
                }
            } catch { }
        }

        /// <summary>
        /// Removes every previously installed script, then adds each enabled one; a script that
        /// fails to add is skipped, so _scriptIds holds only IDs that were actually added. Scripts
        /// take effect on documents created afterwards, not on the page already shown.
        /// </summary>
        public async Task SyncUserscriptsAsync() {
            if (!_ready) return;
            CoreWebView2 core = _webView.CoreWebView2;
            foreach (string id in _scriptIds) {
                try { core.RemoveScriptToExecuteOnDocumentCreated(id); } catch { }
            }
            _scriptIds.Clear();
            foreach (UserscriptItem us in _storage.GetUserscripts()) {
                if (!us.Enabled) continue;
                try {
                    string wrapped = ExtensionHost.BuildUserscriptWrapper(us);
                    string scriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(wrapped);
                    _scriptIds.Add(scriptId);
                } catch { }
            }
        }

        /// <summary>
        /// Waking first lets a suspended tab navigate. CurrentUrl is set before the readiness check
        /// so a tab still initializing already reports its pending target.
        /// </summary>
        public void Navigate(string urlOrQuery) {
            Wake();
            string trimmed = (urlOrQuery ?? "").Trim();
            if (trimmed.Equals("feather://welcome", StringComparison.OrdinalIgnoreCase)) {
                CurrentUrl = "feather://welcome";
                if (!_ready) { _pendingUrl = CurrentUrl; return; }
                Title = "Welcome — Shrike";
                Favicon?.Dispose();
                Favicon = null;
                _loadingInternalPage = true;
                _webView.NavigateToString(_storage.BuildWelcomeHtml());
                NotifyState();
                return;
            }
            // Free text goes through ResolveInputToUrl with the chosen search engine; only the new
            // tab address is rendered locally, everything else goes to the engine with the
            // internal flag cleared.
            string url = BrowserStorage.ResolveInputToUrl(urlOrQuery, _storage.Settings.SearchEngine);
            CurrentUrl = url;
            if (!_ready) { _pendingUrl = url; return; }
            if (url.Equals("feather://newtab", StringComparison.OrdinalIgnoreCase)) {
                Title = _incognito ? "Private Tab" : "New Tab";
                Favicon?.Dispose();
                Favicon = null;
                _loadingInternalPage = true;
                _webView.NavigateToString(_storage.BuildNewTabHtml(_incognito));
                NotifyState();
            } else {
                _loadingInternalPage = false;
                _webView.CoreWebView2.Navigate(url);
            }
        }
        /// <summary>
        /// Both wake a suspended tab before moving through history, and do nothing when there is no
        /// entry in that direction.
        /// </summary>
        public void GoBack() { if (CanGoBack) { Wake(); _webView.CoreWebView2.GoBack(); } }
        public void GoForward() { if (CanGoForward) { Wake(); _webView.CoreWebView2.GoForward(); } }
        /// <summary>
        /// While loading this acts as stop; the new tab page is rebuilt through Navigate so it
        /// reflects current storage instead of reloading the old string.
        /// </summary>
        public void ReloadOrStop() {
            if (!_ready) return;
            Wake();
            if (IsLoading) { _webView.CoreWebView2.Stop(); return; }
            if (CurrentUrl == "feather://newtab") Navigate("feather://newtab");
            else _webView.CoreWebView2.Reload();
        }
        public void OpenDevTools() { if (_ready) _webView.CoreWebView2.OpenDevToolsWindow(); }
        /// <summary>
        /// The zoom factor is clamped to 0.25–3.0; at 2.9 a delta of 0.25 gives 3.0, not 3.15.
        /// </summary>
        public void AdjustZoom(double delta) {
            if (_ready) _webView.ZoomFactor = Math.Max(0.25, Math.Min(3.0, _webView.ZoomFactor + delta));
        }
        public void ResetZoom() { if (_ready) _webView.ZoomFactor = 1.0; }
        /// <summary>
        /// Activation refreshes the timestamp, resumes a suspended tab and restores the normal
        /// memory target.
        /// </summary>
        public void MarkActive() {
            LastActiveUtc = DateTime.UtcNow;
            Wake();
            if (_ready) _webView.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
        }
        /// <summary>
        /// The memory target is lowered only in low-memory mode; otherwise it is left as it was.
        /// </summary>
        public void MarkBackground(bool lowMemoryMode) {
            if (_ready && lowMemoryMode)
                _webView.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
        }
        /// <summary>
        /// A tab stays alive while pinned, already suspended, loading, playing audible sound or
        /// showing the new tab page.
        /// </summary>
        public bool CanAutoSuspend() {
            if (!_ready || Pinned || IsSuspended || IsLoading) return false;
            if (_webView.CoreWebView2.IsDocumentPlayingAudio && !IsMuted) return false;
            if (CurrentUrl == "feather://newtab") return false;
            return true;
        }
        /// <summary>
        /// The memory target is lowered before the suspend attempt and stays low if TrySuspendAsync
        /// returns false; IsSuspended is set only on success, and an exception reports false.
        /// </summary>
        public async Task<bool> SuspendAsync() {
            if (!_ready || IsSuspended) return false;
            try {
                _webView.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
                bool ok = await _webView.CoreWebView2.TrySuspendAsync();
                if (ok) { IsSuspended = true; NotifyState(); }
                return ok;
            } catch { return false; }
        }
        /// <summary>
        /// The timestamp is refreshed on every call; a failed Resume is ignored and the tab is
        /// still marked not suspended.
        /// </summary>
        public void Wake() {
            LastActiveUtc = DateTime.UtcNow;
            if (_ready && IsSuspended) {
                try { _webView.CoreWebView2.Resume(); } catch { }
                IsSuspended = false;
                NotifyState();
            }
        }
        /// <summary>
        /// Only the new tab page is re-rendered, since its HTML is built from storage; other pages
        /// just receive the new preferred colour scheme. Before initialization only the background
        /// colours change.
        /// </summary>
        public void ApplyTheme(ThemePalette palette, bool darkWebPages) {
            _host.BackColor = palette.ToolbarBg;
            _webView.DefaultBackgroundColor = palette.ToolbarBg;
            if (_ready)
                _webView.CoreWebView2.Profile.PreferredColorScheme = darkWebPages
                    ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
            if (CurrentUrl == "feather://newtab" && _ready) {
                _loadingInternalPage = true;
                _webView.NavigateToString(_storage.BuildNewTabHtml(_incognito));
            }
        }

        private void NotifyState() { if (StateChanged != null) StateChanged(this); }

        /// <summary>
        /// Repeat calls do nothing; _disposed is set first so a pending InitializeAsync stops at
        /// its check.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            if (Favicon != null) Favicon.Dispose();
            _webView.Dispose();
            _host.Dispose();
        }
    }
}
