/*
 * Holds plain data for the browser: a search engine entry with a key, display name and URL
 * template, and a bookmark's title and URL.
 */
namespace FeatherBrowser
{
    public sealed class SearchEngineInfo
    {
        public string Key;
        public string Name;
        public string Template;

        public SearchEngineInfo(string key, string name, string template)
        {
            Key = key;
            Name = name;
            Template = template;
        }
    }

    public sealed class BookmarkItem
    {
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
