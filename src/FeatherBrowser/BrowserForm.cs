/*
 * Runs a borderless browser window that owns a list of BrowserTab objects and draws its own chrome
 * around them: a tab strip, a toolbar, a bookmarks bar, a hairline progress track and a floating
 * find bar. Clicks, tab strip events and keyboard shortcuts act on the tab that ActiveTab resolves
 * from _tabs and _activeIndex. The tabs report back through StateChanged, download and settings
 * events, which are moved onto the UI thread where needed and then copied onto the chrome by
 * SyncTabStrip and SyncNavigationState. CloseTab and MoveTab must keep _tabs and _activeIndex in
 * step, because both sync methods and every toolbar action read that pair. Two UI-thread timers
 * run alongside: one refreshes the memory pill, the other suspends idle background tabs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Drawing;
using System.Web;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace FeatherBrowser
{
    /// <summary>
    /// The constructor builds and wires every control, starts both timers and opens the first tab,
    /// so a BrowserForm already holds one tab when the constructor returns.
    /// </summary>
    public sealed class BrowserForm : Form
    {
        private readonly BrowserStorage _storage;
        private readonly CoreWebView2Environment _env;
        private readonly AdBlocker _adBlocker;
        private readonly ExtensionHost _extHost;
        /// <summary>
        /// When true, the palette uses its private variant, the first-run welcome page is skipped,
        /// and the flag is passed to each BrowserTab this form creates.
        /// </summary>
        private readonly bool _incognito;
        /// <summary>
        /// Opens a private window; the main menu lists that item only when this is non-null, and
        /// Ctrl+Shift+N calls it through a null check.
        /// </summary>
        private readonly Action _openIncognito;

        /// <summary>
        /// Rebuilt from the settings on each ApplyTheme call, so the toolbar paint handler and
        /// menus created later read the current palette.
        /// </summary>
        private ThemePalette _theme;

        // Custom Chrome & UI Layout
        private readonly TabStrip _tabStrip;
        /// <summary>
        /// Its right-hand controls have no fixed Left; LayoutToolbar positions them from the
        /// current width.
        /// </summary>
        private readonly Panel _toolbar;
        private readonly VectorIconButton _backBtn;
        private readonly VectorIconButton _fwdBtn;
        private readonly VectorIconButton _reloadBtn;
        private readonly VectorIconButton _homeBtn;
        private readonly PillOmnibox _omnibox;
        private readonly ShieldPillButton _shieldBtn;
        private readonly VectorIconButton _extBtn;
        private readonly VectorIconButton _dlBtn;
        /// <summary>
        /// Shows the working set of the process tree; _monitorTimer refreshes its label.
        /// </summary>
        private readonly MemoryPillButton _ramPill;
        private readonly VectorIconButton _menuBtn;
        private readonly Panel _bookmarksBar;
        /// <summary>
        /// A two-pixel track; _progressFill is docked left inside it, and its width is the
        /// simulated load percentage kept in _loadProgressPct.
        /// </summary>
        private readonly Panel _progressBar;
        private readonly Panel _progressFill;
        /// <summary>
        /// Holds every tab's ViewControl stacked at the same spot, with only the active one
        /// visible, plus the find bar that floats above them.
        /// </summary>
        private readonly Panel _contentHost;

        /// <summary>
        /// Floating panel that PositionFindBar pins near the top-right corner of the content host.
        /// </summary>
        private readonly Panel _findBar;
        private readonly TextBox _findInput;
        private readonly Label _findCountLbl;

        /// <summary>
        /// WM_NCHITTEST is the Win32 hit-test message, and the HT values are its standard results
        /// that mark the cursor as over a resize edge or corner; a form with no border has no such
        /// edges otherwise.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;

        /// <summary>
        /// Kept in the same order as the tab strip, so indexes from tab strip events address this
        /// list directly.
        /// </summary>
        private readonly List<BrowserTab> _tabs;
        private readonly List<DownloadEntry> _downloads;
        private DownloadsDialog? _downloadsDialog;
        /// <summary>
        /// Index in _tabs of the shown tab, or -1 when none is selected; CloseTab and MoveTab
        /// recompute it so it keeps naming the same tab.
        /// </summary>
        private int _activeIndex;

        /// <summary>
        /// Not read from the page; SyncNavigationState raises it in steps while the active tab is
        /// loading and resets it afterwards.
        /// </summary>
        private int _loadProgressPct;
        /// <summary>
        /// WinForms timers tick on the UI thread, so their handlers can touch controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _monitorTimer;
        private readonly System.Windows.Forms.Timer _suspendTimer;

        public BrowserForm(BrowserStorage storage, CoreWebView2Environment env, AdBlocker adBlocker, ExtensionHost extHost, bool incognito, Action openIncognito)
        {
            _storage = storage;
            _env = env;
            _adBlocker = adBlocker;
            _extHost = extHost;
            _incognito = incognito;
            _openIncognito = openIncognito;

            _theme = ThemePalette.Create(storage.Settings.DarkTheme, incognito);

            _tabs = new List<BrowserTab>();
            _downloads = new List<DownloadEntry>();
            // Stays -1 until the first SelectTab, so ActiveTab returns null and toolbar actions do
            // nothing until then.
            _activeIndex = -1;

            // With no border, the tab strip supplies the minimize, maximize and close buttons and
            // WndProc supplies the resize edges.
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
            MinimumSize = new Size(680, 440);
            Size = new Size(1260, 820);
            StartPosition = FormStartPosition.CenterScreen;
            // Limits a maximized window to the working area of its screen so it stops short of the
            // taskbar; reading Handle here also creates the window handle.
            MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
            Text = incognito ? "Feather (Private)" : "Feather";

            // If the icon cannot be extracted the exception is swallowed and the default form icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Lets the form see key events before the focused child control does.
            KeyPreview = true;

            // Chrome Tab Strip Custom Header
            _tabStrip = new TabStrip { Dock = DockStyle.Top };
            // The tab strip reports tabs by index, which must match positions in _tabs.
            _tabStrip.TabSelected += SelectTab;
            _tabStrip.TabCloseRequested += CloseTab;
            _tabStrip.NewTabRequested += () => OpenNewTab("feather://newtab", true);
            _tabStrip.TabMoved += MoveTab;
            _tabStrip.TabContextMenuRequested += ShowTabContextMenu;
            _tabStrip.MinimizeClicked += () => WindowState = FormWindowState.Minimized;
            _tabStrip.MaximizeRestoreClicked += ToggleMaximizeRestore;
            _tabStrip.CloseClicked += () => Close();

            // Minimal Action Toolbar
            _toolbar = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 7, 8, 7) };
            // Draws a one-pixel line along the toolbar's bottom edge in the current theme's border
            // color.
            _toolbar.Paint += (s, e) =>
            {
                using (var pen = new Pen(_theme.Border, 1))
                {
                    e.Graphics.DrawLine(pen, 0, _toolbar.Height - 1, _toolbar.Width, _toolbar.Height - 1);
                }
            };

            // The left buttons sit at fixed positions 32 px apart; LayoutToolbar starts the
            // omnibox from _homeBtn.Right.
            _backBtn = new VectorIconButton(VectorIconKind.Back) { Left = 8, Top = 7 };
            _fwdBtn = new VectorIconButton(VectorIconKind.Forward) { Left = 40, Top = 7 };
            _reloadBtn = new VectorIconButton(VectorIconKind.Reload) { Left = 72, Top = 7 };
            _homeBtn = new VectorIconButton(VectorIconKind.Home) { Left = 104, Top = 7 };

            _omnibox = new PillOmnibox { Top = 7, Height = 30 };
            _shieldBtn = new ShieldPillButton { Top = 8 };
            _shieldBtn.SetState(_adBlocker.Enabled, _adBlocker.TotalBlocked);
            // The pill's width follows its counter text, so any size change lays the toolbar out
            // again.
            _shieldBtn.SizeChanged += (s, e) => LayoutToolbar();

            _extBtn = new VectorIconButton(VectorIconKind.Puzzle) { Top = 7 };
            _dlBtn = new VectorIconButton(VectorIconKind.Download) { Top = 7 };
            _ramPill = new MemoryPillButton { Top = 9 };
            _ramPill.SizeChanged += (s, e) => LayoutToolbar();
            _menuBtn = new VectorIconButton(VectorIconKind.MenuDots) { Top = 7 };

            var tip = new ToolTip { InitialDelay = 250, ReshowDelay = 100 };
            tip.SetToolTip(_shieldBtn, "Ad & Tracker Blocker — click to toggle");
            tip.SetToolTip(_extBtn, "Extensions & Userscripts");
            tip.SetToolTip(_dlBtn, "Downloads (Ctrl+J)");
            tip.SetToolTip(_ramPill, "Memory & Performance Profile");
            tip.SetToolTip(_menuBtn, "Menu");

            _toolbar.Controls.AddRange(new Control[] { _backBtn, _fwdBtn, _reloadBtn, _homeBtn, _omnibox, _shieldBtn, _extBtn, _dlBtn, _ramPill, _menuBtn });
            _toolbar.Resize += (s, e) => LayoutToolbar();

            // Toolbar Actions
            _backBtn.Click += (s, e) => ActiveTab?.GoBack();
            _fwdBtn.Click += (s, e) => ActiveTab?.GoForward();
            _reloadBtn.Click += (s, e) => ActiveTab?.ReloadOrStop();
            _homeBtn.Click += (s, e) => ActiveTab?.Navigate(_storage.Settings.Homepage);
            _omnibox.NavigateSubmitted += url => ActiveTab?.Navigate(url);
            _omnibox.BookmarkToggleRequested += () => ToggleBookmarkCurrent();
            _shieldBtn.Click += (s, e) => ShowShieldMenu();
            _extBtn.Click += (s, e) => ShowExtensionsMenu();
            _dlBtn.Click += (s, e) => OpenDownloads();
            _ramPill.Click += (s, e) => ShowMemoryMenu();
            _menuBtn.Click += (s, e) => ShowMainMenu();

            // Bookmarks Bar
            _bookmarksBar = new Panel { Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 2, 10, 2) };

            // Hairline Progress Track
            _progressBar = new Panel { Dock = DockStyle.Top, Height = 2, Visible = false };
            // Its width is set in SyncNavigationState from _loadProgressPct.
            _progressFill = new Panel { Dock = DockStyle.Left, Width = 0 };
            _progressBar.Controls.Add(_progressFill);

            _contentHost = new Panel { Dock = DockStyle.Fill };

            // Floating Find Bar layered inside content host
            _findBar = new Panel
            {
                Size = new Size(310, 38),
                Visible = false,
                Padding = new Padding(10, 6, 8, 6)
            };

            _findInput = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Location = new Point(12, 10),
                Width = 165,
                Font = new Font("Segoe UI", 9.25f)
            };

            _findCountLbl = new Label
            {
                Location = new Point(180, 10),
                Size = new Size(46, 18),
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 8.25f)
            };

            var findPrev = new Button { Text = "▲", FlatStyle = FlatStyle.Flat, Size = new Size(24, 24), Location = new Point(230, 7) };
            var findNext = new Button { Text = "▼", FlatStyle = FlatStyle.Flat, Size = new Size(24, 24), Location = new Point(255, 7) };
            var findClose = new Button { Text = "×", FlatStyle = FlatStyle.Flat, Size = new Size(24, 24), Location = new Point(280, 7) };
            findPrev.FlatAppearance.BorderSize = 0;
            findNext.FlatAppearance.BorderSize = 0;
            findClose.FlatAppearance.BorderSize = 0;

            // Each keystroke starts a new search with the full text of the box.
            _findInput.TextChanged += (s, e) => RunFindAsync(_findInput.Text);
            _findInput.KeyDown += (s, e) =>
            {
                // Enter steps to the next match and Escape closes the bar; SuppressKeyPress keeps
                // the key from also reaching the TextBox.
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    FindStep(true);
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    CloseFindBar();
                }
            };
            findPrev.Click += (s, e) => FindStep(false);
            findNext.Click += (s, e) => FindStep(true);
            findClose.Click += (s, e) => CloseFindBar();
            _findBar.Controls.AddRange(new Control[] { _findInput, _findCountLbl, findPrev, findNext, findClose });
            // The find bar goes into the content host before any tab view does, so SelectTab and
            // OpenFindBar bring it to the front again to keep it above the page.
            _contentHost.Controls.Add(_findBar);
            _contentHost.Resize += (s, e) => PositionFindBar();

            // WinForms docks controls in reverse order of addition, so the last added (the tab
            // strip) takes the top edge first, then the toolbar, bookmarks bar and progress track,
            // and the content host fills what remains.
            Controls.Add(_contentHost);
            Controls.Add(_progressBar);
            Controls.Add(_bookmarksBar);
            Controls.Add(_toolbar);
            Controls.Add(_tabStrip);

            // Reapplies the dark or light window frame whenever the handle is created again.
            HandleCreated += (s, e) =>
            {
                NativeWindowHelper.ApplyModernWindowChrome(Handle, _theme.IsDark);
            };

            // The tab strip draws a maximize or a restore glyph depending on this flag.
            Resize += (s, e) =>
            {
                _tabStrip.IsMaximized = (WindowState == FormWindowState.Maximized);
                _tabStrip.Invalidate();
            };

            // Refreshes the memory label every 2 seconds.
            _monitorTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _monitorTimer.Tick += (s, e) => UpdateMemoryPill();
            _monitorTimer.Start();

            _suspendTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            // Every 5 seconds checks background tabs against the auto-suspend limit.
            _suspendTimer.Tick += async (s, e) => await SweepIdleTabsAsync();
            _suspendTimer.Start();

            // The theme is applied before the toolbar layout and the bookmark buttons are built,
            // because those buttons take their colors from _theme when created.
            ApplyTheme();
            LayoutToolbar();
            RebuildBookmarksBar();

            // The welcome page is shown only in a normal window before first run is marked
            // complete; otherwise the homepage opens.
            var initialUrl = !incognito && !_storage.Settings.FirstRunCompleted ? "feather://welcome" : _storage.Settings.Homepage;
            OpenNewTab(initialUrl, true);
        }

        /// <summary>
        /// The bounds check means a stale or -1 index yields null rather than an exception.
        /// </summary>
        private BrowserTab? ActiveTab => (_activeIndex >= 0 && _activeIndex < _tabs.Count) ? _tabs[_activeIndex] : null;

        /// <summary>
        /// Supplies resize edges for the borderless form, but only in the normal state; a maximized
        /// window falls straight through to default handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                // LParam holds screen coordinates, x in the low 16 bits and y in the high 16;
                // casting each to short keeps negative values on monitors left of or above the
                // primary one, so 0xFF9C becomes -100 rather than 65436.
                var pt = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xFFFF), (short)((m.LParam.ToInt64() >> 16) & 0xFFFF)));
                var cx = pt.X;
                var cy = pt.Y;

                // Each edge band is 6 px wide; with Width 1260, any cx from 1254 upward counts as
                // the right edge.
                bool isLeft = cx <= 6;
                bool isRight = cx >= (Width - 6);
                bool isTop = cy <= 6;
                bool isBottom = cy >= (Height - 6);

                // Corners are tested before single edges so that a point inside two bands gets the
                // diagonal resize cursor.
                if (isTop && isLeft) { m.Result = (IntPtr)HTTOPLEFT; return; }
                if (isTop && isRight) { m.Result = (IntPtr)HTTOPRIGHT; return; }
                if (isBottom && isLeft) { m.Result = (IntPtr)HTBOTTOMLEFT; return; }
                if (isBottom && isRight) { m.Result = (IntPtr)HTBOTTOMRIGHT; return; }
                if (isLeft) { m.Result = (IntPtr)HTLEFT; return; }
                if (isRight) { m.Result = (IntPtr)HTRIGHT; return; }
                if (isTop) { m.Result = (IntPtr)HTTOP; return; }
                if (isBottom) { m.Result = (IntPtr)HTBOTTOM; return; }
            }
            // Points outside the edge bands, and every other message, get the default handling.
            base.WndProc(ref m);
        }

        private void ToggleMaximizeRestore()
        {
            // Recomputed on every toggle because the window may have moved to another monitor
            // since the constructor set it.
            MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>
        /// Places the right cluster from the right edge leftward, then gives the omnibox the gap.
        /// With a toolbar 1260 wide: right=1252, menu at 1222, right=1216; a 70 px RAM pill sits at
        /// 1146, right=1140; downloads at 1110, right=1106; extensions at 1076, right=1072; a 60 px
        /// shield at 1012, right=1004; the omnibox then spans from _homeBtn.Right + 10 to 1004.
        /// </summary>
        private void LayoutToolbar()
        {
            int right = _toolbar.Width - 8;

            _menuBtn.Left = right - 30;
            right -= 36;

            _ramPill.Left = right - _ramPill.Width;
            right = _ramPill.Left - 6;

            _dlBtn.Left = right - 30;
            right -= 34;

            _extBtn.Left = right - 30;
            right -= 34;

            _shieldBtn.Left = right - _shieldBtn.Width;
            right = _shieldBtn.Left - 8;

            int left = _homeBtn.Right + 10;
            _omnibox.Left = left;
            // The omnibox keeps at least 140 px even when the computed gap is smaller.
            _omnibox.Width = Math.Max(140, right - left);
        }

        private void PositionFindBar()
        {
            // Pins the bar 18 px in from the right and 10 px from the top, measured from the
            // host's current width.
            _findBar.Location = new Point(_contentHost.Width - _findBar.Width - 18, 10);
            _findBar.BringToFront();
        }

        /// <summary>
        /// Recreates the palette from the settings, then pushes it into the form, each chrome
        /// control, the window frame and every tab; the bookmarks bar is rebuilt because its
        /// buttons copied their colors when they were made.
        /// </summary>
        private void ApplyTheme()
        {
            _theme = ThemePalette.Create(_storage.Settings.DarkTheme, _incognito);
            BackColor = _theme.ToolbarBg;

            _tabStrip.SetTheme(_theme);
            _toolbar.BackColor = _theme.ToolbarBg;
            _bookmarksBar.BackColor = _theme.ToolbarBg;
            _contentHost.BackColor = _theme.ToolbarBg;
            _progressBar.BackColor = _theme.ToolbarBg;
            _progressFill.BackColor = _theme.Accent;

            foreach (var btn in new[] { _backBtn, _fwdBtn, _reloadBtn, _homeBtn, _extBtn, _dlBtn, _menuBtn })
                btn.SetTheme(_theme);

            _omnibox.SetTheme(_theme);
            _shieldBtn.SetTheme(_theme);
            _ramPill.SetTheme(_theme);

            _findBar.BackColor = _theme.ToolbarBg;
            _findBar.ForeColor = _theme.Text;
            _findInput.BackColor = _theme.OmniboxBg;
            _findInput.ForeColor = _theme.Text;
            _findCountLbl.ForeColor = _theme.MutedText;

            // Called here as well as on HandleCreated; the constructor reads Handle before that
            // handler is attached, so this call is what styles the first handle.
            NativeWindowHelper.ApplyModernWindowChrome(Handle, _theme.IsDark);

            foreach (var t in _tabs)
                t.ApplyTheme(_theme, _storage.Settings.DarkTheme);

            RebuildBookmarksBar();
            Invalidate();
        }

        /// <summary>
        /// Adds the tab to the list and the content host before awaiting WebView2 setup, so the tab
        /// appears at once; a failed setup is reported in a message box and the tab stays in the
        /// list.
        /// </summary>
        public async void OpenNewTab(string url, bool switchTo)
        {
            var tab = new BrowserTab(_storage, _adBlocker, _extHost, _incognito, _theme.ToolbarBg);
            tab.StateChanged += OnTabStateChanged;
            // A page asking for a new window gets a new tab in the foreground.
            tab.NewTabRequested += (src, targetUrl) => OpenNewTab(targetUrl, true);
            tab.DownloadStarted += OnDownloadStarted;
            // Posting through BeginInvoke runs the modal dialog after the tab's event callback has
            // returned.
            tab.OpenExtensionsRequested += () => BeginInvoke((Action)OpenExtensionsDialog);
            // Can be raised off the UI thread, so the same refresh of ad-block flag, theme,
            // bookmarks and toolbar state is posted to it when needed.
            tab.SettingsOrBookmarksUpdated += () =>
            {
                if (InvokeRequired)
                    BeginInvoke((Action)(() => { _adBlocker.Enabled = _storage.Settings.AdBlockEnabled; ApplyTheme(); RebuildBookmarksBar(); SyncNavigationState(); }));
                else
                {
                    _adBlocker.Enabled = _storage.Settings.AdBlockEnabled;
                    ApplyTheme();
                    RebuildBookmarksBar();
                    SyncNavigationState();
                }
            };

            _tabs.Add(tab);
            // The view stays hidden until SelectTab shows it.
            _contentHost.Controls.Add(tab.ViewControl);
            tab.ViewControl.Visible = false;

            // A tab opened in the background is still selected when no tab is active yet, so the
            // window is never left showing nothing.
            if (switchTo || _activeIndex < 0)
            {
                SelectTab(_tabs.Count - 1);
            }
            else
            {
                SyncTabStrip();
            }

            try
            {
                // Runs after the tab is listed and selected, so the strip shows it while the
                // WebView starts.
                await tab.InitializeAsync(_env, url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "WebView2 initialization failed: " + ex.Message, "FeatherBrowser");
            }
        }

        /// <summary>
        /// Hides and backgrounds the previously active tab before switching; the eco power profile
        /// is passed to MarkBackground as a flag. Reselecting the current index skips that step and
        /// only refreshes it.
        /// </summary>
        private void SelectTab(int index)
        {
            if (index < 0 || index >= _tabs.Count) return;

            if (_activeIndex >= 0 && _activeIndex < _tabs.Count && _activeIndex != index)
            {
                var prev = _tabs[_activeIndex];
                prev.MarkBackground(_storage.Settings.PowerProfile == "eco");
                prev.ViewControl.Visible = false;
            }

            _activeIndex = index;
            var current = _tabs[index];
            current.MarkActive();
            current.ViewControl.Visible = true;
            current.ViewControl.BringToFront();

            // The tab view was just raised, so an open find bar is raised again to stay above it.
            if (_findBar.Visible) _findBar.BringToFront();

            SyncTabStrip();
            SyncNavigationState();
        }

        /// <summary>
        /// Closing the only tab first opens a new one: with one tab at index 0, OpenNewTab appends
        /// and selects index 1, index 0 is removed, _activeIndex 1 is now past the end and becomes
        /// 0, and the new tab stays selected.
        /// </summary>
        private void CloseTab(int index)
        {
            if (index < 0 || index >= _tabs.Count) return;

            if (_tabs.Count == 1)
            {
                OpenNewTab("feather://newtab", true);
            }

            var removed = _tabs[index];
            _tabs.RemoveAt(index);
            _contentHost.Controls.Remove(removed.ViewControl);
            // The view is taken out of the host before the tab is disposed.
            removed.Dispose();

            // Keeps the active index on a valid tab: closing a tab left of the active one shifts
            // it down by one; closing the active tab in the middle keeps the index, so its right
            // neighbour takes over (active 2 of 4, close 2, the old tab 3 becomes 2); closing the
            // last one moves to the new last tab.
            if (_activeIndex >= _tabs.Count)
                _activeIndex = _tabs.Count - 1;
            else if (index < _activeIndex)
                _activeIndex--;

            if (_activeIndex >= 0)
            {
                SelectTab(_activeIndex);
            }
            else
            {
                SyncTabStrip();
            }
        }

        /// <summary>
        /// Reorders the list and then finds the active tab again by reference, so it stays
        /// selected. With A, B, C and B active at 1, moving 0 to 2 gives B, C, A and _activeIndex
        /// becomes 0.
        /// </summary>
        private void MoveTab(int from, int to)
        {
            if (from < 0 || to < 0 || from >= _tabs.Count || to >= _tabs.Count || from == to) return;

            var activeTab = ActiveTab;
            var item = _tabs[from];
            _tabs.RemoveAt(from);
            _tabs.Insert(to, item);
            _activeIndex = _tabs.IndexOf(activeTab!);
            SyncTabStrip();
        }

        /// <summary>
        /// Tab events may arrive off the UI thread, so the call is posted back to itself; only
        /// changes in the active tab update the toolbar.
        /// </summary>
        private void OnTabStateChanged(BrowserTab tab)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<BrowserTab>(OnTabStateChanged), tab);
                return;
            }
            SyncTabStrip();
            if (tab == ActiveTab)
                SyncNavigationState();
        }

        /// <summary>
        /// Copies each tab's current state into a fresh list of visual items, with Tag pointing
        /// back at the tab, and hands it to the strip together with the active index.
        /// </summary>
        private void SyncTabStrip()
        {
            var items = new List<TabVisualItem>(_tabs.Count);
            for (int i = 0; i < _tabs.Count; i++)
            {
                var t = _tabs[i];
                items.Add(new TabVisualItem
                {
                    Title = t.Title,
                    Url = t.CurrentUrl,
                    Favicon = t.Favicon,
                    Pinned = t.Pinned,
                    IsSuspended = t.IsSuspended,
                    IsMuted = t.IsMuted,
                    IsLoading = t.IsLoading,
                    Tag = t
                });
            }
            _tabStrip.SyncTabs(items, _activeIndex);
        }

        /// <summary>
        /// Copies the active tab onto the toolbar: navigation buttons, reload/stop icon, omnibox
        /// URL and bookmark star, shield count, progress track and window title.
        /// </summary>
        private void SyncNavigationState()
        {
            var t = ActiveTab;
            if (t == null) return;

            _backBtn.EnabledVisual = t.CanGoBack;
            _fwdBtn.EnabledVisual = t.CanGoForward;
            _reloadBtn.IconKind = t.IsLoading ? VectorIconKind.Stop : VectorIconKind.Reload;
            _backBtn.Invalidate();
            _fwdBtn.Invalidate();
            _reloadBtn.Invalidate();

            _omnibox.SetState(t.CurrentUrl, _storage.IsBookmarked(t.CurrentUrl));
            _shieldBtn.SetState(_adBlocker.Enabled, _adBlocker.TotalBlocked);

            _progressBar.Visible = t.IsLoading;
            if (t.IsLoading)
            {
                // Each call while loading adds 15 and clamps to 20..85: 0 becomes 20, then 35, 50,
                // 65, 80, and it holds at 85 until loading ends and it drops back to 0.
                _loadProgressPct = Math.Min(85, Math.Max(20, _loadProgressPct + 15));
                // Integer arithmetic: a 1260 px track at 35% gives a fill 441 px wide.
                _progressFill.Width = (_progressBar.Width * _loadProgressPct / 100);
            }
            else
            {
                _loadProgressPct = 0;
                _progressFill.Width = 0;
            }

            Text = $"{t.Title ?? "New Tab"} — {(_incognito ? "Shrike (Private)" : "Shrike")}";
        }

        /// <summary>
        /// The menu items capture this index and tab when the menu opens.
        /// </summary>
        private void ShowTabContextMenu(int index, Point screenPos)
        {
            if (index < 0 || index >= _tabs.Count) return;
            var tab = _tabs[index];
            var menu = MenuHelper.Create(_theme);
            menu.Items.Add("New Tab", null, (s, e) => OpenNewTab("feather://newtab", true));
            menu.Items.Add("Duplicate", null, (s, e) => OpenNewTab(tab.CurrentUrl, true));
            menu.Items.Add(tab.Pinned ? "Unpin Tab" : "Pin Tab", null, (s, e) => { tab.Pinned = !tab.Pinned; SyncTabStrip(); });
            menu.Items.Add(tab.IsMuted ? "Unmute Tab" : "Mute Tab", null, (s, e) => { tab.IsMuted = !tab.IsMuted; SyncTabStrip(); });
            // Sleeping the active tab first switches to another, tab 1 when it is at index 0 and
            // tab 0 otherwise, so the visible page is never a suspended one.
            menu.Items.Add(tab.IsSuspended ? "Wake Tab" : "Sleep Tab", null, async (s, e) => { if (tab.IsSuspended) tab.Wake(); else { if (tab == ActiveTab && _tabs.Count > 1) SelectTab(index == 0 ? 1 : 0); await tab.SuspendAsync(); } SyncTabStrip(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Close Tab", null, (s, e) => CloseTab(index));
            menu.Show(screenPos);
        }

        /// <summary>
        /// Nothing happens with no tab, an empty URL or the new-tab page; otherwise the bookmark
        /// for the current URL is added or removed.
        /// </summary>
        private void ToggleBookmarkCurrent()
        {
            var t = ActiveTab;
            if (t == null || string.IsNullOrEmpty(t.CurrentUrl) || t.CurrentUrl == "feather://newtab") return;

            if (_storage.IsBookmarked(t.CurrentUrl))
                _storage.RemoveBookmark(t.CurrentUrl);
            else
                _storage.AddBookmark(t.Title, t.CurrentUrl);

            SyncNavigationState();
            RebuildBookmarksBar();
        }

        /// <summary>
        /// Clears and disposes the old buttons together with their fonts, since each button made
        /// its own Font, then adds one button per bookmark from left to right.
        /// </summary>
        private void RebuildBookmarksBar()
        {
            _bookmarksBar.Visible = _storage.Settings.ShowBookmarksBar;
            var oldButtons = new Control[_bookmarksBar.Controls.Count];
            _bookmarksBar.Controls.CopyTo(oldButtons, 0);
            _bookmarksBar.Controls.Clear();
            foreach (var old in oldButtons) { var oldFont = old.Font; old.Dispose(); oldFont.Dispose(); }
            if (!_storage.Settings.ShowBookmarksBar) return;

            int x = 10;
            foreach (var bm in _storage.GetBookmarks())
            {
                // Falls back to the URL and then to "Link"; names over 20 characters are cut to 19
                // plus an ellipsis.
                string name = bm.Title ?? bm.Url ?? "Link";
                if (name.Length > 20) name = name.Substring(0, 19) + "…";

                var bmBtn = new Button
                {
                    Text = name,
                    FlatStyle = FlatStyle.Flat,
                    AutoSize = true,
                    Height = 22,
                    Location = new Point(x, 2),
                    ForeColor = _theme.MutedText,
                    BackColor = _theme.ToolbarBg,
                    Font = new Font("Segoe UI", 8.25f),
                    Cursor = Cursors.Hand
                };
                bmBtn.FlatAppearance.BorderSize = 0;
                bmBtn.FlatAppearance.MouseOverBackColor = _theme.HoverFill;
                // Copied into a local per iteration so each Click handler navigates to its own
                // bookmark.
                string targetUrl = bm.Url;
                bmBtn.Click += (s, e) => ActiveTab?.Navigate(targetUrl);
                _bookmarksBar.Controls.Add(bmBtn);
                x += bmBtn.PreferredSize.Width + 4;

                // Adding stops once x passes the bar width minus 80; the button that crossed the
                // line is already added. With an 800 px bar that is x greater than 720.
                if (x > _bookmarksBar.Width - 80) break;
            }
        }

        /// <summary>
        /// Builds the shield menu from the saved setting and the blocker's running count;
        /// "&amp;&amp;" shows a literal ampersand because ToolStrip treats a single &amp; as a
        /// mnemonic marker.
        /// </summary>
        private void ShowShieldMenu()
        {
            var menu = MenuHelper.Create(_theme);

            int blocked = _adBlocker.TotalBlocked;
            bool isEnabled = _storage.Settings.AdBlockEnabled;
            menu.Items.Add(isEnabled ? "Shrike Shield — Active" : "Shrike Shield — Paused").Enabled = false;
            menu.Items.Add($"Ads && trackers blocked: {blocked}").Enabled = false;
            menu.Items.Add(new ToolStripSeparator());

            var toggle = new ToolStripMenuItem("Block Ads && Trackers") { Checked = isEnabled };
            toggle.Click += (s, e) => ToggleAdBlock();
            menu.Items.Add(toggle);

            menu.Items.Add("Custom Block Rules...", null, (s, e) => OpenSettingsDialog());
            menu.Show(_shieldBtn.PointToScreen(new Point(0, _shieldBtn.Height + 4)));
        }

        /// <summary>
        /// Flips and saves the setting, pushes it into the blocker, then refreshes the shield pill
        /// through SyncNavigationState.
        /// </summary>
        private void ToggleAdBlock()
        {
            _storage.Settings.AdBlockEnabled = !_storage.Settings.AdBlockEnabled;
            _storage.SaveSettings();
            _adBlocker.Enabled = _storage.Settings.AdBlockEnabled;
            SyncNavigationState();
        }

        private void ShowExtensionsMenu()
        {
            var menu = MenuHelper.Create(_theme);

            var extensions = _extHost.GetLoadedExtensions();
            if (extensions.Count == 0)
            {
                menu.Items.Add("No user extensions loaded").Enabled = false;
            }
            else
            {
                foreach (var ext in extensions)
                {
                    var captured = ext;
                    // Ampersands in names are doubled so they show literally instead of marking a
                    // mnemonic.
                    string label = (ext.Name ?? "").Replace("&", "&&") + (ext.IsEnabled ? "" : " (disabled)");
                    var extItem = menu.Items.Add(label, null, (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(captured.PopupRelativePath))
                        {
                            string extUrl = "chrome-extension://" + captured.Id + "/" + captured.PopupRelativePath;
                            new ExtensionPopupForm(captured.Name, extUrl, _env, _theme).Show(this);
                        }
                        else
                        {
                            OpenExtensionsDialog();
                        }
                    });
                    extItem.Enabled = ext.IsEnabled;
                }
            }

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Manage Extensions && Userscripts...", null, (s, e) => OpenExtensionsDialog());
            menu.Show(_extBtn.PointToScreen(new Point(0, _extBtn.Height + 4)));
        }

        /// <summary>
        /// The callback given to the dialog re-syncs userscripts into each open tab one at a time.
        /// </summary>
        private void OpenExtensionsDialog()
        {
            using var dlg = new ExtensionsDialog(_extHost, _storage, _env, _theme, async () =>
            {
                // Synchronize userscripts into all open tabs
                foreach (var tab in _tabs)
                {
                    await tab.SyncUserscriptsAsync();
                }
            });
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Copies progress and state from the WebView2 download operation into the entry and posts
        /// each UI refresh with BeginInvoke, so those events can be handled off the UI thread.
        /// </summary>
        private void OnDownloadStarted(DownloadEntry entry)
        {
            _downloads.Add(entry);
            if (entry.Operation != null)
            {
                entry.Operation.BytesReceivedChanged += (s, e) =>
                {
                    entry.BytesReceived = entry.Operation.BytesReceived;
                    BeginInvoke((Action)RefreshDownloadsUi);
                };
                entry.Operation.StateChanged += (s, e) =>
                {
                    entry.State = entry.Operation.State;
                    BeginInvoke((Action)RefreshDownloadsUi);
                };
            }
            RefreshDownloadsUi();
        }

        /// <summary>
        /// The downloads badge counts only entries still in progress; the dialog list is refreshed
        /// only while it exists and is visible.
        /// </summary>
        private void RefreshDownloadsUi()
        {
            int inProgressCount = 0;
            foreach (var dl in _downloads)
            {
                if (dl.State == CoreWebView2DownloadState.InProgress) inProgressCount++;
            }
            _dlBtn.BadgeCount = inProgressCount;

            if (_downloadsDialog != null && !_downloadsDialog.IsDisposed && _downloadsDialog.Visible)
            {
                _downloadsDialog.RefreshList();
            }
        }

        /// <summary>
        /// Keeps one dialog over the shared _downloads list and makes a new one only after the old
        /// one is disposed.
        /// </summary>
        private void OpenDownloads()
        {
            if (_downloadsDialog == null || _downloadsDialog.IsDisposed)
            {
                _downloadsDialog = new DownloadsDialog(_downloads, _theme);
            }
            _downloadsDialog.RefreshList();
            if (!_downloadsDialog.Visible) _downloadsDialog.Show(this);
            _downloadsDialog.BringToFront();
            _downloadsDialog.Activate();
        }

        /// <summary>
        /// Shows how many tabs are asleep, a sleep-all action and the three power profiles, with
        /// the current one checked.
        /// </summary>
        private void ShowMemoryMenu()
        {
            var menu = MenuHelper.Create(_theme);

            int sleepingCount = 0;
            foreach (var t in _tabs) if (t.IsSuspended) sleepingCount++;

            menu.Items.Add($"Sleeping tabs: {sleepingCount} / {_tabs.Count}").Enabled = false;
            menu.Items.Add("Sleep All Inactive Tabs Now", null, async (s, e) => await SleepInactiveTabsAsync());
            menu.Items.Add(new ToolStripSeparator());

            foreach (var mode in new[] { "eco", "balanced", "performance" })
            {
                string prof = mode;
                // Capitalizes the first letter for the label, so "eco" shows as "Profile: Eco".
                var item = new ToolStripMenuItem($"Profile: {char.ToUpper(prof[0])}{prof.Substring(1)}")
                {
                    Checked = _storage.Settings.PowerProfile == prof
                };
                item.Click += (s, e) =>
                {
                    // Applying a profile changes and saves the settings only; tabs read it later,
                    // for example when SelectTab backgrounds a tab.
                    _storage.Settings.ApplyProfile(prof);
                    _storage.SaveSettings();
                };
                menu.Items.Add(item);
            }

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Performance Settings...", null, (s, e) => OpenSettingsDialog());
            menu.Show(_ramPill.PointToScreen(new Point(0, _ramPill.Height + 4)));
        }

        /// <summary>
        /// Builds the main menu; private-window only when a callback was given.
        /// </summary>
        private void ShowMainMenu()
        {
            var menu = MenuHelper.Create(_theme);
            menu.Items.Add("New Tab (Ctrl+T)", null, (s, e) => OpenNewTab("feather://newtab", true));
            if (_openIncognito != null)
                menu.Items.Add("New Private Window (Ctrl+Shift+N)", null, (s, e) => _openIncognito());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Bookmarks (Ctrl+Shift+B)", null, (s, e) => { using var dlg = new LibraryDialog("Bookmarks", _storage, false, _theme, u => OpenNewTab(u, true)); dlg.ShowDialog(this); });
            menu.Items.Add("History (Ctrl+H)", null, (s, e) => { using var dlg = new LibraryDialog("History", _storage, true, _theme, u => OpenNewTab(u, true)); dlg.ShowDialog(this); });
            menu.Items.Add("Downloads (Ctrl+J)", null, (s, e) => OpenDownloads());
            menu.Items.Add("Extensions && Userscripts", null, (s, e) => OpenExtensionsDialog());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Find in Page (Ctrl+F)", null, (s, e) => OpenFindBar());
            menu.Items.Add("Developer Tools (F12)", null, (s, e) => ActiveTab?.OpenDevTools());
            menu.Items.Add("Sleep Inactive Tabs", null, async (s, e) => await SleepInactiveTabsAsync());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Settings", null, (s, e) => OpenSettingsDialog());
            // Right-aligns the menu to the button by offsetting it left by the menu's preferred
            // width.
            menu.Show(_menuBtn.PointToScreen(new Point(_menuBtn.Width - menu.PreferredSize.Width, _menuBtn.Height + 4)));
        }

        /// <summary>
        /// On apply, the callback pushes the ad-block flag and custom rules into the blocker, then
        /// reapplies the theme and toolbar state.
        /// </summary>
        private void OpenSettingsDialog()
        {
            using var dlg = new SettingsDialog(_storage, _theme, () =>
            {
                _adBlocker.Enabled = _storage.Settings.AdBlockEnabled;
                _adBlocker.UpdateRules(_storage.Settings.CustomBlockRules, _storage.Settings.AdBlockWhitelist);
                ApplyTheme();
                SyncNavigationState();
            });
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Positioned before showing, so the bar appears at the host's current top-right corner.
        /// </summary>
        private void OpenFindBar()
        {
            PositionFindBar();
            _findBar.Visible = true;
            _findBar.BringToFront();
            _findInput.Focus();
            _findInput.SelectAll();
        }

        /// <summary>
        /// Stopping the find clears the page highlights; errors from a tab whose WebView is gone
        /// are ignored.
        /// </summary>
        private void CloseFindBar()
        {
            _findBar.Visible = false;
            var t = ActiveTab;
            if (t?.Core != null)
            {
                try { t.Core.Find.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Runs from TextChanged; an empty term stops the search and clears the counter. The label
        /// shows active match/total, or 0/total when nothing matched.
        /// </summary>
        private async void RunFindAsync(string term)
        {
            var t = ActiveTab;
            if (t?.Core == null) return;
            if (string.IsNullOrEmpty(term))
            {
                try { t.Core.Find.Stop(); } catch { }
                _findCountLbl.Text = "";
                return;
            }

            try
            {
                var opts = _env.CreateFindOptions();
                opts.FindTerm = term;
                opts.ShouldHighlightAllMatches = true;
                opts.SuppressDefaultFindDialog = true;
                await t.Core.Find.StartAsync(opts);
                _findCountLbl.Text = $"{(t.Core.Find.MatchCount > 0 ? t.Core.Find.ActiveMatchIndex : 0)}/{t.Core.Find.MatchCount}";
            }
            catch { }
        }

        /// <summary>
        /// Steps to the next or previous match, then rewrites the counter from the find state.
        /// </summary>
        private void FindStep(bool forward)
        {
            var t = ActiveTab;
            if (t?.Core == null) return;
            if (forward) t.Core.Find.FindNext(); else t.Core.Find.FindPrevious();
            _findCountLbl.Text = $"{(t.Core.Find.MatchCount > 0 ? t.Core.Find.ActiveMatchIndex : 0)}/{t.Core.Find.MatchCount}";
        }

        /// <summary>
        /// Suspends one at a time every tab except the active one that allows it, then refreshes
        /// the strip once.
        /// </summary>
        private async Task SleepInactiveTabsAsync()
        {
            var current = ActiveTab;
            for (int i = 0; i < _tabs.Count; i++)
            {
                var t = _tabs[i];
                if (t == current || !t.CanAutoSuspend()) continue;
                await t.SuspendAsync();
            }
            SyncTabStrip();
        }

        /// <summary>
        /// A limit of zero or less turns the sweep off. With a 300 s limit, a background tab last
        /// active six minutes ago is suspended; the active tab never is.
        /// </summary>
        private async Task SweepIdleTabsAsync()
        {
            int limitSecs = _storage.Settings.AutoSuspendSeconds;
            if (limitSecs <= 0) return;

            var now = DateTime.UtcNow;
            var current = ActiveTab;

            for (int i = 0; i < _tabs.Count; i++)
            {
                var t = _tabs[i];
                if (t == current || !t.CanAutoSuspend()) continue;
                var delta = now - t.LastActiveUtc;
                if (delta.TotalSeconds >= limitSecs)
                {
                    await t.SuspendAsync();
                }
            }
        }

        /// <summary>
        /// Samples the working set of this process and its children and shows it in whole
        /// megabytes: 524288000 bytes shows as "500 MB".
        /// </summary>
        private void UpdateMemoryPill()
        {
            long total = ProcessTreeMemory.SampleWorkingSetBytes(Process.GetCurrentProcess().Id);
            double mb = total / (1024.0 * 1024.0);
            _ramPill.SetLabel($"{mb:F0} MB");
        }

        /// <summary>
        /// Returning true marks a shortcut handled so it goes no further. Ctrl+Tab wraps forward
        /// (active 3 of 4 goes to 0) and Ctrl+Shift+Tab wraps back (0 goes to 3).
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.T)) { OpenNewTab("feather://newtab", true); return true; }
            // With no active tab the index is -1, which CloseTab ignores.
            if (keyData == (Keys.Control | Keys.W)) { CloseTab(_activeIndex); return true; }
            if (keyData == (Keys.Control | Keys.L)) { _omnibox.FocusAndSelectAll(); return true; }
            if (keyData == (Keys.Control | Keys.R) || keyData == Keys.F5) { ActiveTab?.ReloadOrStop(); return true; }
            if (keyData == (Keys.Control | Keys.F)) { OpenFindBar(); return true; }
            if (keyData == (Keys.Control | Keys.D)) { ToggleBookmarkCurrent(); return true; }
            if (keyData == (Keys.Control | Keys.H)) { using var dlg = new LibraryDialog("History", _storage, true, _theme, u => OpenNewTab(u, true)); dlg.ShowDialog(this); return true; }
            if (keyData == (Keys.Control | Keys.J)) { OpenDownloads(); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.B)) { using var dlg = new LibraryDialog("Bookmarks", _storage, false, _theme, u => OpenNewTab(u, true)); dlg.ShowDialog(this); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.N)) { _openIncognito?.Invoke(); return true; }
            if (keyData == Keys.F12 || keyData == (Keys.Control | Keys.Shift | Keys.I)) { ActiveTab?.OpenDevTools(); return true; }
            if (keyData == (Keys.Control | Keys.Oemplus)) { ActiveTab?.AdjustZoom(0.1); return true; }
            if (keyData == (Keys.Control | Keys.OemMinus)) { ActiveTab?.AdjustZoom(-0.1); return true; }
            if (keyData == (Keys.Control | Keys.D0)) { ActiveTab?.ResetZoom(); return true; }
            if (keyData == (Keys.Control | Keys.Tab)) { if (_tabs.Count > 1) SelectTab((_activeIndex + 1) % _tabs.Count); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.Tab)) { if (_tabs.Count > 1) SelectTab((_activeIndex - 1 + _tabs.Count) % _tabs.Count); return true; }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The timers stop before the tabs are disposed, so no tick touches a disposed tab.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _monitorTimer.Stop();
            _suspendTimer.Stop();
            foreach (var t in _tabs) t.Dispose();
            _tabs.Clear();
            base.OnFormClosed(e);
        }
    }
}
