/*
 * Manages browser extensions on a WebView2 profile, keeps their folder paths and enabled flags in
 * the persisted settings, and builds injection code for userscripts. AttachProfileAsync stores the
 * profile and, on its first call with a non-null profile, loads each saved extension whose folder
 * has a manifest. Install, enable and remove act on the profile and rewrite the settings list,
 * matching records by full path while ignoring case. Each ends in RefreshAsync, which rebuilds the
 * _loaded list from the profile, pairs entries with saved folders by manifest name and raises
 * ExtensionsChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace FeatherBrowser
{
    /// <summary>Chrome extension loading (WebView2 AddBrowserExtension), popups, and userscript injection.</summary>
    public sealed class ExtensionHost
    {
        private readonly BrowserStorage _storage;
        /// <summary>
        /// Stays null until AttachProfileAsync receives a non-null profile; until then RefreshAsync
        /// does nothing and InstallFromPathAsync throws.
        /// </summary>
        private CoreWebView2Profile _profile;
        /// <summary>
        /// Set on the first non-null attach so saved extensions are added only once; later attaches
        /// only replace _profile.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// RefreshAsync rebuilds this list in full, and GetLoadedExtensions hands out a read-only
        /// view of it, so callers see later refreshes.
        /// </summary>
        private readonly List<LoadedExtensionInfo> _loaded = new List<LoadedExtensionInfo>();

        /// <summary>
        /// Raised with no arguments at the end of every RefreshAsync, after _loaded has been
        /// rebuilt.
        /// </summary>
        public event Action ExtensionsChanged;

        public ExtensionHost(BrowserStorage storage)
        {
            _storage = storage;
        }

        public IList<LoadedExtensionInfo> GetLoadedExtensions()
        {
            return _loaded.AsReadOnly();
        }

        public async Task AttachProfileAsync(CoreWebView2Profile profile)
        {
            if (profile == null)
            {
                return;
            }

            // The profile is replaced even on repeat calls, so later refreshes and installs use
            // the newest one, but the loading below runs once.
            _profile = profile;
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            // First-run sample: unpacked MV3 extension.
            if (_storage.Settings.Extensions.Count == 0)
            {
                // The bundled sample is registered only when no extension has ever been saved, and
                // only if its folder and manifest exist.
                var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "bundled_extensions", "quick_notes_mv3");
                if (Directory.Exists(sample) && File.Exists(Path.Combine(sample, "manifest.json")))
                {
                    _storage.Settings.Extensions.Add(new ExtensionRecord { Path = sample, Enabled = true });
                    _storage.SaveSettings();
                }
            }

            // Iterates a copy, so a change to the settings list during the awaits cannot break
            // enumeration; records without manifest.json are skipped but kept in settings.
            foreach (var rec in _storage.Settings.Extensions.ToArray())
            {
                if (string.IsNullOrEmpty(rec.Path) || !File.Exists(Path.Combine(rec.Path, "manifest.json")))
                {
                    continue;
                }

                try
                {
                    // Extensions load enabled, and those saved as disabled are switched off right
                    // after; any failure is swallowed so one bad folder does not stop the rest.
                    var ext = await _profile.AddBrowserExtensionAsync(rec.Path);
                    if (!rec.Enabled)
                    {
                        await ext.EnableAsync(false);
                    }
                }
                catch
                {
                    // Duplicate/corrupt extension — skip quietly.
                }
            }

            await RefreshAsync();
        }

        public async Task RefreshAsync()
        {
            if (_profile == null)
            {
                return;
            }

            IReadOnlyList<CoreWebView2BrowserExtension> list = await _profile.GetBrowserExtensionsAsync();
            // Cleared before refilling, so the list mirrors only what the profile currently
            // reports.
            _loaded.Clear();
            foreach (var ext in list)
            {
                // The profile gives no folder, so the path is recovered by matching the
                // extension's name against the name field of each saved manifest.
                string path = FindSavedPathByName(ext.Name);
                // Unmatched entries whose name starts with this prefix are left out; other
                // unmatched entries stay listed with an empty path.
                if (string.IsNullOrEmpty(path) && ext.Name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string desc = "", popup = "";
                if (!string.IsNullOrEmpty(path))
                {
                    // Description and popup come from the manifest only when a folder was found;
                    // otherwise both stay empty.
                    ReadManifestMeta(path, out desc, out popup);
                }

                // Raw keeps the profile's extension object, which SetEnabledAsync and RemoveAsync
                // act on directly.
                _loaded.Add(new LoadedExtensionInfo
                {
                    Id = ext.Id,
                    Name = ext.Name,
                    Description = desc,
                    Path = path ?? "",
                    PopupRelativePath = popup ?? "",
                    IsEnabled = ext.IsEnabled,
                    Raw = ext
                });
            }

            if (ExtensionsChanged != null)
            {
                ExtensionsChanged();
            }
        }

        public async Task InstallFromPathAsync(string folderOrZipPath)
        {
            if (_profile == null)
            {
                throw new InvalidOperationException("Profile not initialized yet.");
            }

            string extractedRoot;
            // A file counts as an archive only by its .zip extension; it is unpacked into a folder
            // named after it under ExtensionsDir, replacing any folder already there.
            if (File.Exists(folderOrZipPath) && folderOrZipPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                extractedRoot = ExtractZipSafely(folderOrZipPath, _storage.ExtensionsDir);
            }
            else if (Directory.Exists(folderOrZipPath))
            {
                // Accept the extension folder, or a parent containing exactly one child manifest.
                extractedRoot = FindManifestRoot(folderOrZipPath);
                if (extractedRoot == null)
                {
                    throw new InvalidOperationException("Selected folder does not contain manifest.json.");
                }
            }
            else
            {
                throw new InvalidOperationException("Select an unpacked extension folder or .zip file.");
            }

            CoreWebView2BrowserExtension ext = await _profile.AddBrowserExtensionAsync(extractedRoot);
            // A fresh install is enabled whatever state was saved for it before.
            await ext.EnableAsync(true);

            string resolved = Path.GetFullPath(extractedRoot);
            // Drops every record for the same folder before adding one, so reinstalling leaves a
            // single enabled record.
            _storage.Settings.Extensions.RemoveAll(e =>
                string.Equals(Path.GetFullPath(e.Path ?? ""), resolved, StringComparison.OrdinalIgnoreCase));
            _storage.Settings.Extensions.Add(new ExtensionRecord { Path = resolved, Enabled = true });
            _storage.SaveSettings();

            await RefreshAsync();
        }

        public async Task SetEnabledAsync(LoadedExtensionInfo info, bool enabled)
        {
            if (info == null || info.Raw == null)
            {
                return;
            }

            // The live extension changes first; settings are touched only when the entry was
            // matched to a saved folder.
            await info.Raw.EnableAsync(enabled);

            if (!string.IsNullOrEmpty(info.Path))
            {
                string fullPath = Path.GetFullPath(info.Path);
                // Every record with the same full path is updated, so duplicate records agree.
                foreach (var rec in _storage.Settings.Extensions)
                {
                    if (string.Equals(Path.GetFullPath(rec.Path ?? ""), fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        rec.Enabled = enabled;
                    }
                }

                _storage.SaveSettings();
            }

            await RefreshAsync();
        }

        public async Task RemoveAsync(LoadedExtensionInfo info)
        {
            if (info == null || info.Raw == null)
            {
                return;
            }

            await info.Raw.RemoveAsync();

            if (!string.IsNullOrEmpty(info.Path))
            {
                string fullPath = Path.GetFullPath(info.Path);
                // All records for the folder are dropped so the next attach does not load the
                // extension again.
                _storage.Settings.Extensions.RemoveAll(e =>
                    string.Equals(Path.GetFullPath(e.Path ?? ""), fullPath, StringComparison.OrdinalIgnoreCase));
                _storage.SaveSettings();
            }

            await RefreshAsync();
        }

        // ---------------- Manifest helpers ----------------

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Returns the first saved folder whose manifest name equals extName ignoring case, or
        /// null; missing or malformed manifests are passed over.
        /// </summary>
        private string FindSavedPathByName(string extName)
        {
            foreach (var rec in _storage.Settings.Extensions)
            {
                if (string.IsNullOrEmpty(rec.Path))
                {
                    continue;
                }

                string manifest = Path.Combine(rec.Path, "manifest.json");
                if (!File.Exists(manifest))
                {
                    continue;
                }

                try
                {
                    // Manifests are re-read on each call, so RefreshAsync reads them once per
                    // extension it lists.
                    var dict = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest, Encoding.UTF8));
                    object name;
                    if (dict != null && dict.TryGetValue("name", out name) &&
                        string.Equals(Convert.ToString(name), extName, StringComparison.OrdinalIgnoreCase))
                    {
                        return rec.Path;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Both outputs start empty and stay empty on a missing file, bad JSON or absent keys,
        /// since every exception is caught.
        /// </summary>
        private static void ReadManifestMeta(string folder, out string description, out string popupRel)
        {
            description = "";
            popupRel = "";
            try
            {
                string manifest = Path.Combine(folder, "manifest.json");
                if (!File.Exists(manifest))
                {
                    return;
                }

                var dict = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest, Encoding.UTF8));
                if (dict == null)
                {
                    return;
                }

                object desc;
                if (dict.TryGetValue("description", out desc))
                {
                    description = Convert.ToString(desc) ?? "";
                }

                object action;
                // The action key is tried first; browser_action is used only when action is
                // absent.
                if (!dict.TryGetValue("action", out action))
                {
                    dict.TryGetValue("browser_action", out action);
                }

                var actionDict = action as Dictionary<string, object>;
                object popup;
                if (actionDict != null && actionDict.TryGetValue("default_popup", out popup))
                {
                    // Leading slashes are removed to keep the path relative to the extension
                    // folder, e.g. "/popup/index.html" becomes "popup/index.html".
                    popupRel = (Convert.ToString(popup) ?? "").TrimStart('/');
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unpacks into destRoot plus the archive's name without extension, deleting any earlier
        /// folder of that name, and returns the folder holding manifest.json.
        /// </summary>
        public static string ExtractZipSafely(string zipPath, string destRoot)
        {
            string name = Path.GetFileNameWithoutExtension(zipPath);
            string target = Path.GetFullPath(Path.Combine(destRoot, name));
            if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }

            Directory.CreateDirectory(target);
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    string outPath = Path.GetFullPath(Path.Combine(target, entry.FullName));
                    // Each entry must resolve to target or inside it; "../x.js" resolves above
                    // target and stops extraction with an exception. The appended separator keeps
                    // a sibling such as target + "2" from passing the prefix test.
                    if (!outPath.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(outPath, target, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Unsafe zip path entry: " + entry.FullName);
                    }

                    // An empty Name marks a directory entry, whose full name ends in a slash, so
                    // it only needs creating.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(outPath);
                    }
                    else
                    {
                        // Parent folders are created because archives may list files without their
                        // directory entries; existing files are overwritten.
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        entry.ExtractToFile(outPath, true);
                    }
                }
            }

            // With no manifest at the top or in a single wrapping folder, the unpacked folder is
            // deleted, ignoring failures, and an error is thrown.
            string root = FindManifestRoot(target);
            if (root == null)
            {
                try
                {
                    Directory.Delete(target, true);
                }
                catch
                {
                }

                throw new InvalidOperationException("Archive does not contain manifest.json.");
            }

            return root;
        }

        /// <summary>
        /// Looks one level down only when there is exactly one subdirectory: a lone
        /// myext\manifest.json gives myext, but two subfolders give null even if one holds a
        /// manifest.
        /// </summary>
        private static string FindManifestRoot(string folder)
        {
            if (File.Exists(Path.Combine(folder, "manifest.json")))
            {
                return folder;
            }

            string[] subs = Directory.GetDirectories(folder);
            if (subs.Length == 1 && File.Exists(Path.Combine(subs[0], "manifest.json")))
            {
                return subs[0];
            }

            return null;
        }

        // ---------------- Userscripts (Tampermonkey-like) ----------------

        public static string BuildUserscriptWrapper(UserscriptItem item)
        {
            string body;
            if (item.IsCss)
            {
                // JSON serialization turns the CSS and id into JavaScript string literals, so
                // quotes or newlines in them cannot end the literal; the id defaults to "us".
                string css = Json.Serialize(item.Code ?? "");
                string id = Json.Serialize(item.Id ?? "us");
                // Falls back to documentElement when the page has no head element yet.
                body = "(function(){var s=document.createElement('style');s.setAttribute('data-feather', " + id +
                       ");s.textContent=" + css + ";(document.head||document.documentElement).appendChild(s);})();";
            }
            else
            {
                // Code runs inside a function so its top-level variables stay local; the newlines
                // keep a trailing line comment from swallowing the closing brackets.
                body = "(function(){\n" + (item.Code ?? "") + "\n})();";
            }

            // A missing, blank or "*" match runs the body on every page.
            string match = (item.Match ?? "*").Trim();
            if (string.IsNullOrEmpty(match) || match == "*")
            {
                return body;
            }

            string matchJson = Json.Serialize(match);
            // Any other match is a plain substring test on the full URL, not a pattern:
            // "example.com/docs" applies to every address containing that text.
            return "if (location.href.indexOf(" + matchJson + ") !== -1) { " + body + " }";
        }
    }
}
