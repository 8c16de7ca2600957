/*
 * Normalizes a URL using four StringTable strings. When the URL starts with one prefix, every
 * occurrence of a second string is replaced by a third; when it lacks a fourth string as its
 * prefix, that string is prepended; otherwise it is returned unchanged. A null url throws.
 */
using App.Resources;

namespace DistributedLicense.Utils
{
    public static class UrlHelper
    {
        public static string ToHttps(string url)
        {
            if (url.StartsWith(StringTable.GetString44()))
            {
                return url.Replace(StringTable.GetString45(), StringTable.GetString46());
            }

            if (!url.StartsWith(StringTable.GetString47()))
            {
                return StringTable.GetString47() + url;
            }

            return url;
        }
    }
}
