/*
 * Keeps a browser's data folder on disk and builds the HTML for its built-in new-tab and setup
 * pages. The constructor fixes every path, creates the folders and loads the settings into memory
 * once. Bookmarks, history and userscripts are each a JSON file that is read again and rewritten
 * whole on every call, with no cache. The page builders read the in-memory settings and the
 * bookmarks file and return self-contained HTML whose inline script reports user actions to the
 * host with `chrome.webview.postMessage`. Read and write errors are absorbed: a failed load yields
 * null or defaults, and a failed save does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FeatherBrowser
{
    // Data Storage
    public sealed class BrowserStorage
    {
        /// <summary>
        /// Root folder; every other path below is derived from it in the constructor, so it must be
        /// set first.
        /// </summary>
        public string DataDir { get; private set; }
        /// <summary>
        /// Folder handed over as the WebView2 user data location; this class only creates it.
        /// </summary>
        public string ProfileDir { get; private set; }
        /// <summary>
        /// Created here but not read or written by any method in this class.
        /// </summary>
        public string ExtensionsDir { get; private set; }
        /// <summary>
        /// The four JSON paths are fixed file names under DataDir and are not validated or locked.
        /// </summary>
        public string SettingsPath { get; private set; }
        public string BookmarksPath { get; private set; }
        public string HistoryPath { get; private set; }
        public string UserscriptsPath { get; private set; }
        /// <summary>
        /// Loaded once at construction and changed in memory by callers; changes reach disk only
        /// when SaveSettings is called.
        /// </summary>
        public BrowserSettings Settings { get; private set; }

        /// <summary>
        /// A null or empty argument selects the per-user default location; any other value is used
        /// as given, relative paths included.
        /// </summary>
        public BrowserStorage(string customDataDir = null)
        {
            // Example: with no argument the root becomes the local application data folder plus
            // "FeatherBrowser\Data".
            if (string.IsNullOrEmpty(customDataDir))
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                DataDir = Path.Combine(local, "FeatherBrowser", "Data");
            }
            else
            {
                DataDir = customDataDir;
            }

            ProfileDir = Path.Combine(DataDir, "WebView2Profile");
            ExtensionsDir = Path.Combine(DataDir, "Extensions");
            // CreateDirectory also builds missing parent folders and does nothing for folders that
            // already exist, so every start can run these three calls.
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(ProfileDir);
            Directory.CreateDirectory(ExtensionsDir);

            SettingsPath = Path.Combine(DataDir, "settings.json");
            BookmarksPath = Path.Combine(DataDir, "bookmarks.json");
            HistoryPath = Path.Combine(DataDir, "history.json");
            UserscriptsPath = Path.Combine(DataDir, "userscripts.json");

            // A missing, unreadable or malformed settings file all give fresh defaults; the file
            // is not rewritten until SaveSettings is called.
            Settings = LoadJson<BrowserSettings>(SettingsPath) ?? new BrowserSettings();
            // A settings file that omits or nulls these lists would leave them null, so they are
            // set to empty lists here and callers can iterate without checks.
            if (Settings.CustomBlockRules == null) Settings.CustomBlockRules = new List<string>();
            if (Settings.AdBlockWhitelist == null) Settings.AdBlockWhitelist = new List<string>();
            if (Settings.Extensions == null) Settings.Extensions = new List<ExtensionRecord>();
        }

        /// <summary>
        /// Returns null for a missing file, a read error or bad JSON alike, so callers cannot tell
        /// these cases apart and usually fall back to defaults.
        /// </summary>
        private static T LoadJson<T>(string path) where T : class
        {
            try
            {
                if (!File.Exists(path)) return null;
                string raw = File.ReadAllText(path, Encoding.UTF8);
                // Uses the shared serializer declared at the end of the class, whose length limit
                // is raised so large files still parse.
                return Json.Deserialize<T>(raw);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the whole file with the serialized object; any exception is swallowed, so a
        /// failed write leaves the old file and the caller is not told.
        /// </summary>
        private static void SaveJson(string path, object obj)
        {
            try
            {
                File.WriteAllText(path, Json.Serialize(obj), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the whole in-memory settings object, including the lists normalized in the
        /// constructor.
        /// </summary>
        public void SaveSettings()
        {
            SaveJson(SettingsPath, Settings);
        }

        // Bookmarks
        public List<BookmarkItem> GetBookmarks()
        {
            // Rereads the file on each call, so a list returned earlier is a separate copy and
            // edits to it are lost unless saved.
            var list = LoadJson<List<BookmarkItem>>(BookmarksPath);
            if (list == null)
            {
                list = new List<BookmarkItem>();
                // An empty file is written only when none exists; a corrupt file is left alone
                // here but is replaced by the next AddBookmark or RemoveBookmark save.
                if (!File.Exists(BookmarksPath)) SaveJson(BookmarksPath, list);
            }
            return list;
        }

        public bool IsBookmarked(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            // Reads the bookmarks file in full for each check.
            var list = GetBookmarks();
            foreach (var b in list)
                if (string.Equals(b.Url, url, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public void AddBookmark(string title, string url)
        {
            // Empty URLs and URLs already present (ignoring case) are dropped without saving; the
            // file is read once by IsBookmarked and again below.
            if (string.IsNullOrEmpty(url) || IsBookmarked(url)) return;
            var list = GetBookmarks();
            // An empty title falls back to the URL, so the new-tab tile always has a label.
            list.Add(new BookmarkItem { Title = string.IsNullOrEmpty(title) ? url : title, Url = url });
            SaveJson(BookmarksPath, list);
        }

        /// <summary>
        /// Removes every entry whose URL matches ignoring case, and rewrites the file even when
        /// nothing matched.
        /// </summary>
        public void RemoveBookmark(string url)
        {
            var list = GetBookmarks();
            // A null argument matches entries whose Url is null, because string.Equals treats two
            // nulls as equal.
            list.RemoveAll(b => string.Equals(b.Url, url, StringComparison.OrdinalIgnoreCase));
            SaveJson(BookmarksPath, list);
        }

        // History
        public List<HistoryItem> GetHistory()
        {
            // A missing or unreadable history file reads as an empty list; unlike bookmarks, no
            // file is created here.
            return LoadJson<List<HistoryItem>>(HistoryPath) ?? new List<HistoryItem>();
        }

        /// <summary>
        /// Prepends one entry per call with no deduplication, so repeated visits to the same URL
        /// each add a row.
        /// </summary>
        public void AddHistory(string title, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Internal, extension, about and data URLs are skipped, compared ignoring case; only
            // the scheme prefix is checked.
            if (url.StartsWith("feather://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return;

            var list = GetHistory();
            // Inserting at index 0 keeps the list newest first, which is what the trim below
            // relies on.
            list.Insert(0, new HistoryItem
            {
                Title = string.IsNullOrEmpty(title) ? url : title,
                Url = url,
                TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });

            // Keeps at most 1000 entries; with 1000 stored, the new insert makes 1001 and
            // RemoveRange(1000, 1) drops the single oldest entry at the end.
            if (list.Count > 1000)
                list.RemoveRange(1000, list.Count - 1000);

            SaveJson(HistoryPath, list);
        }

        /// <summary>
        /// Replaces the file with an empty JSON array instead of deleting it.
        /// </summary>
        public void ClearHistory()
        {
            SaveJson(HistoryPath, new List<HistoryItem>());
        }

        // Userscripts
        public List<UserscriptItem> GetUserscripts()
        {
            // When the file is missing or unreadable, two built-in CSS entries matching every page
            // are offered: the first enabled, the second disabled.
            var list = LoadJson<List<UserscriptItem>>(UserscriptsPath);
            if (list == null)
            {
                list = new List<UserscriptItem>
                {
                    new UserscriptItem { Id = "builtin-cookie-cleaner", Name = "Cookie Banner Hider", Match = "*", IsCss = true, Enabled = true, Code = "#onetrust-banner-sdk,.onetrust-pc-dark-filter,#CybotCookiebotDialog,.cc-window,[id*='cookie-banner'],[class*='cookie-consent']{display:none!important;}" },
                    new UserscriptItem { Id = "builtin-reduced-motion", Name = "Reduced CSS Motion (Lower CPU)", Match = "*", IsCss = true, Enabled = false, Code = "*,*::before,*::after{animation-duration:0.01ms!important;transition-duration:0.01ms!important;}" }
                };
                // As with bookmarks, defaults are written only when no file exists, so a corrupt
                // file keeps its contents until SaveUserscripts overwrites it.
                if (!File.Exists(UserscriptsPath)) SaveJson(UserscriptsPath, list);
            }
            return list;
        }

        /// <summary>
        /// Replaces the whole file with the given list, so callers must pass the complete set,
        /// built-ins included.
        /// </summary>
        public void SaveUserscripts(List<UserscriptItem> scripts)
        {
            SaveJson(UserscriptsPath, scripts);
        }

        // Search helpers
        public static readonly Dictionary<string, SearchEngineInfo> SearchEngines = new Dictionary<string, SearchEngineInfo>
        {
            { "duckduckgo", new SearchEngineInfo("duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q={0}") },
            { "google", new SearchEngineInfo("google", "Google", "https://www.google.com/search?q={0}") },
            { "brave", new SearchEngineInfo("brave", "Brave Search", "https://search.brave.com/search?q={0}") },
            { "bing", new SearchEngineInfo("bing", "Bing", "https://www.bing.com/search?q={0}") }
        };

        public static string ResolveInputToUrl(string input, string searchEngineKey)
        {
            // Null input is treated as empty, and surrounding whitespace is removed before any
            // check.
            string raw = (input ?? "").Trim();
            if (string.IsNullOrEmpty(raw) || raw.Equals("feather://newtab", StringComparison.OrdinalIgnoreCase))
                return "feather://newtab";

            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            {
                // Returned as typed apart from the trim, with the original letter case kept.
                return raw;
            }

            // Any space forces a search even when a dot is present, so "1.5 kg" is searched, not
            // opened.
            if (!raw.Contains(" ") && (raw.Contains(".") || raw.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)))
            {
                return "https://" + raw;
            }

            SearchEngineInfo engine;
            // A null key falls back to the default engine, and so does any key not in the table.
            if (!SearchEngines.TryGetValue(searchEngineKey ?? "duckduckgo", out engine))
                engine = SearchEngines["duckduckgo"];

            // EscapeDataString encodes the whole query, so "a b&c" becomes "a%20b%26c" placed at
            // {0} of the engine template.
            return string.Format(engine.Template, Uri.EscapeDataString(raw));
        }

        // HTML pages builders
        public string BuildNewTabHtml(bool incognito)
        {
            // Engine selection uses the same fallback as ResolveInputToUrl, but reads the key from
            // the saved settings.
            SearchEngineInfo engine;
            if (!SearchEngines.TryGetValue(Settings.SearchEngine ?? "duckduckgo", out engine))
                engine = SearchEngines["duckduckgo"];
            // Keeps only the part before '?'; the form below submits its input named "q" with GET,
            // which rebuilds the same "?q=" query every template in the table uses.
            string engineAction = engine.Template.Split('?')[0];
            // A private tab is always dark, whatever the theme setting.
            bool dark = Settings.DarkTheme || incognito;

            // Each color is picked three ways: private first, then dark, then light; text and
            // muted colors have only dark and light variants.
            string bgBase = incognito ? "#191724" : (dark ? "#202124" : "#f7f8fa");
            string tileBg = incognito ? "#232032" : (dark ? "#2b2c30" : "#ffffff");
            string border = incognito ? "#38334f" : (dark ? "#3b3d42" : "#d4d7dd");
            string text = dark ? "#e8eaed" : "#1f2328";
            string muted = dark ? "#9aa0a6" : "#5f6368";
            string accent = incognito ? "#c58af9" : (dark ? "#8ab4f8" : "#1a73e8");

            StringBuilder bmHtml = new StringBuilder();
            var bookmarks = GetBookmarks();
            // Shows at most the first eight bookmarks in file order; later ones are not rendered
            // here.
            int count = Math.Min(bookmarks.Count, 8);
            for (int i = 0; i < count; i++)
            {
                var bm = bookmarks[i];
                // Both values are HTML-encoded because they go into attributes and element text.
                string safeUrl = WebUtility.HtmlEncode(bm.Url);
                string safeTitle = WebUtility.HtmlEncode(bm.Title);
                // Takes the first character of the encoded title, so a title that starts with a
                // character HtmlEncode rewrites shows the first character of its entity instead.
                string initial = string.IsNullOrEmpty(safeTitle) ? "?" :
                    safeTitle.Substring(0, 1).ToUpperInvariant();

                // The remove argument is escaped twice: backslashes and single quotes first for
                // the JavaScript string literal, then HtmlEncode for the onclick attribute, which
                // the browser decodes before running the script.
                bmHtml.AppendFormat(@"<div class=""tile-wrap""><a class=""shortcut"" href=""{0}"" title=""{0}""><div class=""icon"">{1}</div><div class=""label"">{2}</div></a><button class=""rm"" title=""Remove"" onclick=""removeBm('{3}')"">×</button></div>",
                    safeUrl, initial, safeTitle, WebUtility.HtmlEncode((bm.Url ?? "").Replace("\\", "\\\\").Replace("'", "\\'")));
            }

            // The add button appears only in normal tabs and only while fewer than eight tiles are
            // shown.
            string addBtnHtml = (!incognito && count < 8) ? @"<button class=""add-link"" type=""button"" onclick=""openAddModal()"">+ Add shortcut</button>" : "";
            string privateBadge = incognito ? @"<div class=""sub"">Private window — history and cookies are not saved.</div>" : "";

            // Literal CSS and script braces are doubled for string.Format; {0}-{6} are the title
            // and colors, {7} the heading, {8} the private notice, {9} the form action, {10} the
            // engine name, {11} the tiles and {12} the add button. The page's script sends
            // add_bookmark and remove_bookmark messages as JSON strings and changes nothing
            // itself, so the tiles update only after the host acts on them and reloads the page.
            return string.Format(@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>{0}</title>
<style>
  * {{ box-sizing: border-box; margin: 0; padding: 0; }}
  body {{
    font-family: 'Segoe UI', system-ui, sans-serif;
    background: radial-gradient(760px 340px at 50% 0%, rgba(138, 180, 248, 0.08), transparent 70%), {1};
    color: {2};
    min-height: 100vh;
    display: flex;
    align-items: center;
    justify-content: center;
  }}
  .center {{ width: 100%; max-width: 600px; padding: 28px; text-align: center; }}
  .brand-head {{
    display: inline-flex;
    align-items: center;
    gap: 12px;
    margin-bottom: 22px;
  }}
  .wordmark {{
    font-size: 28px;
    font-weight: 700;
    letter-spacing: -0.6px;
    color: {2};
  }}
  .sub {{ font-size: 13px; color: {3}; margin: -12px 0 20px; }}
  .search {{
    display: flex;
    align-items: center;
    gap: 10px;
    background: {4};
    border: 1px solid {5};
    border-radius: 999px;
    padding: 4px 18px;
    margin-bottom: 22px;
    box-shadow: 0 8px 28px rgba(0, 0, 0, 0.22);
    transition: border-color 0.15s ease, box-shadow 0.15s ease;
  }}
  .search:focus-within {{
    border-color: {6};
    box-shadow: 0 0 0 3px rgba(138, 180, 248, 0.16), 0 8px 28px rgba(0, 0, 0, 0.25);
  }}
  .search svg {{ width: 16px; height: 16px; color: {3}; flex-shrink: 0; }}
  .search input {{
    flex: 1;
    border: none;
    outline: none;
    background: transparent;
    color: {2};
    font-size: 14.5px;
    height: 40px;
  }}
  .shortcuts {{
    display: flex;
    flex-wrap: wrap;
    justify-content: center;
    gap: 10px;
    margin-top: 8px;
  }}
  .tile-wrap {{ position: relative; }}
  .shortcut {{
    width: 92px;
    display: flex;
    flex-direction: column;
    align-items: center;
    padding: 12px 8px;
    border-radius: 10px;
    border: 1px solid transparent;
    text-decoration: none;
    color: inherit;
    transition: background-color 0.15s ease, border-color 0.15s ease, transform 0.12s ease;
  }}
  .shortcut:hover {{ background: {4}; border-color: {5}; transform: translateY(-1px); }}
  .rm {{
    position: absolute;
    top: 2px;
    right: 2px;
    width: 18px;
    height: 18px;
    border-radius: 4px;
    border: none;
    background: {4};
    color: {3};
    cursor: pointer;
    opacity: 0;
    font-size: 12px;
  }}
  .tile-wrap:hover .rm {{ opacity: 1; }}
  .icon {{
    width: 36px;
    height: 36px;
    border-radius: 8px;
    background: {4};
    border: 1px solid {5};
    display: flex;
    align-items: center;
    justify-content: center;
    font-size: 14px;
    font-weight: 600;
    color: {2};
    margin-bottom: 6px;
  }}
  .label {{
    font-size: 12px;
    color: {3};
    max-width: 80px;
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
  }}
  .add-link {{
    margin-top: 8px;
    background: transparent;
    border: none;
    color: {3};
    font-size: 12px;
    cursor: pointer;
    padding: 4px 8px;
  }}
  .add-link:hover {{ color: {2}; }}
  dialog {{
    margin: auto;
    background: {4};
    color: {2};
    border: 1px solid {5};
    border-radius: 8px;
    padding: 18px;
    width: 310px;
  }}
  dialog::backdrop {{ background: rgba(0,0,0,0.45); }}
  dialog h4 {{ margin-bottom: 12px; font-size: 14px; font-weight: 600; }}
  dialog input {{
    width: 100%;
    margin-bottom: 10px;
    padding: 8px 10px;
    background: {1};
    color: {2};
    border: 1px solid {5};
    border-radius: 6px;
    outline: none;
  }}
  .dlg-btns {{ display: flex; justify-content: flex-end; gap: 8px; margin-top: 4px; }}
  .dlg-btns button {{ padding: 6px 12px; border-radius: 6px; border: 1px solid {5}; background: transparent; color: {2}; cursor: pointer; }}
  .dlg-btns button.pri {{ background: {6}; color: #14161a; border-color: {6}; font-weight: 600; }}
</style>
</head>
<body>
  <div class=""center"">
    <div class=""brand-head"">
      <svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 64 64"" width=""32"" height=""32"">
        <rect x=""4"" y=""4"" width=""56"" height=""56"" rx=""14"" fill=""#141518"" stroke=""#2c303a"" stroke-width=""2""/>
        <path d=""M44 18 L24 18 L18 30 L34 30 L20 46 L40 46 L46 34 L30 34 Z"" fill=""#8ab4f8""/>
        <path d=""M24 18 L44 18 L38 24 L21 24 Z"" fill=""#eef0f4""/>
      </svg>
      <div class=""wordmark"">{7}</div>
    </div>
    {8}
    <form class=""search"" action=""{9}"" method=""get"">
      <svg viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2""><circle cx=""11"" cy=""11"" r=""7""/><path d=""M21 21l-4.35-4.35""/></svg>
      <input type=""text"" name=""q"" placeholder=""Search with {10} or enter address"" autofocus autocomplete=""off"">
    </form>
    <div class=""shortcuts"">{11}</div>
    {12}
  </div>

  <dialog id=""addDlg"">
    <h4>Add shortcut</h4>
    <input id=""bmTitle"" placeholder=""Name"">
    <input id=""bmUrl"" placeholder=""URL (e.g. youtube.com)"">
    <div class=""dlg-btns"">
      <button type=""button"" onclick=""document.getElementById('addDlg').close()"">Cancel</button>
      <button type=""button"" class=""pri"" onclick=""saveBm()"">Save</button>
    </div>
  </dialog>

  <script>
    function postMsg(obj) {{
      if (window.chrome && window.chrome.webview) {{
        window.chrome.webview.postMessage(JSON.stringify(obj));
      }}
    }}
    function openAddModal() {{ document.getElementById('addDlg').showModal(); }}
    function saveBm() {{
      var t = document.getElementById('bmTitle').value.trim();
      var u = document.getElementById('bmUrl').value.trim();
      if (!u) return;
      postMsg({{ action: 'add_bookmark', title: t, url: u }});
      document.getElementById('addDlg').close();
    }}
    function removeBm(u) {{ postMsg({{ action: 'remove_bookmark', url: u }}); }}
  </script>
</body>
</html>",
                incognito ? "Private Tab" : "New Tab",
                bgBase,
                text,
                muted,
                tileBg,
                border,
                accent,
                incognito ? "Private" : "Shrike",
                privateBadge,
                WebUtility.HtmlEncode(engineAction),
                WebUtility.HtmlEncode(engine.Name),
                bmHtml.ToString(),
                addBtnHtml);
        }

        /// <summary>
        /// Builds a three-step setup page whose radio buttons and checkboxes start from the current
        /// settings. Each change posts a set_opt message with a key and value right away, Skip and
        /// Start both post finish_setup, and moving between steps only toggles CSS classes in the
        /// page. Placeholder {17} (the glow color) appears first in the CSS but is the last
        /// argument. A search engine or power profile value that matches none of the options leaves
        /// that group with nothing checked.
        /// </summary>
        public string BuildWelcomeHtml()
        {
            // Uses only the saved theme; there is no private variant of this page.
            bool dark = Settings.DarkTheme;
            string bg = dark ? "#0f1013" : "#f5f7fb";
            string box = dark ? "#16181d" : "#ffffff";
            string border = dark ? "#2a2d35" : "#dce1eb";
            string text = dark ? "#eef0f4" : "#181c24";
            string muted = dark ? "#8e94a0" : "#5c6473";
            string accent = dark ? "#8ab4f8" : "#1a73e8";
            string glow = dark ? "rgba(138,180,248,0.12)" : "rgba(26,115,232,0.08)";

            return string.Format(@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>Setup — Shrike</title>
<style>
  * {{ box-sizing: border-box; margin: 0; padding: 0; }}
  body {{
    font-family: 'Segoe UI', system-ui, -apple-system, sans-serif;
    background: radial-gradient(ellipse 75% 45% at 50% 0%, {17}, transparent 70%), {0};
    color: {1};
    min-height: 100vh;
    display: flex;
    align-items: center;
    justify-content: center;
    padding: 24px;
  }}
  .box {{
    width: 100%;
    max-width: 500px;
    background: {2};
    border: 1px solid {3};
    border-radius: 18px;
    padding: 30px;
    box-shadow: 0 18px 48px rgba(0,0,0,0.32);
  }}
  .brand {{
    display: flex;
    align-items: center;
    gap: 10px;
    margin-bottom: 18px;
  }}
  .brand svg {{ width: 26px; height: 26px; flex-shrink: 0; }}
  .brand span {{ font-size: 14px; font-weight: 600; letter-spacing: 0.02em; color: {4}; }}
  .step {{ display: none; }}
  .step.active {{ display: block; }}
  .progress {{
    display: inline-block;
    font-size: 11px;
    font-weight: 600;
    letter-spacing: 0.04em;
    text-transform: uppercase;
    color: {5};
    background: rgba(138,180,248,0.12);
    padding: 4px 10px;
    border-radius: 999px;
    margin-bottom: 12px;
  }}
  h1 {{
    font-size: 22px;
    font-weight: 600;
    letter-spacing: -0.02em;
    margin-bottom: 6px;
  }}
  p.desc {{
    font-size: 13.5px;
    color: {4};
    margin-bottom: 20px;
    line-height: 1.45;
  }}
  .opt-group {{
    display: flex;
    flex-direction: column;
    gap: 8px;
    margin-bottom: 16px;
  }}
  .opt {{
    display: flex;
    align-items: center;
    justify-content: space-between;
    padding: 11px 14px;
    border: 1px solid {3};
    border-radius: 10px;
    cursor: pointer;
    font-size: 13.5px;
    transition: border-color 0.15s, background 0.15s;
  }}
  .opt:hover {{ border-color: {5}; background: rgba(138,180,248,0.05); }}
  .opt input {{ accent-color: {5}; width: 16px; height: 16px; }}
  .opt small {{ display: block; font-size: 11.5px; color: {4}; margin-top: 2px; }}
  .row-actions {{
    display: flex;
    justify-content: space-between;
    align-items: center;
    margin-top: 22px;
    gap: 10px;
  }}
  button {{
    padding: 9px 16px;
    border-radius: 9px;
    border: 1px solid {3};
    background: transparent;
    color: {1};
    font-family: inherit;
    font-size: 13px;
    font-weight: 500;
    cursor: pointer;
    transition: border-color 0.15s, background 0.15s;
  }}
  button:hover {{ border-color: {5}; background: rgba(138,180,248,0.06); }}
  button.primary {{
    background: {5};
    color: #111318;
    border-color: {5};
    font-weight: 600;
  }}
  button.primary:hover {{ opacity: 0.92; }}
  .util-btn {{
    width: 100%;
    text-align: left;
    margin-bottom: 10px;
    padding: 12px 14px;
  }}
</style>
</head>
<body>
  <div class=""box"">
    <div class=""brand"">
      <svg viewBox=""0 0 64 64"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
        <defs><linearGradient id=""sg"" x1=""8"" y1=""8"" x2=""56"" y2=""56"" gradientUnits=""userSpaceOnUse""><stop offset=""0"" stop-color=""#8ab4f8""/><stop offset=""1"" stop-color=""#4285f4""/></linearGradient></defs>
        <rect width=""64"" height=""64"" rx=""16"" fill=""url(#sg)"" fill-opacity=""0.14"" stroke=""url(#sg)"" stroke-width=""2""/>
        <path d=""M46 18L24 22L18 32L38 30L22 46L42 42L46 32L28 34L46 18Z"" fill=""url(#sg)""/>
      </svg>
      <span>Shrike Setup</span>
    </div>
    <div class=""step active"" id=""step1"">
      <div class=""progress"">Step 1 of 3</div>
      <h1>Set up Shrike</h1>
      <p class=""desc"">Choose your appearance and default search engine.</p>

      <div class=""opt-group"">
        <label class=""opt""><span>Dark Theme</span><input type=""radio"" name=""theme"" value=""dark"" {6} onchange=""setTheme('dark')""></label>
        <label class=""opt""><span>Light Theme</span><input type=""radio"" name=""theme"" value=""light"" {7} onchange=""setTheme('light')""></label>
      </div>

      <div class=""opt-group"">
        <label class=""opt""><span>DuckDuckGo</span><input type=""radio"" name=""search"" value=""duckduckgo"" {8} onchange=""setOpt('search','duckduckgo')""></label>
        <label class=""opt""><span>Google</span><input type=""radio"" name=""search"" value=""google"" {9} onchange=""setOpt('search','google')""></label>
        <label class=""opt""><span>Brave Search</span><input type=""radio"" name=""search"" value=""brave"" {10} onchange=""setOpt('search','brave')""></label>
        <label class=""opt""><span>Bing</span><input type=""radio"" name=""search"" value=""bing"" {11} onchange=""setOpt('search','bing')""></label>
      </div>

      <div class=""row-actions"">
        <button type=""button"" onclick=""finish()"">Skip setup</button>
        <button type=""button"" class=""primary"" onclick=""go(2)"">Next</button>
      </div>
    </div>

    <div class=""step"" id=""step2"">
      <div class=""progress"">Step 2 of 3</div>
      <h1>Performance &amp; privacy</h1>
      <p class=""desc"">Pick how aggressively inactive tabs should sleep to save RAM.</p>

      <div class=""opt-group"">
        <label class=""opt"">
          <div>Eco<small>Sleep inactive tabs after 45s and limit background RAM</small></div>
          <input type=""radio"" name=""profile"" value=""eco"" {12} onchange=""setOpt('profile','eco')"">
        </label>
        <label class=""opt"">
          <div>Balanced<small>Sleep inactive tabs after 3 minutes</small></div>
          <input type=""radio"" name=""profile"" value=""balanced"" {13} onchange=""setOpt('profile','balanced')"">
        </label>
        <label class=""opt"">
          <div>Performance<small>Keep all background tabs awake</small></div>
          <input type=""radio"" name=""profile"" value=""performance"" {14} onchange=""setOpt('profile','performance')"">
        </label>
      </div>

      <div class=""opt-group"">
        <label class=""opt"">
          <span>Block ads &amp; trackers</span>
          <input type=""checkbox"" {15} onchange=""setOpt('adblock', this.checked ? '1' : '0')"">
        </label>
        <label class=""opt"">
          <span>Show bookmarks bar</span>
          <input type=""checkbox"" {16} onchange=""setOpt('bmbar', this.checked ? '1' : '0')"">
        </label>
      </div>

      <div class=""row-actions"">
        <button type=""button"" onclick=""go(1)"">Back</button>
        <button type=""button"" class=""primary"" onclick=""go(3)"">Next</button>
      </div>
    </div>

    <div class=""step"" id=""step3"">
      <div class=""progress"">Step 3 of 3</div>
      <h1>Extensions &amp; defaults</h1>
      <p class=""desc"">Optional extras before you start browsing.</p>

      <button class=""util-btn"" type=""button"" onclick=""postMsg({{action:'open_extensions'}})"">
        Add Chrome extensions or userscripts...
      </button>
      <button class=""util-btn"" type=""button"" onclick=""postMsg({{action:'open_default_apps'}})"">
        Set Shrike as default browser in Windows...
      </button>

      <div class=""row-actions"">
        <button type=""button"" onclick=""go(2)"">Back</button>
        <button type=""button"" class=""primary"" onclick=""finish()"">Start Browsing</button>
      </div>
    </div>
  </div>

  <script>
    function postMsg(obj) {{
      if (window.chrome && window.chrome.webview) {{
        window.chrome.webview.postMessage(JSON.stringify(obj));
      }}
    }}
    function setOpt(k, v) {{ postMsg({{ action: 'set_opt', key: k, value: v }}); }}
    function setTheme(t) {{
      setOpt('theme', t);
      var dark = (t === 'dark');
      document.body.style.background = dark
        ? 'radial-gradient(ellipse 75% 45% at 50% 0%, rgba(138,180,248,0.12), transparent 70%), #0f1013'
        : 'radial-gradient(ellipse 75% 45% at 50% 0%, rgba(26,115,232,0.08), transparent 70%), #f5f7fb';
      document.body.style.color = dark ? '#eef0f4' : '#181c24';
      var box = document.querySelector('.box');
      if (box) {{
        box.style.background = dark ? '#16181d' : '#ffffff';
        box.style.borderColor = dark ? '#2a2d35' : '#dce1eb';
      }}
    }}
    function go(n) {{
      document.querySelectorAll('.step').forEach(function(el) {{ el.classList.remove('active'); }});
      document.getElementById('step' + n).classList.add('active');
    }}
    function finish() {{ postMsg({{ action: 'finish_setup' }}); }}
  </script>
</body>
</html>",
                bg, text, box, border, muted, accent,
                Settings.DarkTheme ? "checked" : "",
                !Settings.DarkTheme ? "checked" : "",
                Settings.SearchEngine == "duckduckgo" ? "checked" : "",
                Settings.SearchEngine == "google" ? "checked" : "",
                Settings.SearchEngine == "brave" ? "checked" : "",
                Settings.SearchEngine == "bing" ? "checked" : "",
                Settings.PowerProfile == "eco" ? "checked" : "",
                Settings.PowerProfile == "balanced" ? "checked" : "",
                Settings.PowerProfile == "performance" ? "checked" : "",
                Settings.AdBlockEnabled ? "checked" : "",
                Settings.ShowBookmarksBar ? "checked" : "",
                glow);
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }
}
