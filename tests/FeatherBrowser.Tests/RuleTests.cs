/*
 * Exercises the browser's storage, ad blocker, extension host and page-message handling, each
 * against a temporary data folder that xUnit recreates for every test instance, so no test sees
 * another's files. Storage tests often build a second BrowserStorage on the same folder to prove
 * that a change reached disk and not only memory. Extension tests need a live WebView2 control,
 * because a profile from an initialized view must be handed to the host before it can install
 * anything. Page-message tests drive a real main window through the Ui helper and read the results
 * back from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace FeatherBrowser.Tests
{
    public sealed class StorageRuleTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test starts with an empty folder that
        /// Dispose deletes afterwards.
        /// </summary>
        private readonly TempDir _data = new TempDir();

        public void Dispose() => _data.Dispose();

        [Theory]
        [InlineData("https://a.test/x?y=1", "bing", "https://a.test/x?y=1")]
        [InlineData("example.com/path", "bing", "https://example.com/path")]
        [InlineData("localhost:8080", "bing", "https://localhost:8080")]
        [InlineData("cats and dogs", "bing", "https://www.bing.com/search?q=cats%20and%20dogs")]
        [InlineData("cats", "unknown", "https://duckduckgo.com/?q=cats")]
        [InlineData("  ", "google", "feather://newtab")]
        public void InputResolvesToAUrlABareDomainOrASearch(string input, string engine, string expected)
        {
            Assert.Equal(expected, BrowserStorage.ResolveInputToUrl(input, engine));
        }

        [Fact]
        public void BookmarksHaveNoDuplicatesAndRemoveIgnoresCase()
        {
            var storage = new BrowserStorage(_data.Path);
            // An empty title falls back to the URL. The second add differs only in case, so it
            // counts as a duplicate and the first title stays.
            storage.AddBookmark("", "https://a.test/");
            storage.AddBookmark("Again", "HTTPS://A.TEST/");
            Assert.Equal("https://a.test/", storage.GetBookmarks().Single().Title);
            // Removal matches the URL without regard to case, and a fresh instance confirms that
            // the removal was saved.
            storage.RemoveBookmark("https://A.test/");
            Assert.Empty(new BrowserStorage(_data.Path).GetBookmarks());
        }

        [Fact]
        public void HistorySkipsInternalPagesKeepsTheNewest1000AndClears()
        {
            var storage = new BrowserStorage(_data.Path);
            // Internal and non-web schemes are never recorded.
            foreach (var url in new[] { "feather://newtab", "chrome-extension://abc/popup.html", "about:blank", "data:text/html,x" })
                storage.AddHistory("t", url);
            Assert.Empty(storage.GetHistory());

            // Writes 1000 entries straight to the file, old/0 first, so the cap is already reached
            // before the real add.
            var old = Enumerable.Range(0, 1000).Select(i => new HistoryItem { Title = "old", Url = "https://old.test/" + i }).ToList();
            File.WriteAllText(storage.HistoryPath, new JavaScriptSerializer().Serialize(old));
            // The new entry goes to the front and the list is trimmed to 1000, which drops old/999
            // and leaves old/998 last. Its empty title falls back to the URL.
            storage.AddHistory("", "https://new.test/");
            var history = storage.GetHistory();
            Assert.Equal(1000, history.Count);
            Assert.Equal("https://new.test/", history[0].Title);
            Assert.Equal("https://old.test/998", history[999].Url);

            storage.ClearHistory();
            Assert.Empty(storage.GetHistory());
        }

        [Fact]
        public void UserscriptsStartWithTheCookieHiderOnAndReducedMotionOff()
        {
            // Reading userscripts with no file present yields two CSS defaults, the first enabled
            // and the second disabled, and writes the file to disk.
            var scripts = new BrowserStorage(_data.Path).GetUserscripts();
            Assert.Equal(new[] { true, false }, scripts.Select(s => s.Enabled));
            Assert.All(scripts, s => Assert.True(s.IsCss));
            Assert.True(File.Exists(new BrowserStorage(_data.Path).UserscriptsPath));
        }

        [Fact]
        public void SettingsAreReadBackAndACorruptFileFallsBackToDefaults()
        {
            var storage = new BrowserStorage(_data.Path);
            // Settings changes only persist through SaveSettings; the second BrowserStorage reads
            // them back from disk.
            storage.Settings.SearchEngine = "brave";
            storage.Settings.AdBlockWhitelist.Add("news.test");
            storage.Settings.Extensions.Add(new ExtensionRecord { Path = "/x", Enabled = false });
            storage.SaveSettings();
            var read = new BrowserStorage(_data.Path).Settings;
            Assert.Equal("brave", read.SearchEngine);
            Assert.Equal("news.test", read.AdBlockWhitelist.Single());
            Assert.False(read.Extensions.Single().Enabled);

            // Unparseable settings and bookmark files must not throw, so they load as defaults:
            // DuckDuckGo, no custom rules and no bookmarks.
            File.WriteAllText(storage.SettingsPath, "{ not json");
            File.WriteAllText(storage.BookmarksPath, "[ broken");
            var fresh = new BrowserStorage(_data.Path);
            Assert.Equal("duckduckgo", fresh.Settings.SearchEngine);
            Assert.Empty(fresh.Settings.CustomBlockRules);
            Assert.Empty(fresh.GetBookmarks());
        }

        /// <summary>
        /// Named profiles set the idle time (eco 45 s, balanced 180 s, performance 0) and turn ad
        /// blocking on. "custom" keeps the existing 99 s and leaves blocking off.
        /// </summary>
        [Theory]
        [InlineData("eco", 45)]
        [InlineData("balanced", 180)]
        [InlineData("performance", 0)]
        [InlineData("custom", 99)]
        public void PowerProfilesSetTheIdleTime(string profile, int seconds)
        {
            var settings = new BrowserSettings { AutoSuspendSeconds = 99, AdBlockEnabled = false };
            settings.ApplyProfile(profile);
            Assert.Equal(profile, settings.PowerProfile);
            Assert.Equal(seconds, settings.AutoSuspendSeconds);
            Assert.Equal(profile != "custom", settings.AdBlockEnabled);
        }
    }

    public class AdBlockerRuleTests
    {
        /// <summary>
        /// The custom rules cover three cases: a padded, mixed-case host rule that must still match
        /// cdn.bad.test, a wildcard path substring rule, and a '#' comment line that must be
        /// ignored. The whitelist entry has a leading dot.
        /// </summary>
        private readonly AdBlocker _blocker = new AdBlocker(true, new[] { " Bad.Test ", "*/banner/*", "#ok.test" }, new[] { ".news.test" });

        /// <summary>
        /// Built-in domains match their subdomains, but only at a dot boundary, so
        /// notdoubleclick.net passes. ok.test is only blocked through the banner path rule, and an
        /// ftp request is never blocked.
        /// </summary>
        [Theory]
        [InlineData("https://doubleclick.net/x", true)]
        [InlineData("https://ad.stats.doubleclick.net/x", true)]
        [InlineData("https://notdoubleclick.net/x", false)]
        [InlineData("http://cdn.bad.test/a.js", true)]
        [InlineData("http://ok.test/img/banner/1.png", true)]
        [InlineData("http://ok.test/a.js", false)]
        [InlineData("ftp://doubleclick.net/x", false)]
        public void BuiltInDomainsParentDomainsCustomHostsSubstringsAndComments(string request, bool blocked)
        {
            Assert.Equal(blocked, _blocker.ShouldBlock(request, "https://page.test/"));
        }

        [Fact]
        public void WhitelistedPagesAndADisabledBlockerLetEverythingThroughAndOnlyBlocksAreCounted()
        {
            Assert.False(_blocker.ShouldBlock("https://doubleclick.net/x", "https://www.news.test/story"));
            Assert.True(_blocker.ShouldBlock("https://doubleclick.net/x", "https://other.test/"));
            Assert.False(_blocker.ShouldBlock("https://fine.test/x", "https://other.test/"));
            Assert.Equal(1, _blocker.TotalBlocked);

            // A disabled blocker lets the same request through and leaves the counter unchanged.
            _blocker.Enabled = false;
            Assert.False(_blocker.ShouldBlock("https://doubleclick.net/x", "https://other.test/"));
            Assert.Equal(1, _blocker.TotalBlocked);
        }
    }

    public sealed class ExtensionHostRuleTests : IDisposable
    {
        private readonly TempDir _data = new TempDir();
        private readonly BrowserStorage _storage;
        private readonly WebView2 _view = new WebView2();

        public ExtensionHostRuleTests()
        {
            _storage = new BrowserStorage(_data.Path);
        }

        public void Dispose()
        {
            _view.Dispose();
            _data.Dispose();
        }

        /// <summary>
        /// The environment uses the storage's profile folder and enables extensions. The view has
        /// to be initialized before its Profile exists to attach.
        /// </summary>
        private async Task<ExtensionHost> AttachedAsync()
        {
            var env = await CoreWebView2Environment.CreateAsync(null, _storage.ProfileDir, new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = true });
            await _view.EnsureCoreWebView2Async(env);
            var host = new ExtensionHost(_storage);
            await host.AttachProfileAsync(_view.CoreWebView2.Profile);
            return host;
        }

        /// <summary>
        /// Writes a manifest version 3 file whose popup path starts with a slash, so the tests can
        /// check that the slash is dropped.
        /// </summary>
        private string Extension(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.json"),
                "{\"manifest_version\":3,\"name\":\"" + name + "\",\"description\":\"About " + name + "\",\"action\":{\"default_popup\":\"/ui/pop.html\"}}");
            return folder;
        }

        [Fact]
        public async Task InstallsFromAFolderAParentWithOneChildAndAZip()
        {
            var host = await AttachedAsync();
            // A folder that holds a manifest is installed in place.
            await host.InstallFromPathAsync(Extension(Path.Combine(_data.Path, "one"), "One"));
            Extension(Path.Combine(_data.Path, "parent", "two"), "Two");
            // A parent folder with one child that holds a manifest resolves to that child, so the
            // loaded path is parent/two.
            await host.InstallFromPathAsync(Path.Combine(_data.Path, "parent"));
            var zip = Path.Combine(_data.Path, "three.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("three/manifest.json").Open()))
                    writer.Write("{\"name\":\"Three\"}");
            // The zip is extracted under ExtensionsDir in a folder named after the archive. Its
            // inner three folder holds the manifest, which gives the path three/three.
            await host.InstallFromPathAsync(zip);

            var one = host.GetLoadedExtensions().Single(e => e.Name == "One");
            Assert.Equal(new[] { "About One", "ui/pop.html" }, new[] { one.Description, one.PopupRelativePath });
            Assert.Equal(Path.Combine(_data.Path, "parent", "two"), host.GetLoadedExtensions().Single(e => e.Name == "Two").Path);
            Assert.Equal(Path.Combine(_storage.ExtensionsDir, "three", "three"), host.GetLoadedExtensions().Single(e => e.Name == "Three").Path);
            // The refusal test expects one record even when no install succeeds, so three installs
            // bring the count to four.
            Assert.Equal(4, _storage.Settings.Extensions.Count);
        }

        [Fact]
        public async Task RefusesAFolderOrZipWithoutManifestAndAnEntryThatEscapes()
        {
            var host = await AttachedAsync();
            var empty = Path.Combine(_data.Path, "empty");
            Directory.CreateDirectory(empty);
            await Assert.ThrowsAsync<InvalidOperationException>(() => host.InstallFromPathAsync(empty));

            // A zip with no manifest is refused, and its extraction folder must not be left
            // behind.
            var bare = Path.Combine(_data.Path, "bare.zip");
            using (var archive = ZipFile.Open(bare, ZipArchiveMode.Create)) archive.CreateEntry("readme.txt");
            await Assert.ThrowsAsync<InvalidOperationException>(() => host.InstallFromPathAsync(bare));
            Assert.False(Directory.Exists(Path.Combine(_storage.ExtensionsDir, "bare")));

            // An entry that climbs out of the target with ../ must be refused before anything is
            // written beside the data folder.
            var evil = Path.Combine(_data.Path, "evil.zip");
            using (var archive = ZipFile.Open(evil, ZipArchiveMode.Create)) archive.CreateEntry("../../escaped.txt");
            var error = Assert.Throws<InvalidOperationException>(() => ExtensionHost.ExtractZipSafely(evil, _storage.ExtensionsDir));
            Assert.StartsWith("Unsafe zip path entry", error.Message);
            Assert.False(File.Exists(Path.Combine(_data.Path, "escaped.txt")));
            // Failed installs add no settings records, so the count stays at one.
            Assert.Single(_storage.Settings.Extensions);
        }

        [Fact]
        public async Task DisablingAndRemovingAreKeptInSettings()
        {
            var host = await AttachedAsync();
            await host.InstallFromPathAsync(Extension(Path.Combine(_data.Path, "one"), "One"));
            // Disabling is saved immediately; a fresh BrowserStorage reads the record as disabled.
            await host.SetEnabledAsync(host.GetLoadedExtensions().Single(e => e.Name == "One"), false);
            Assert.False(new BrowserStorage(_data.Path).Settings.Extensions.Single(r => r.Path.EndsWith("one")).Enabled);

            // A second host attached to another environment still reports the extension as
            // disabled, so the enabled state comes from settings.
            var again = new ExtensionHost(new BrowserStorage(_data.Path));
            using (var view = new WebView2())
            {
                var env = await CoreWebView2Environment.CreateAsync(null, null, new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = true });
                await view.EnsureCoreWebView2Async(env);
                await again.AttachProfileAsync(view.CoreWebView2.Profile);
            }
            Assert.False(again.GetLoadedExtensions().Single(e => e.Name == "One").IsEnabled);

            // Removal drops the extension both from the loaded list and from the saved records.
            await host.RemoveAsync(host.GetLoadedExtensions().Single(e => e.Name == "One"));
            Assert.DoesNotContain(host.GetLoadedExtensions(), e => e.Name == "One");
            Assert.DoesNotContain(new BrowserStorage(_data.Path).Settings.Extensions, r => r.Path.EndsWith("one"));
        }

        [Fact]
        public void UserscriptWrapperRunsEverywhereOrOnlyWhereTheUrlMatches()
        {
            // CSS with match "*" gets no URL guard and is injected as a style element. Its code is
            // embedded as an escaped JSON string, so the inner quotes arrive as \".
            var css = ExtensionHost.BuildUserscriptWrapper(new UserscriptItem { Id = "u1", IsCss = true, Match = "*", Code = "a{color:\"red\"}" });
            Assert.StartsWith("(function(){var s=document.createElement('style')", css);
            Assert.Contains("s.textContent=\"a{color:\\\"red\\\"}\"", css);

            // For JavaScript the match text is trimmed and used as a substring test on
            // location.href, and the code is wrapped in a function on its own lines.
            var js = ExtensionHost.BuildUserscriptWrapper(new UserscriptItem { Match = " news.test ", Code = "go();" });
            Assert.Equal("if (location.href.indexOf(\"news.test\") !== -1) { (function(){\ngo();\n})(); }", js);
        }
    }

    public sealed class PageMessageRuleTests : IDisposable
    {
        private readonly TempDir _data = new TempDir();
        private readonly TestSite _site = new TestSite();

        public void Dispose()
        {
            // Ui.Start leaves its window open, so every open form is disposed before the site and
            // folder go away.
            foreach (var form in System.Windows.Forms.Application.OpenForms.OfType<System.Windows.Forms.Form>().ToList()) form.Dispose();
            _site.Dispose();
            _data.Dispose();
        }

        [Fact]
        public void NewTabPageAddsBookmarksWithASchemeRemovesThemAndSetsEachOption()
        {
            var storage = new BrowserStorage(_data.Path);
            // Marks first run as done so the window opens the new tab page, which sends these
            // messages, and not the setup page.
            storage.Settings.FirstRunCompleted = true;
            storage.SaveSettings();
            var form = Ui.Start(_data.Path);
            Ui.PageSays(form, "{\"action\":\"add_bookmark\",\"title\":\" Ex \",\"url\":\"example.com\"}");
            Ui.PageSays(form, "{\"action\":\"add_bookmark\",\"title\":\"\",\"url\":\"http://plain.test/\"}");
            var bookmarks = new BrowserStorage(_data.Path).GetBookmarks();
            Assert.Equal(new[] { "Ex|https://example.com", "http://plain.test/|http://plain.test/" }, bookmarks.Select(b => b.Title + "|" + b.Url));

            Ui.PageSays(form, "{\"action\":\"remove_bookmark\",\"url\":\"HTTPS://EXAMPLE.COM\"}");
            Assert.Single(new BrowserStorage(_data.Path).GetBookmarks());

            // Options apply in order, so "profile|balanced" turns ad blocking on and the later
            // "adblock|0" turns it off. Expected results: bing, balanced, 180 s, light theme, no
            // ad blocking, bookmarks bar shown.
            foreach (var option in new[] { "search|bing", "profile|balanced", "theme|light", "adblock|0", "bmbar|1" })
                Ui.PageSays(form, "{\"action\":\"set_opt\",\"key\":\"" + option.Split('|')[0] + "\",\"value\":\"" + option.Split('|')[1] + "\"}");
            var cfg = new BrowserStorage(_data.Path).Settings;
            Assert.Equal(new object[] { "bing", "balanced", 180, false, false, true },
                new object[] { cfg.SearchEngine, cfg.PowerProfile, cfg.AutoSuspendSeconds, cfg.DarkTheme, cfg.AdBlockEnabled, cfg.ShowBookmarksBar });

            // After the tab moves to an ordinary web page, the same messages must be ignored: the
            // bookmark count stays at one and the theme stays light.
            Ui.Load(form, _site.Url + "two", "Page Two");
            Ui.PageSays(form, "{\"action\":\"add_bookmark\",\"url\":\"evil.test\"}");
            Ui.PageSays(form, "{\"action\":\"set_opt\",\"key\":\"theme\",\"value\":\"dark\"}");
            Assert.Single(new BrowserStorage(_data.Path).GetBookmarks());
            Assert.False(new BrowserStorage(_data.Path).Settings.DarkTheme);
        }
    }
}
