/*
 * Three themed WinForms dialogs are built entirely in their constructors: a searchable history or
 * bookmark list, a downloads list with folder, pause/resume and cancel actions, and a settings
 * editor. Each styles itself through DialogTheme with the given ThemePalette. LibraryDialog and
 * SettingsDialog report back through callbacks, openUrl and onSaved. DownloadsDialog reads a
 * List<DownloadEntry> owned by the caller and offers RefreshList to redraw it after entries
 * change. SettingsDialog writes its values into the storage.Settings object and persists them only
 * when Save is clicked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FeatherBrowser
{
    public sealed class LibraryDialog : Form
    {
        /// <summary>
        /// isHistory chooses both the data source and what the action button does: in history mode
        /// it clears everything, and in bookmark mode it deletes the selected entry. A double-click
        /// calls openUrl with the row's URL and then closes the dialog.
        /// </summary>
        public LibraryDialog(string title, BrowserStorage storage, bool isHistory, ThemePalette theme, Action<string> openUrl)
        {
            Text = title;
            Size = new Size(660, 440);
            DialogTheme.StyleForm(this, theme);

            var actions = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 8, 10, 6) };
            var searchBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            var clearBtn = DialogTheme.MakeButton(isHistory ? "Clear History" : "Delete Selected", theme, false);
            clearBtn.Dock = DockStyle.Right;
            // The Fill box is added before the right-docked button. WinForms docks later-added
            // controls first, so the button takes the right edge and the box fills the remaining
            // space.
            actions.Controls.Add(searchBox);
            actions.Controls.Add(clearBtn);

            var list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.None
            };
            list.Columns.Add("Title", 240);
            list.Columns.Add("URL", 380);
            DialogTheme.StyleDarkListView(list, theme);

            // The same ordering applies here: the top action strip is laid out first, and the list
            // fills the rest of the form.
            Controls.Add(list);
            Controls.Add(actions);

            // This rebuilds every row from storage on each call. Filtering is a case-insensitive
            // substring match on title or URL, and an empty query shows everything. For example,
            // the query "wiki" keeps an entry whose title contains "Wikipedia" even if its URL has
            // no match.
            Action reload = () =>
            {
                string q = (searchBox.Text ?? "").Trim();
                list.Items.Clear();
                if (isHistory)
                {
                    foreach (var h in storage.GetHistory())
                    {
                        if (!string.IsNullOrEmpty(q) &&
                            (h.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 &&
                            (h.Url ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // When the title is null, the URL is shown in the title column. The Tag
                        // holds the URL that the double-click and delete handlers read back.
                        var item = new ListViewItem(h.Title ?? h.Url);
                        item.SubItems.Add(h.Url);
                        item.Tag = h.Url;
                        list.Items.Add(item);
                    }
                }
                else
                {
                    foreach (var b in storage.GetBookmarks())
                    {
                        if (!string.IsNullOrEmpty(q) &&
                            (b.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 &&
                            (b.Url ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var item = new ListViewItem(b.Title ?? b.Url);
                        item.SubItems.Add(b.Url);
                        item.Tag = b.Url;
                        list.Items.Add(item);
                    }
                }
            };

            searchBox.TextChanged += (s, e) => reload();
            list.DoubleClick += (s, e) =>
            {
                if (list.SelectedItems.Count > 0)
                {
                    var url = list.SelectedItems[0].Tag as string;
                    if (!string.IsNullOrEmpty(url))
                    {
                        openUrl(url);
                        Close();
                    }
                }
            };
            // In history mode, everything is cleared whatever is selected. In bookmark mode, only
            // the first selected row is removed, by URL. With nothing selected, the list simply
            // reloads.
            clearBtn.Click += (s, e) =>
            {
                if (isHistory) storage.ClearHistory();
                else if (list.SelectedItems.Count > 0)
                {
                    var url = list.SelectedItems[0].Tag as string;
                    if (!string.IsNullOrEmpty(url)) storage.RemoveBookmark(url);
                }
                reload();
            };
            // This fills the list once before the dialog is shown; after that, only typing or the
            // action button triggers a reload.
            reload();
        }
    }

    /// <summary>
    /// This is a mutable record for one download. This dialog only reads the progress and state
    /// fields, so something else must update them. If Operation is null, pause, resume and cancel
    /// do nothing for that entry.
    /// </summary>
    public sealed class DownloadEntry
    {
        public string FileName;
        public string FullPath;
        public long BytesReceived;
        public long TotalBytes;
        public CoreWebView2DownloadState State;
        public CoreWebView2DownloadOperation Operation;
    }

    public sealed class DownloadsDialog : Form
    {
        /// <summary>
        /// This is the caller's list itself, not a copy, so RefreshList always shows the entries as
        /// they currently stand.
        /// </summary>
        private readonly List<DownloadEntry> _entries;
        private readonly ListView _list;

        public DownloadsDialog(List<DownloadEntry> entries, ThemePalette theme)
        {
            _entries = entries;
            Text = "Downloads";
            Size = new Size(600, 360);
            DialogTheme.StyleForm(this, theme);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 8) };
            var folderBtn = DialogTheme.MakeButton("Open Downloads Folder", theme, true);
            var toggleBtn = DialogTheme.MakeButton("Pause / Resume", theme, false);
            var cancelBtn = DialogTheme.MakeButton("Cancel", theme, false);
            actions.Controls.AddRange(new Control[] { folderBtn, toggleBtn, cancelBtn });

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.None
            };
            _list.Columns.Add("File", 240);
            _list.Columns.Add("Progress", 140);
            _list.Columns.Add("Status", 180);
            DialogTheme.StyleDarkListView(_list, theme);

            Controls.Add(_list);
            Controls.Add(actions);

            folderBtn.Click += (s, e) =>
            {
                // The default target is the Downloads folder under the user profile. If the
                // selected entry has a FullPath, its containing directory is opened instead. If
                // the directory does not exist, nothing is opened.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (_list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is DownloadEntry sel && !string.IsNullOrEmpty(sel.FullPath))
                    root = Path.GetDirectoryName(sel.FullPath);
                if (Directory.Exists(root))
                    Process.Start("explorer.exe", root);
            };
            toggleBtn.Click += (s, e) =>
            {
                if (_list.SelectedItems.Count == 0) return;
                var d = _list.SelectedItems[0].Tag as DownloadEntry;
                if (d?.Operation == null) return;
                // If CanResume is true, the download is resumed; otherwise Pause is called. One
                // button therefore covers both directions.
                if (d.Operation.CanResume) d.Operation.Resume();
                else d.Operation.Pause();
                RefreshList();
            };
            cancelBtn.Click += (s, e) =>
            {
                if (_list.SelectedItems.Count == 0) return;
                var d = _list.SelectedItems[0].Tag as DownloadEntry;
                // The list is redrawn from the entry fields, which this handler does not change
                // itself.
                if (d?.Operation != null) d.Operation.Cancel();
                RefreshList();
            };
            RefreshList();
        }

        public void RefreshList()
        {
            // The selected entry is remembered by reference so the same download can be reselected
            // after the rows are rebuilt.
            var selected = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag : null;
            _list.Items.Clear();
            // The placeholder row has no Tag. The toggle and cancel handlers therefore return
            // early, and the folder button falls back to the default Downloads folder.
            if (_entries.Count == 0)
            {
                var empty = new ListViewItem("No downloads yet");
                empty.SubItems.Add("--");
                empty.SubItems.Add("Ready");
                _list.Items.Add(empty);
                return;
            }
            // The loop walks backwards, so entries later in the list appear at the top.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var e = _entries[i];
                string name = e.FileName ?? "Download";
                // 1048576 is 1024 × 1024. For example, 5,242,880 bytes shows as "5.0". When
                // TotalBytes is zero or less, only the received amount is shown, such as "5.0 MB".
                double mb = e.BytesReceived / 1048576.0;
                double totalMb = e.TotalBytes / 1048576.0;
                var item = new ListViewItem(name);
                string progress = e.TotalBytes > 0
                    ? ($"{mb:F1} / {totalMb:F1} MB")
                    : $"{mb:F1} MB";
                item.SubItems.Add(progress);
                item.SubItems.Add(e.State.ToString());
                item.Tag = e;
                // Selection is restored only on the row whose Tag is the same object as before the
                // rebuild.
                _list.Items.Add(item).Selected = e == selected;
            }
        }
    }

    public sealed class SettingsDialog : Form
    {
        /// <summary>
        /// The controls start from the current storage.Settings values. Nothing is written back
        /// until Save; Cancel just closes the form.
        /// </summary>
        public SettingsDialog(BrowserStorage storage, ThemePalette theme, Action onSaved)
        {
            Text = "Settings";
            Size = new Size(520, 440);
            DialogTheme.StyleForm(this, theme);
            var cfg = storage.Settings;
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16), AutoScroll = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            var profileCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Fill,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text
            };
            profileCombo.Items.AddRange(new object[] { "eco", "balanced", "performance" });
            // If the stored profile is not one of the three items, the combo has no selection, and
            // Save falls back to "eco".
            profileCombo.SelectedItem = cfg.PowerProfile;
            // The value is clamped to 0–3600 because assigning a NumericUpDown Value outside its
            // Minimum and Maximum throws.
            var suspendNum = new NumericUpDown { Minimum = 0, Maximum = 3600, Value = Math.Min(3600, Math.Max(0, cfg.AutoSuspendSeconds)), Dock = DockStyle.Fill, BackColor = theme.OmniboxBg, ForeColor = theme.Text, BorderStyle = BorderStyle.FixedSingle };
            var searchCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Fill,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text
            };
            foreach (var e in BrowserStorage.SearchEngines) searchCombo.Items.Add(e.Key);
            // As with the profile, an engine key that is not in the list leaves the combo empty,
            // and Save falls back to "duckduckgo".
            searchCombo.SelectedItem = cfg.SearchEngine;
            var homeBox = new TextBox { Text = cfg.Homepage, Dock = DockStyle.Fill, BackColor = theme.OmniboxBg, ForeColor = theme.Text, BorderStyle = BorderStyle.FixedSingle };
            var darkChk = new CheckBox { Text = "Dark Theme", Checked = cfg.DarkTheme, AutoSize = true };
            var bmChk = new CheckBox { Text = "Show Bookmarks Bar", Checked = cfg.ShowBookmarksBar, AutoSize = true };
            // "&&" displays a single literal ampersand, because a lone & would mark a keyboard
            // mnemonic.
            var adChk = new CheckBox { Text = "Built-in Ad && Tracker Blocker", Checked = cfg.AdBlockEnabled, AutoSize = true };
            var trackChk = new CheckBox { Text = "Edge Tracking Prevention", Checked = cfg.TrackingPrevention, AutoSize = true };
            var gpuChk = new CheckBox { Text = "Hardware GPU Acceleration (restart)", Checked = cfg.HardwareAcceleration, AutoSize = true };
            var rulesBox = new TextBox
            {
                Text = string.Join(Environment.NewLine, cfg.CustomBlockRules),
                Multiline = true,
                Height = 68,
                Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical,
                BackColor = theme.OmniboxBg,
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Choosing a profile overwrites the sleep seconds: eco gives 45, balanced gives 180,
            // and anything else gives 0. The handler is attached after SelectedItem was set at
            // load, so opening the dialog keeps the stored seconds.
            profileCombo.SelectedIndexChanged += (s, e) =>
            {
                string p = Convert.ToString(profileCombo.SelectedItem);
                if (p == "eco") suspendNum.Value = 45m;
                else if (p == "balanced") suspendNum.Value = 180m;
                else suspendNum.Value = 0m;
            };

            int row = 0;
            // Each call adds an auto-sized row with the label in column 0 and the control in
            // column 1, then advances the captured row counter. Checkboxes pass an empty label so
            // they line up in the second column.
            Action<string, Control> add = (lbl, ctrl) =>
            {
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var l = new Label { Text = lbl, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 6, 0, 6) };
                grid.Controls.Add(l, 0, row);
                grid.Controls.Add(ctrl, 1, row);
                row++;
            };
            add("Power Profile:", profileCombo);
            add("Auto-Sleep Inactive Tabs (sec):", suspendNum);
            add("Search Engine:", searchCombo);
            add("Homepage:", homeBox);
            add("", darkChk);
            add("", bmChk);
            add("", adChk);
            add("", trackChk);
            add("", gpuChk);
            add("Custom Block Rules:", rulesBox);

            var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8) };
            var saveBtn = DialogTheme.MakeButton("Save", theme, true);
            var cancelBtn = DialogTheme.MakeButton("Cancel", theme, false);
            // Because the flow is RightToLeft, Save ends up rightmost with Cancel to its left.
            buttonRow.Controls.AddRange(new Control[] { saveBtn, cancelBtn });

            Controls.Add(grid);
            Controls.Add(buttonRow);

            cancelBtn.Click += (s, e) => Close();
            saveBtn.Click += (s, e) =>
            {
                // Empty selections fall back to defaults, so the settings never hold a null
                // profile or search engine.
                cfg.PowerProfile = profileCombo.SelectedItem?.ToString() ?? "eco";
                cfg.AutoSuspendSeconds = (int)suspendNum.Value;
                cfg.SearchEngine = searchCombo.SelectedItem?.ToString() ?? "duckduckgo";
                // A blank or whitespace-only homepage is stored as the new-tab page. Any other
                // text is trimmed first.
                cfg.Homepage = string.IsNullOrWhiteSpace(homeBox.Text) ? "feather://newtab" : homeBox.Text.Trim();
                cfg.DarkTheme = darkChk.Checked;
                cfg.ShowBookmarksBar = bmChk.Checked;
                cfg.AdBlockEnabled = adChk.Checked;
                cfg.TrackingPrevention = trackChk.Checked;
                cfg.HardwareAcceleration = gpuChk.Checked;
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries means CRLF pairs and
                // blank lines produce no empty rules. Lines are not trimmed, though, so a line of
                // spaces is kept as a rule.
                cfg.CustomBlockRules = new List<string>(rulesBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                // The settings are persisted before onSaved runs, so the callback sees them
                // already saved, and the form closes last.
                storage.SaveSettings();
                onSaved?.Invoke();
                Close();
            };
        }
    }
}
