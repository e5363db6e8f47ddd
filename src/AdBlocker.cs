/*
 * Decides whether a resource request should be blocked. The request's host is checked against a
 * domain set (built-in plus custom rules), and its full URL against substring rules, unless the
 * host of the requesting page is whitelisted. UpdateRules builds new collections and swaps all
 * three references under a lock. ShouldBlock copies the references under the same lock, then reads
 * them without holding it. The constructor runs UpdateRules, so rules exist before the first
 * check, and each block atomically increments a shared counter.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FeatherBrowser
{
    // Ad / telemetry blocker.
    //
    // The built-in domain list is intentionally small and well known. Anything
    // spectacularly common (DoubleClick, Google Analytics, Facebook Pixel, etc.)
    // is included. Custom rules and a whitelist can be supplied via UpdateRules.
    //
    // Matching rules:
    //   - host match:       "bad.example.com"  (also matches any subdomain)
    //   - substring match:  rules containing '/' or '*' ('*' is removed,
    //                       the rest is treated as contains)
    //   - lines starting with '#' are ignored
    // Case-insensitive, always whitespace-trimmed.
    public sealed class AdBlocker
    {
        // Built-in list of well-known ad and tracking domains.
        private static readonly string[] DefaultDomains = new[]
        {
            "doubleclick.net",
            "googlesyndication.com",
            "googleadservices.com",
            "google-analytics.com",
            "googletagmanager.com",
            "googletagservices.com",
            "adservice.google.com",
            "pagead2.googlesyndication.com",
            "connect.facebook.net",
            "pixel.facebook.com",
            "an.facebook.com",
            "ads-twitter.com",
            "analytics.twitter.com",
            "ads.linkedin.com",
            "px.ads.linkedin.com",
            "bat.bing.com",
            "criteo.com",
            "criteo.net",
            "outbrain.com",
            "taboola.com",
            "scorecardresearch.com",
            "quantserve.com",
            "pubmatic.com",
            "rubiconproject.com",
            "openx.net",
            "adnxs.com",
            "casalemedia.com",
            "amazon-adsystem.com",
            "moatads.com",
            "hotjar.com",
            "mixpanel.com",
            "segment.io",
            "segment.com",
            "amplitude.com",
            "sentry.io",
            "newrelic.com",
            "nr-data.net",
            "clarity.ms",
            "mc.yandex.ru",
            "adroll.com",
            "chartbeat.com",
            "branch.io",
            "appsflyer.com",
            "adjust.com",
            "coinhive.com",
            "coin-hive.com",
            "jsecoin.com",
        };

        /// <summary>
        /// Guards only the swap and snapshot of the three collection references; the collections
        /// themselves are not changed once published.
        /// </summary>
        private readonly object _lock = new object();
        private HashSet<string> _blockedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string> _substrings = new List<string>();
        private HashSet<string> _whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool Enabled { get; set; }

        /// <summary>
        /// Volatile.Read lets other threads see the count kept by Interlocked.Increment without
        /// taking the lock.
        /// </summary>
        public int TotalBlocked => Volatile.Read(ref _totalBlocked);
        private int _totalBlocked;

        public AdBlocker(bool enabled,
                         IEnumerable<string> customRules,
                         IEnumerable<string> whitelist)
        {
            Enabled = enabled;
            UpdateRules(customRules, whitelist);
        }

        public void UpdateRules(IEnumerable<string> customRules, IEnumerable<string> whitelist)
        {
            // Every update starts again from the defaults, so new custom rules replace earlier
            // ones rather than adding to them.
            var fresh = new HashSet<string>(DefaultDomains, StringComparer.OrdinalIgnoreCase);
            var subs = new List<string>();
            if (customRules != null)
            {
                foreach (string rawRule in customRules)
                {
                    string rule = (rawRule ?? "").Trim().ToLowerInvariant();
                    // Rules that are empty once asterisks are stripped, such as "*" or "**", are
                    // skipped; an empty substring would make Contains match every URL.
                    if (string.IsNullOrEmpty(rule.Trim('*')) || rule.StartsWith("#")) continue;
                    if (rule.Contains("/") || rule.Contains("*"))
                    {
                        // Rough substring / wildcard support.
                        subs.Add(rule.Replace("*", ""));
                    }
                    else
                    {
                        fresh.Add(rule);
                    }
                }
            }
            var wl = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (whitelist != null)
            {
                foreach (string raw in whitelist)
                {
                    // A leading dot is dropped, so ".example.com" behaves like "example.com",
                    // which already covers subdomains through HostMatchesSet.
                    string d = (raw ?? "").Trim().TrimStart('.').ToLowerInvariant();
                    if (!string.IsNullOrEmpty(d)) wl.Add(d);
                }
            }
            // The new collections are built before locking, so the lock covers just three
            // assignments and a reader gets all old or all new references.
            lock (_lock)
            {
                _blockedDomains = fresh;
                _substrings = subs;
                _whitelist = wl;
            }
        }

        // Returns true iff `host` or any of its parent domains is in `set`.
        private static bool HostMatchesSet(string host, HashSet<string> set)
        {
            if (string.IsNullOrEmpty(host) || set.Count == 0) return false;
            if (set.Contains(host)) return true;
            // For host "a.b.example.com" this checks "b.example.com", "example.com", then "com";
            // the i + 1 < Length test stops a trailing dot from producing an empty suffix.
            for (int i = host.IndexOf('.'); i >= 0 && i + 1 < host.Length; i = host.IndexOf('.', i + 1))
            {
                string suffix = host.Substring(i + 1);
                if (set.Contains(suffix)) return true;
            }
            return false;
        }

        // Primary check for individual resource requests.
        public bool ShouldBlock(string requestUrl, string pageUrl)
        {
            // Disabled, nothing is blocked and the counter is untouched.
            if (!Enabled) return false;
            if (string.IsNullOrEmpty(requestUrl)) return false;
            // Always let through what users expect to work.
            if (!requestUrl.StartsWith("http://",  StringComparison.OrdinalIgnoreCase) &&
                !requestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // A URL with an http(s) prefix that still fails to parse is allowed rather than
            // causing an error.
            if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out Uri uri)) return false;

            HashSet<string> blocked;
            List<string> subs;
            HashSet<string> wl;
            // Local copies keep the check consistent even if UpdateRules swaps the collections
            // midway.
            lock (_lock)
            {
                blocked = _blockedDomains;
                subs = _substrings;
                wl = _whitelist;
            }

            // Per-host whitelist: nothing is blocked on pages whose host
            // is whitelisted.
            if (!string.IsNullOrEmpty(pageUrl) &&
                Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri pageU) &&
                HostMatchesSet(pageU.Host, wl))
            {
                // A missing or unparseable page URL gives no exemption, so the checks below still
                // run.
                return false;
            }

            // Fast domain / suffix match.
            if (HostMatchesSet(uri.Host, blocked))
            {
                Interlocked.Increment(ref _totalBlocked);
                return true;
            }

            // Substring rules (e.g. "/pixel/").
            string low = requestUrl.ToLowerInvariant();
            // Both sides are lowercase (rules were lowercased in UpdateRules), so this is a
            // case-insensitive match over the whole URL, including path and query.
            for (int i = 0; i < subs.Count; i++)
            {
                if (low.Contains(subs[i]))
                {
                    Interlocked.Increment(ref _totalBlocked);
                    return true;
                }
            }
            // Requests that pass are not counted; only block decisions increment the total.
            return false;
        }
    }
}
