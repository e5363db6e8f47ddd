using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace FeatherBrowser.Tests
{
    // One test a job, from the program's start (Program.CreateMainWindowAsync) on the WebView2 stand-in.
    public sealed class JobTests : IDisposable
    {
        private readonly TempDir _data = new TempDir();
        private readonly TestSite _site = new TestSite();

        public void Dispose()
        {
            // Copies the list first, because disposing a form removes it from
            // Application.OpenForms while it is being walked. Dialogs and private windows a test
            // leaves open are closed here too, before the site and the data folder go.
            foreach (var form in Application.OpenForms.OfType<Form>().ToList()) form.Dispose();
            _site.Dispose();
            _data.Dispose();
        }

        /// <summary>
        /// Reads a new BrowserStorage from disk on each use, so assertions check what was saved,
        /// not the window's copy in memory.
        /// </summary>
        private BrowserStorage Saved => new BrowserStorage(_data.Path);

        /// <summary>
        /// Marks the first run as done so the window starts on the new tab page. The callback seeds
        /// settings, which are saved before start because the window reads them when it opens.
        /// </summary>
        private BrowserForm Open(Action<BrowserSettings> settings = null)
        {
            var storage = new BrowserStorage(_data.Path);
            storage.Settings.FirstRunCompleted = true;
            settings?.Invoke(storage.Settings);
            storage.SaveSettings();
            return Ui.Start(_data.Path);
        }

        [Fact]
        public void SetupPageSavesChoicesOpensExtensionsAndStartBrowsingShowsTheNewTabPage()
        {
            // Starts without Open, so FirstRunCompleted stays false and the setup page comes up.
            var form = Ui.Start(_data.Path);
            Ui.PageSays(form, "{\"action\":\"set_opt\",\"key\":\"theme\",\"value\":\"light\"}");
            Assert.False(Saved.Settings.DarkTheme);
            Assert.Equal(ThemePalette.Create(false, false).ToolbarBg, form.BackColor);

            var opened = false;
            // The handler is registered before the action that shows the dialog, and it closes the
            // dialog so the test can go on.
            Ui.WhenShown<ExtensionsDialog>(d => { opened = true; d.Close(); });
            Ui.PageSays(form, "{\"action\":\"open_extensions\"}");
            Ui.Pump(() => opened);

            Ui.PageSays(form, "{\"action\":\"finish_setup\"}");
            Ui.Pump(() => Ui.Title(form) == "New Tab");
            Assert.True(Saved.Settings.FirstRunCompleted);
        }

        [Fact]
        public void OmniboxLoadsTheUrlShowsItsTitleAndRecordsHistory()
        {
            var form = Open();
            Ui.Load(form, _site.Url + "one", "Page One");
            Assert.StartsWith("Page One", form.Text);
            // Exactly one entry: the new tab page shown before it is not recorded.
            Assert.Equal(_site.Url + "one", Saved.GetHistory().Single().Url);
        }

        [Fact]
        public void BackForwardReloadStopAndHome()
        {
            var form = Open();
            Ui.Load(form, _site.Url + "two", "Page Two");
            Ui.Click(Ui.Button(form, VectorIconKind.Back));
            Ui.Pump(() => Ui.Title(form) == "New Tab");
            Assert.Equal("feather://newtab", Ui.Find<PillOmnibox>(form).Single().Controls.OfType<TextBox>().Single().Text);
            // Sent while the new tab page is showing. Page messages from an ordinary site are
            // ignored, as PageMessageRuleTests checks.
            Ui.PageSays(form, "{\"action\":\"add_bookmark\",\"title\":\"Two\",\"url\":\"" + _site.Url + "two\"}");
            Assert.Equal(_site.Url + "two", Saved.GetBookmarks().Single().Url);

            Ui.Load(form, _site.Url + "one", "Page One");
            Ui.Load(form, _site.Url + "two", "Page Two");
            Ui.Click(Ui.Button(form, VectorIconKind.Back));
            Ui.Pump(() => Ui.Title(form) == "Page One");
            Ui.Click(Ui.Button(form, VectorIconKind.Forward));
            Ui.Pump(() => Ui.Title(form) == "Page Two");

            // Counting server hits for /two proves the reload asked the site again.
            var before = _site.Requests.Count(r => r == "/two");
            Ui.Click(Ui.Button(form, VectorIconKind.Reload));
            Ui.Pump(() => _site.Requests.Count(r => r == "/two") > before);

            Ui.Click(Ui.Button(form, VectorIconKind.Home));
            Ui.Pump(() => Ui.Title(form) == "New Tab");

            // The wait and the title check show the stopped load never replaced the new tab page.
            Ui.Submit(form, _site.Url + "slow");
            Ui.Pump(() => Ui.Find<VectorIconButton>(form).Any(b => b.IconKind == VectorIconKind.Stop));
            Ui.Click(Ui.Button(form, VectorIconKind.Stop));
            Ui.Pump(() => Ui.Find<VectorIconButton>(form).Any(b => b.IconKind == VectorIconKind.Reload));
            var waited = DateTime.UtcNow;
            Ui.Pump(() => DateTime.UtcNow - waited > TimeSpan.FromSeconds(2.5));
            Assert.Equal("New Tab", Ui.Title(form));
        }

        [Fact]
        public void TabsOpenSwitchMoveCloseAndTheirContextMenu()
        {
            var form = Open();
            var strip = Ui.Find<TabStrip>(form).Single();
            Ui.Load(form, _site.Url + "one", "Page One");
            // These strip points depend on the tab layout. If tab widths or buttons move, each
            // point here must move with them.
            Ui.Mouse(strip, "OnMouseUp", 246, 24);
            Ui.Pump(() => Ui.Views(form).Count == 2 && Ui.Title(form) == "New Tab");
            // Two tabs, so Ctrl+Tab wraps from the new tab to Page One, and Ctrl+Shift+Tab goes
            // back.
            Ui.Press(form, Keys.Control | Keys.Tab);
            Assert.Equal("Page One", Ui.Title(form));
            Ui.Press(form, Keys.Control | Keys.Shift | Keys.Tab);
            Assert.Equal("New Tab", Ui.Title(form));

            Ui.Mouse(strip, "OnMouseDown", 288, 20);
            Ui.Mouse(strip, "OnMouseMove", 60, 20);
            Ui.Mouse(strip, "OnMouseUp", 60, 20);
            Ui.Mouse(strip, "OnMouseDown", 211, 23);
            // After the drag and this mouse-down only Page One is left.
            Assert.Equal("Page One", Ui.Title(form));
            Assert.Single(Ui.Views(form));

            Ui.Mouse(strip, "OnMouseDown", 60, 20, MouseButtons.Right);
            Ui.ChooseFromMenu("Mute Tab");
            Assert.True(Ui.ActiveView(form).CoreWebView2.IsMuted);
            Ui.Mouse(strip, "OnMouseDown", 60, 20, MouseButtons.Right);
            Ui.ChooseFromMenu("Duplicate");
            Ui.Pump(() => Ui.Views(form).Count == 2 && Ui.Title(form) == "Page One");

            // Three tabs closed with three Ctrl+W leave one new tab, not a closed window.
            Ui.Press(form, Keys.Control | Keys.T);
            Ui.Pump(() => Ui.Views(form).Count == 3);
            Ui.Press(form, Keys.Control | Keys.W);
            Ui.Press(form, Keys.Control | Keys.W);
            Ui.Press(form, Keys.Control | Keys.W);
            Ui.Pump(() => Ui.Views(form).Count == 1 && Ui.Title(form) == "New Tab");
        }

        [Fact]
        public void WindowMovesByTheStripResizesAtTheEdgesAndClosesFromTheStrip()
        {
            var form = Open();
            var strip = Ui.Find<TabStrip>(form).Single();
            var start = form.Location;
            // The cursor and the event point both move by 30, 20, so the expected location holds
            // whichever one the strip follows.
            Cursor.Position = new Point(500, 300);
            Ui.Mouse(strip, "OnMouseDown", 700, 20);
            Cursor.Position = new Point(530, 320);
            Ui.Mouse(strip, "OnMouseMove", 730, 40);
            Ui.Mouse(strip, "OnMouseUp", 730, 40);
            Assert.Equal(new Point(start.X + 30, start.Y + 20), form.Location);

            // WM_NCHITTEST (0x0084) at 2 px inside the left edge. lParam packs the screen point as
            // y << 16 | x, and WndProc is protected, so it is called by reflection. A result of 10
            // is HTLEFT, the left resize border.
            var edge = form.PointToScreen(new Point(2, 300));
            var hit = new object[] { Message.Create(form.Handle, 0x0084, IntPtr.Zero, (IntPtr)((edge.Y << 16) | edge.X)) };
            typeof(Form).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, hit);
            Assert.Equal((IntPtr)10, ((Message)hit[0]).Result);

            // Near the strip's right end; a mouse-up there closes the window.
            Ui.Mouse(strip, "OnMouseUp", strip.Width - 23, 16);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void BookmarksToggleFromStarAndKeyShowOnTheBarAndTheDialogFiltersAndDeletes()
        {
            // A corrupt bookmarks file must survive start-up and a page load unchanged; only the
            // bookmark add below writes it.
            var unreadable = Path.Combine(_data.Path, "bookmarks.json");
            File.WriteAllText(unreadable, "[ broken");
            var form = Open(s => s.ShowBookmarksBar = true);
            Ui.Load(form, _site.Url + "one", "Page One");
            Assert.Equal("[ broken", File.ReadAllText(unreadable));
            Ui.Press(form, Keys.Control | Keys.D);
            Assert.True(Saved.IsBookmarked(_site.Url + "one"));
            Assert.Contains(Ui.Find<Button>(form), b => b.Text == "Page One");

            var omnibox = Ui.Find<PillOmnibox>(form).Single();
            // This point hits the star at the omnibox's right end. The first click removes the
            // bookmark and the second adds it back, so the dialog has one to delete.
            Ui.Mouse(omnibox, "OnMouseClick", omnibox.Width - 20, omnibox.Height / 2);
            Assert.False(Saved.IsBookmarked(_site.Url + "one"));
            Ui.Mouse(omnibox, "OnMouseClick", omnibox.Width - 20, omnibox.Height / 2);

            // -1 makes the assertions fail if the handler never ran.
            int filtered = -1, left = -1;
            Ui.WhenShown<LibraryDialog>(d =>
            {
                var list = Ui.Find<ListView>(d).Single();
                Ui.Find<TextBox>(d).Single().Text = "nothing like it";
                filtered = list.Items.Count;
                Ui.Find<TextBox>(d).Single().Text = "one";
                list.Items[0].Selected = true;
                Ui.ButtonOf(d, "Delete Selected").PerformClick();
                left = list.Items.Count;
                d.Close();
            });
            // The handler has run by the time Press returns, so the results can be checked at
            // once.
            Ui.Press(form, Keys.Control | Keys.Shift | Keys.B);
            Assert.Equal(0, filtered);
            Assert.Equal(0, left);
            Assert.Empty(Saved.GetBookmarks());
        }

        [Fact]
        public void HistoryDialogListsFiltersOpensAndClears()
        {
            var form = Open();
            Ui.Load(form, _site.Url + "one", "Page One");
            int filtered = -1;
            Ui.WhenShown<LibraryDialog>(d =>
            {
                var list = Ui.Find<ListView>(d).Single();
                Ui.Find<TextBox>(d).Single().Text = "nothing like it";
                filtered = list.Items.Count;
                Ui.Find<TextBox>(d).Single().Text = "Page";
                list.Items[0].Selected = true;
                // OnDoubleClick is protected, so it is called by reflection. It opens the chosen
                // entry in a new tab, making two views.
                typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
            });
            Ui.Press(form, Keys.Control | Keys.H);
            Assert.Equal(0, filtered);
            Ui.Pump(() => Ui.Views(form).Count == 2 && Ui.Title(form) == "Page One");

            Ui.WhenShown<LibraryDialog>(d => { Ui.ButtonOf(d, "Clear History").PerformClick(); d.Close(); });
            Ui.Press(form, Keys.Control | Keys.H);
            Assert.Empty(Saved.GetHistory());
        }

        [Fact]
        public void BlockerStopsBuiltInAndCustomRulesCountsThemAndTheShieldMenuTogglesIt()
        {
            // The shield's count of 2 is what page one triggers under the built-in rules plus this
            // custom one.
            var form = Open(s => s.CustomBlockRules.Add("/pixel.gif"));
            var shield = Ui.Find<ShieldPillButton>(form).Single();
            Ui.Load(form, _site.Url + "one", "Page One");
            Ui.Pump(() => shield.Text == "2");
            Assert.DoesNotContain("/pixel.gif", _site.Requests);

            Ui.Click(shield);
            // Turning blocking off shows "Off", is saved, and lets /pixel.gif through on the next
            // page.
            Ui.ChooseFromMenu("Block Ads");
            Assert.Equal("Off", shield.Text);
            Assert.False(Saved.Settings.AdBlockEnabled);
            Ui.Load(form, _site.Url + "two", "Page Two");
            Ui.Pump(() => _site.Requests.Contains("/pixel.gif"));
        }

        [Fact]
        public void BundledExtensionIsAddedOnFirstRunOpensItsPopupAndIsDisabledThenRemoved()
        {
            var form = Open();
            // The only extension record points at the bundled folder.
            Assert.EndsWith("quick_notes_mv3", Saved.Settings.Extensions.Single().Path);

            Ui.Click(Ui.Button(form, VectorIconKind.Puzzle));
            Ui.ChooseFromMenu("Quick Notes");
            var popup = Application.OpenForms.OfType<ExtensionPopupForm>().Single();
            Ui.Pump(() => Ui.Title(popup) == "Quick Notes");

            var disabled = false;
            Ui.WhenShown<ExtensionsDialog>(d =>
            {
                var list = Ui.Find<ListView>(d).First(l => l.Columns[0].Text == "Extension");
                list.Items[0].Selected = true;
                Ui.ButtonOf(d, "Enable / Disable").PerformClick();
                // Read from disk right after the click, so the toggle has to be saved at once.
                disabled = !Saved.Settings.Extensions.Single().Enabled;
                Application.DoEvents();
                list.Items[0].Selected = true;
                Ui.ButtonOf(d, "Remove").PerformClick();
                d.Close();
            });
            Ui.Click(Ui.Button(form, VectorIconKind.Puzzle));
            Ui.ChooseFromMenu("Manage Extensions");
            Assert.True(disabled);
            Assert.Empty(Saved.Settings.Extensions);
        }

        [Fact]
        public void UserscriptsAddedToggledAndDeletedReachEveryOpenTab()
        {
            // A corrupt userscripts file falls back to the two defaults and is not rewritten by
            // opening tabs. One default is on, which gives each tab one document script.
            var unreadable = Path.Combine(_data.Path, "userscripts.json");
            File.WriteAllText(unreadable, "[ broken");
            var form = Open();
            Ui.Press(form, Keys.Control | Keys.T);
            Ui.Pump(() => Ui.Views(form).Count == 2);
            Assert.Equal("[ broken", File.ReadAllText(unreadable));
            Func<int[]> scripts = () => Ui.Views(form).Select(v => v.CoreWebView2.DocumentCreatedScripts.Count).ToArray();
            Assert.Equal(new[] { 1, 1 }, scripts());

            var counts = new int[3][];
            Ui.WhenShown<ExtensionsDialog>(d =>
            {
                // "&&" is how WinForms shows a literal "&" in button text.
                Ui.ButtonOf(d, "Userscripts && CSS").PerformClick();
                var boxes = Ui.ButtonOf(d, "Add Script").Parent.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = "Red";
                boxes.Last().Text = "body{color:red}";
                Ui.ButtonOf(d, "Add Script").PerformClick();
                // Scripts reach the open tabs later, so each step waits. The list then holds the
                // two defaults plus "Red" at index 2.
                Ui.Pump(() => scripts().All(n => n == 2));
                counts[0] = scripts();
                var list = Ui.Find<ListView>(d).First(l => l.Columns[0].Text == "Name");
                list.Items[2].Selected = true;
                Ui.ButtonOf(d, "Toggle Enabled").PerformClick();
                Ui.Pump(() => scripts().All(n => n == 1));
                counts[1] = scripts();
                list.Items[2].Selected = true;
                Ui.ButtonOf(d, "Delete Selected").PerformClick();
                // Deleting "Red" leaves the two defaults.
                counts[2] = new[] { list.Items.Count };
                d.Close();
            });
            Ui.Click(Ui.Button(form, VectorIconKind.MenuDots));
            Ui.ChooseFromMenu("Extensions");
            Assert.Equal(new[] { 2, 2 }, counts[0]);
            Assert.Equal(new[] { 1, 1 }, counts[1]);
            Assert.Equal(new[] { 2 }, counts[2]);
            Assert.Equal(2, Saved.GetUserscripts().Count);
        }

        [Fact]
        public void DownloadShowsProgressPausesResumesCancelsAndCompletes()
        {
            var form = Open();
            var badge = Ui.Button(form, VectorIconKind.Download);
            Ui.Submit(form, _site.Url + "file.zip");
            // The badge counts running downloads. A paused or cancelled one drops it to 0.
            Ui.Pump(() => badge.BadgeCount == 1);
            Ui.Press(form, Keys.Control | Keys.J);
            var dialog = Application.OpenForms.OfType<DownloadsDialog>().Single();
            var list = Ui.Find<ListView>(dialog).Single();
            Func<DownloadEntry> entry = () => (DownloadEntry)list.Items[0].Tag;
            Ui.Pump(() => entry().BytesReceived > 0 && list.Items[0].SubItems[2].Text == "InProgress");

            var row = list.Items[0];
            row.Selected = true;
            // Rows are rebuilt while the download runs, so this waits for a rebuild to replace the
            // selected row.
            Ui.Pump(() => list.Items[0] != row);
            Ui.ButtonOf(dialog, "Pause / Resume").PerformClick();
            Ui.Pump(() => list.Items[0].SubItems[2].Text == "Interrupted" && badge.BadgeCount == 0);
            Ui.ButtonOf(dialog, "Pause / Resume").PerformClick();
            Ui.Pump(() => list.Items[0].SubItems[2].Text == "InProgress");
            Ui.Pump(() => entry().State == CoreWebView2DownloadState.Completed);
            // 64 * 1024 * 40 = 2,621,440 bytes: the whole file arrived after the resume.
            Assert.Equal(64 * 1024 * 40, new FileInfo(entry().FullPath).Length);
            File.Delete(entry().FullPath);

            Ui.Submit(form, _site.Url + "file.zip");
            // The newest download is at the top, so row 0 is now the second one.
            Ui.Pump(() => list.Items.Count == 2 && badge.BadgeCount == 1);
            var second = entry();
            row = list.Items[0];
            row.Selected = true;
            Ui.Pump(() => list.Items[0] != row);
            Ui.ButtonOf(dialog, "Cancel").PerformClick();
            Ui.Pump(() => second.State == CoreWebView2DownloadState.Interrupted && badge.BadgeCount == 0);
            // Cancelling also removes the partial file.
            Ui.Pump(() => !File.Exists(second.FullPath));
        }

        [Fact]
        public void FindBarCountsMatchesStepsWithEnterAndClosesWithEscape()
        {
            var form = Open();
            Ui.Load(form, _site.Url + "one", "Page One");
            Ui.Press(form, Keys.Control | Keys.F);
            // The find box is the only text box outside the omnibox.
            var input = Ui.Find<TextBox>(form).First(t => !(t.Parent is PillOmnibox));
            var count = Ui.Find<Label>(input.Parent).Single();
            Assert.True(input.Parent.Visible);
            input.Text = "apples";
            // Page one has three "apples". Enter steps from 1/3 to 2/3.
            Ui.Pump(() => count.Text == "1/3");
            Ui.Key(input, Keys.Return);
            Assert.Equal("2/3", count.Text);
            Ui.Key(input, Keys.Escape);
            Assert.False(input.Parent.Visible);
        }

        [Fact]
        public void MemoryPillProfilesAndSleepingInactiveTabsNowAndWhenIdle()
        {
            var form = Open();
            Func<string> sleeping = () =>
            {
                Ui.Click(Ui.Find<MemoryPillButton>(form).Single());
                var text = Ui.OpenedMenu().Items[0].Text;
                Ui.OpenedMenu().Close();
                return text;
            };
            // Waits until the memory pill shows a number before reading the sleep count.
            Ui.Pump(() => char.IsDigit(Ui.Find<MemoryPillButton>(form).Single().Text[0]));
            Ui.Load(form, _site.Url + "one", "Page One");
            Ui.Press(form, Keys.Control | Keys.T);
            Ui.Pump(() => Ui.Views(form).Count == 2);
            Assert.Equal("Sleeping tabs: 0 / 2", sleeping());
            Ui.Click(Ui.Find<MemoryPillButton>(form).Single());
            Ui.ChooseFromMenu("Sleep All Inactive Tabs Now");
            // Only the inactive tab sleeps; the active one stays awake.
            Assert.Equal("Sleeping tabs: 1 / 2", sleeping());
            Ui.Click(Ui.Find<MemoryPillButton>(form).Single());
            Ui.ChooseFromMenu("Profile: Performance");
            // Performance sets the idle time to 0, turning idle sleep off.
            Assert.Equal(0, Saved.Settings.AutoSuspendSeconds);
            form.Dispose();

            form = Open(s => s.AutoSuspendSeconds = 1);
            Ui.Load(form, _site.Url + "one", "Page One");
            Ui.Press(form, Keys.Control | Keys.T);
            var idle = DateTime.UtcNow;
            // Well past the 1-second idle time, leaving room for however often idle tabs are
            // checked.
            Ui.Pump(() => DateTime.UtcNow - idle > TimeSpan.FromSeconds(6.5));
            Assert.Equal("Sleeping tabs: 1 / 2", sleeping());
        }

        [Fact]
        public void SettingsDialogSavesEveryFieldAndAppliesIt()
        {
            var form = Open();
            Ui.WhenShown<SettingsDialog>(d =>
            {
                // Relies on control order: the first combo is the power profile and the second is
                // the search engine.
                var combos = Ui.Find<ComboBox>(d).ToList();
                combos[0].SelectedItem = "balanced";
                combos[1].SelectedItem = "google";
                Ui.Find<TextBox>(d).First(t => t.Text == "feather://newtab").Text = _site.Url + "two";
                Ui.Find<TextBox>(d).First(t => t.Multiline).Text = "bad.test\r\n/ads/";
                // Every box is flipped, so the expected false, true, false, false, false are the
                // defaults inverted. 180 comes from the balanced profile.
                foreach (var box in Ui.Find<CheckBox>(d)) box.Checked = !box.Checked;
                Ui.ButtonOf(d, "Save").PerformClick();
            });
            Ui.Click(Ui.Button(form, VectorIconKind.MenuDots));
            Ui.ChooseFromMenu("Settings");

            var cfg = Saved.Settings;
            Assert.Equal(new object[] { "balanced", 180, "google", _site.Url + "two", false, true, false, false, false },
                new object[] { cfg.PowerProfile, cfg.AutoSuspendSeconds, cfg.SearchEngine, cfg.Homepage, cfg.DarkTheme, cfg.ShowBookmarksBar, cfg.AdBlockEnabled, cfg.TrackingPrevention, cfg.HardwareAcceleration });
            // The multiline box is split into one rule per line.
            Assert.Equal(new[] { "bad.test", "/ads/" }, cfg.CustomBlockRules);
            Assert.Equal(ThemePalette.Create(false, false).ToolbarBg, form.BackColor);
            Assert.Equal("Off", Ui.Find<ShieldPillButton>(form).Single().Text);
            Ui.Click(Ui.Button(form, VectorIconKind.Home));
            Ui.Pump(() => Ui.Title(form) == "Page Two");
        }

        [Fact]
        public void PrivateWindowOpensFromKeyAndMenuAndRecordsNoHistory()
        {
            var form = Open();
            Ui.Press(form, Keys.Control | Keys.Shift | Keys.N);
            var first = Application.OpenForms.OfType<BrowserForm>().Single(f => f != form);
            // Ctrl+Shift+N opens a second BrowserForm; loading there adds no history.
            Ui.Pump(() => Ui.Title(first) == "Private Tab");
            Ui.Load(first, _site.Url + "one", "Page One");
            Assert.Empty(Saved.GetHistory());

            Ui.Click(Ui.Button(form, VectorIconKind.MenuDots));
            Ui.ChooseFromMenu("New Private Window");
            Assert.Equal(3, Application.OpenForms.OfType<BrowserForm>().Count());
        }

        [Fact]
        public void ZoomKeysChangeAndResetTheZoomAndF12IsTaken()
        {
            var form = Open();
            Ui.Press(form, Keys.Control | Keys.Oemplus);
            // Zoom steps by 0.1: 1.0 to 1.1, then down twice to 0.9, and Ctrl+0 back to 1.0.
            // Compared to 3 places because the sums are floating point.
            Assert.Equal(1.1, Ui.ActiveView(form).ZoomFactor, 3);
            Ui.Press(form, Keys.Control | Keys.OemMinus);
            Ui.Press(form, Keys.Control | Keys.OemMinus);
            Assert.Equal(0.9, Ui.ActiveView(form).ZoomFactor, 3);
            Ui.Press(form, Keys.Control | Keys.D0);
            Assert.Equal(1.0, Ui.ActiveView(form).ZoomFactor, 3);
            // Has no assertion; the test passes if the key is handled without throwing.
            Ui.Press(form, Keys.F12);
        }

        [Fact]
        public void ThemeReachesTheWindowStripMenusAndDialogs()
        {
            var form = Open();
            // Default settings start dark.
            var dark = ThemePalette.Create(true, false);
            var light = ThemePalette.Create(false, false);
            Assert.Equal(dark.ToolbarBg, form.BackColor);
            Assert.Equal(dark.StripBg, Ui.Find<TabStrip>(form).Single().BackColor);

            Ui.PageSays(form, "{\"action\":\"set_opt\",\"key\":\"theme\",\"value\":\"light\"}");
            Assert.Equal(light.ToolbarBg, form.BackColor);
            Assert.Equal(light.StripBg, Ui.Find<TabStrip>(form).Single().BackColor);
            Ui.Click(Ui.Button(form, VectorIconKind.MenuDots));
            // Menus use the omnibox colour, not the toolbar colour.
            Assert.Equal(light.OmniboxBg, Ui.OpenedMenu().BackColor);
            Ui.ChooseFromMenu("Downloads");
            Assert.Equal(light.ToolbarBg, Application.OpenForms.OfType<DownloadsDialog>().Single().BackColor);
        }
    }
}
