/*
 * Builds a window with two switchable pages, one for browser extensions managed by the extension
 * host and one for userscripts and CSS snippets held in storage. Extension actions call the host
 * and do not touch the list directly. The extension list is rebuilt when the host raises
 * ExtensionsChanged, and that subscription is dropped when the form closes. Each userscript action
 * loads the full list from storage, changes it, saves it back, rebuilds the view and then fires
 * the change callback. Userscript rows are matched to stored entries only by their position.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FeatherBrowser
{
    public sealed class ExtensionsDialog : Form
    {
        private readonly ExtensionHost _extHost;
        private readonly BrowserStorage _storage;
        private readonly Microsoft.Web.WebView2.Core.CoreWebView2Environment _env;
        private readonly ThemePalette _theme;
        /// <summary>
        /// Called after each saved userscript change. It may be null, since every call uses
        /// ?.Invoke.
        /// </summary>
        private readonly Action _userscriptsChanged;

        private readonly ListView _extList;
        /// <summary>
        /// Rows in this list carry no Tag. A row's index is its only link to the stored userscript
        /// list.
        /// </summary>
        private readonly ListView _usList;

        public ExtensionsDialog(
            ExtensionHost extHost,
            BrowserStorage storage,
            Microsoft.Web.WebView2.Core.CoreWebView2Environment env,
            ThemePalette theme,
            Action userscriptsChanged)
        {

            _extHost = extHost;
            _storage = storage;
            _env = env;
            _theme = theme;
            _userscriptsChanged = userscriptsChanged;

            Text = "Extensions & Userscripts";
            Size = new Size(700, 480);
            DialogTheme.StyleForm(this, theme);

            // A strip of two buttons stands in for tabs. selectExtTab swaps which page is visible
            // and how each button is coloured.
            var tabs = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(10, 8, 10, 6),
                BackColor = theme.StripBg
            };
            var extTabBtn = DialogTheme.MakeButton("Chrome Extensions", theme, true);
            // In button text a single & marks a mnemonic, so && is needed to show a literal
            // ampersand.
            var usTabBtn = DialogTheme.MakeButton("Userscripts && CSS", theme, false);
            tabs.Controls.AddRange(new Control[] { extTabBtn, usTabBtn });

            var contentHost = new Panel { Dock = DockStyle.Fill, BackColor = theme.ToolbarBg };

            var extPage = new Panel { Dock = DockStyle.Fill, BackColor = theme.ToolbarBg, ForeColor = theme.Text, Padding = new Padding(12) };

            var extCtl = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, FlowDirection = FlowDirection.LeftToRight };
            var loadUnpacked = DialogTheme.MakeButton("Load Unpacked...", theme, true);
            var installZip = DialogTheme.MakeButton("Install .zip...", theme, false);
            var toggleBtn = DialogTheme.MakeButton("Enable / Disable", theme, false);
            var popupBtn = DialogTheme.MakeButton("Open Popup", theme, false);
            var removeBtn = DialogTheme.MakeButton("Remove", theme, false);
            extCtl.Controls.AddRange(new Control[] { loadUnpacked, installZip, toggleBtn, popupBtn, removeBtn });

            _extList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.None
            };
            _extList.Columns.Add("Extension", 190);
            _extList.Columns.Add("Status", 80);
            _extList.Columns.Add("ID", 220);
            _extList.Columns.Add("Path", 180);
            DialogTheme.StyleDarkListView(_extList, theme);
            extPage.Controls.Add(_extList);
            // WinForms docks the last-added control first, so the Top button bar claims its strip
            // and the Fill list takes the rest. Adding them in the reverse order would put the
            // list underneath the bar.
            extPage.Controls.Add(extCtl);

            // Starts hidden because the extensions page is the default, matching extTabBtn being
            // created in its highlighted style.
            var usPage = new Panel { Dock = DockStyle.Fill, BackColor = theme.ToolbarBg, ForeColor = theme.Text, Padding = new Padding(12), Visible = false };

            var usCtl = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42 };
            var toggleUs = DialogTheme.MakeButton("Toggle Enabled", theme, false);
            var delUs = DialogTheme.MakeButton("Delete Selected", theme, false);
            usCtl.Controls.AddRange(new Control[] { toggleUs, delUs });

            _usList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.None
            };
            _usList.Columns.Add("Name", 220);
            _usList.Columns.Add("Type", 65);
            _usList.Columns.Add("Match", 120);
            _usList.Columns.Add("Status", 80);
            DialogTheme.StyleDarkListView(_usList, theme);

            var addPanel = new Panel { Dock = DockStyle.Bottom, Height = 135, Padding = new Padding(0, 8, 0, 0) };
            var nameBox = new TextBox { Location = new Point(0, 8), Width = 200, BackColor = theme.OmniboxBg, ForeColor = theme.Text, BorderStyle = BorderStyle.FixedSingle };
            // Defaults to "*". A blank match is also saved as "*" when a script is added.
            var matchBox = new TextBox { Location = new Point(208, 8), Width = 140, Text = "*", BackColor = theme.OmniboxBg, ForeColor = theme.Text, BorderStyle = BorderStyle.FixedSingle };
            var typeCombo = new ComboBox
            {
                Location = new Point(356, 8),
                Width = 120,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text
            };
            // The order matters: addBtn treats SelectedIndex 0 as CSS and any other index as
            // JavaScript.
            typeCombo.Items.AddRange(new object[] { "CSS", "JavaScript" });
            typeCombo.SelectedIndex = 0;
            var addBtn = DialogTheme.MakeButton("Add Script", theme, true);
            addBtn.Location = new Point(486, 5);
            var codeBox = new TextBox
            {
                Location = new Point(0, 38),
                Width = 655,
                Height = 88,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9)
            };
            addPanel.Controls.AddRange(new Control[] { nameBox, matchBox, typeCombo, addBtn, codeBox });

            // Same docking order as the extensions page: the Fill list is added first, then the
            // Top and Bottom panels, so the list gets only the space between them.
            usPage.Controls.Add(_usList);
            usPage.Controls.Add(usCtl);
            usPage.Controls.Add(addPanel);

            contentHost.Controls.Add(extPage);
            contentHost.Controls.Add(usPage);

            // contentHost (Fill) is added before tabs (Top) for the same docking reason.
            Controls.Add(contentHost);
            Controls.Add(tabs);

            Action<bool> selectExtTab = (isExt) =>
            {
                extPage.Visible = isExt;
                usPage.Visible = !isExt;
                extTabBtn.BackColor = isExt ? theme.Accent : theme.OmniboxBg;
                // The active tab gets the accent background, with near-black text on a dark theme
                // and white text on a light one. The inactive tab reverts to the normal colours.
                extTabBtn.ForeColor = isExt ? (theme.IsDark ? Color.FromArgb(20, 22, 26) : Color.White) : theme.Text;
                extTabBtn.FlatAppearance.BorderColor = isExt ? theme.Accent : theme.Border;
                usTabBtn.BackColor = !isExt ? theme.Accent : theme.OmniboxBg;
                usTabBtn.ForeColor = !isExt ? (theme.IsDark ? Color.FromArgb(20, 22, 26) : Color.White) : theme.Text;
                usTabBtn.FlatAppearance.BorderColor = !isExt ? theme.Accent : theme.Border;
            };

            extTabBtn.Click += (s, e) => selectExtTab(true);
            usTabBtn.Click += (s, e) => selectExtTab(false);

            // Async void handler. Install errors are caught and shown, and the list is not rebuilt
            // here; it updates only through OnExtsChanged when the host raises ExtensionsChanged.
            loadUnpacked.Click += async (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog
                {
                    Description = "Select unpacked Chrome extension folder (containing manifest.json)"
                })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        try
                        {
                            await _extHost.InstallFromPathAsync(dlg.SelectedPath);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, ex.Message, "Extension Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            };

            installZip.Click += async (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = "Extension Archive (*.zip)|*.zip" })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        try
                        {
                            // Uses the same host method as the folder case, here given the .zip
                            // file path.
                            await _extHost.InstallFromPathAsync(dlg.FileName);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, ex.Message, "Extension Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            };

            toggleBtn.Click += async (s, e) =>
            {
                if (_extList.SelectedItems.Count == 0) return;
                // The Tag is set in RefreshExtensions. The as-cast yields null for anything else,
                // and a null Tag is ignored.
                var ext = _extList.SelectedItems[0].Tag as LoadedExtensionInfo;
                if (ext != null)
                {
                    // IsEnabled comes from the snapshot stored in the Tag at the last refresh, so
                    // the toggle flips that recorded state.
                    await _extHost.SetEnabledAsync(ext, !ext.IsEnabled);
                }
            };

            popupBtn.Click += (s, e) =>
            {
                if (_extList.SelectedItems.Count == 0) return;
                var ext = _extList.SelectedItems[0].Tag as LoadedExtensionInfo;
                // A null Tag also gets the no-popup message.
                if (ext == null || string.IsNullOrEmpty(ext.PopupRelativePath))
                {
                    MessageBox.Show(this, "This extension does not declare a popup page.", "No Popup");
                    return;
                }
                var url = "chrome-extension://" + ext.Id + "/" + ext.PopupRelativePath;
                var popup = new ExtensionPopupForm(ext.Name, url, _env, _theme);
                // Shown modeless and owned by this dialog, so several popups can be open at once.
                popup.Show(this);
            };

            removeBtn.Click += async (s, e) =>
            {
                if (_extList.SelectedItems.Count == 0) return;
                var ext = _extList.SelectedItems[0].Tag as LoadedExtensionInfo;
                if (ext != null)
                {
                    await _extHost.RemoveAsync(ext);
                }
            };

            toggleUs.Click += (s, e) =>
            {
                if (_usList.SelectedItems.Count == 0) return;
                // RefreshUserscripts builds rows in storage order, so row i maps to scripts[i]
                // only if storage has not changed since the last refresh. The bounds check only
                // guards against the stored list having shrunk.
                int idx = _usList.SelectedIndices[0];
                var scripts = _storage.GetUserscripts();
                if (idx >= 0 && idx < scripts.Count)
                {
                    scripts[idx].Enabled = !scripts[idx].Enabled;
                    // The whole list is written back, then the view is rebuilt, then listeners are
                    // told. The callback therefore runs after the change is saved.
                    _storage.SaveUserscripts(scripts);
                    RefreshUserscripts();
                    _userscriptsChanged?.Invoke();
                }
            };

            delUs.Click += (s, e) =>
            {
                if (_usList.SelectedItems.Count == 0) return;
                int idx = _usList.SelectedIndices[0];
                var scripts = _storage.GetUserscripts();
                if (idx >= 0 && idx < scripts.Count)
                {
                    // Deletes at once, with no confirmation, and the later entries shift down by
                    // one index.
                    scripts.RemoveAt(idx);
                    _storage.SaveUserscripts(scripts);
                    RefreshUserscripts();
                    _userscriptsChanged?.Invoke();
                }
            };

            addBtn.Click += (s, e) =>
            {
                // Name and code are required, and if either is blank the click does nothing with
                // no message. A match pattern is not required.
                if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(codeBox.Text)) return;
                var scripts = _storage.GetUserscripts();
                scripts.Add(new UserscriptItem
                {
                    Id = "user-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    Name = nameBox.Text.Trim(),
                    Match = string.IsNullOrWhiteSpace(matchBox.Text) ? "*" : matchBox.Text.Trim(),
                    IsCss = typeCombo.SelectedIndex == 0,
                    Enabled = true,
                    Code = codeBox.Text
                });
                _storage.SaveUserscripts(scripts);
                // Only the name and code are cleared; the match text and type choice carry over to
                // the next entry.
                nameBox.Clear();
                codeBox.Clear();
                RefreshUserscripts();
                _userscriptsChanged?.Invoke();
            };

            _extHost.ExtensionsChanged += OnExtsChanged;
            // Unsubscribing on close stops the host from calling back into a closed form.
            FormClosed += (s, e) => _extHost.ExtensionsChanged -= OnExtsChanged;

            // Fills both lists once at startup. After that they change only through the handlers
            // above.
            RefreshExtensions();
            RefreshUserscripts();
        }

        /// <summary>
        /// The host may raise this from any thread. The IsDisposed check skips closed forms, and
        /// BeginInvoke queues the rebuild on the UI thread without blocking the caller.
        /// </summary>
        private void OnExtsChanged()
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(RefreshExtensions));
        }

        private void RefreshExtensions()
        {
            // Clearing and rebuilding drops any current selection.
            _extList.Items.Clear();
            foreach (var ext in _extHost.GetLoadedExtensions())
            {
                // Falls back to the Id when an extension has no name.
                var item = new ListViewItem(ext.Name ?? ext.Id);
                item.SubItems.Add(ext.IsEnabled ? "Enabled" : "Disabled");
                item.SubItems.Add(ext.Id);
                item.SubItems.Add(ext.Path);
                // Toggle, popup and remove all read the extension object from this Tag.
                item.Tag = ext;
                _extList.Items.Add(item);
            }
        }

        private void RefreshUserscripts()
        {
            _usList.Items.Clear();
            // Rows are added in storage order with no Tag. The toggle and delete handlers depend
            // on this ordering.
            foreach (var s in _storage.GetUserscripts())
            {
                var item = new ListViewItem(s.Name);
                item.SubItems.Add(s.IsCss ? "CSS" : "JS");
                // A null Match is displayed as "*", the same default used when adding a script.
                item.SubItems.Add(s.Match ?? "*");
                item.SubItems.Add(s.Enabled ? "Enabled" : "Disabled");
                _usList.Items.Add(item);
            }
        }
    }
}
