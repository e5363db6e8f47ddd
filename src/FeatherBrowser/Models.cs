/*
 * Plain data holders for browsing history, userscripts, extension entries and browser settings.
 * Only BrowserSettings has behaviour: its constructor fills defaults, and ApplyProfile overwrites
 * a few fields from a named preset.
 */
using System.Collections.Generic;

namespace FeatherBrowser
{
    public sealed class HistoryItem
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public long TimestampUtc { get; set; }
    }

    public sealed class UserscriptItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Match { get; set; }
        public bool IsCss { get; set; }
        public bool Enabled { get; set; }
        public string Code { get; set; }
    }

    public sealed class ExtensionRecord
    {
        public string Path { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class BrowserSettings
    {
        public string PowerProfile { get; set; }
        public int AutoSuspendSeconds { get; set; }
        public bool AdBlockEnabled { get; set; }
        public bool TrackingPrevention { get; set; }
        public bool HardwareAcceleration { get; set; }
        public bool ShowBookmarksBar { get; set; }
        public bool DarkTheme { get; set; }
        public bool FirstRunCompleted { get; set; }
        public string SearchEngine { get; set; }
        public string Homepage { get; set; }
        public List<string> CustomBlockRules { get; set; }
        public List<string> AdBlockWhitelist { get; set; }
        public List<ExtensionRecord> Extensions { get; set; }

        /// <summary>
        /// The defaults for AutoSuspendSeconds, AdBlockEnabled and TrackingPrevention equal the
        /// "eco" preset, so a new instance already matches what ApplyProfile("eco") would set for
        /// those fields.
        /// </summary>
        public BrowserSettings()
        {
            PowerProfile = "eco";
            AutoSuspendSeconds = 45;
            AdBlockEnabled = true;
            TrackingPrevention = true;
            HardwareAcceleration = true;
            ShowBookmarksBar = false;
            DarkTheme = true;
            FirstRunCompleted = false;
            SearchEngine = "duckduckgo";
            Homepage = "feather://newtab";
            // The lists start empty rather than null, so callers can add to them right away.
            CustomBlockRules = new List<string>();
            AdBlockWhitelist = new List<string>();
            Extensions = new List<ExtensionRecord>();
        }

        /// <summary>
        /// PowerProfile is stored even when the name is not recognised. In that case nothing else
        /// changes. Matching uses case-sensitive string equality, so "Eco" falls through every
        /// branch and only PowerProfile is updated.
        /// </summary>
        public void ApplyProfile(string profile)
        {
            PowerProfile = profile;
            if (profile == "eco")
            {
                AutoSuspendSeconds = 45;
                AdBlockEnabled = true;
                TrackingPrevention = true;
            }
            else if (profile == "balanced")
            {
                // Each preset sets AdBlockEnabled and TrackingPrevention to true, so the presets
                // differ only in AutoSuspendSeconds: 45, 180 or 0.
                AutoSuspendSeconds = 180;
                AdBlockEnabled = true;
                TrackingPrevention = true;
            }
            else if (profile == "performance")
            {
                AutoSuspendSeconds = 0;
                AdBlockEnabled = true;
                TrackingPrevention = true;
            }
        }
    }
}
