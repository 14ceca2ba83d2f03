using System;

namespace VDownloader.Proxy.Utils
{
    /// <summary>
    /// Cuts values out of page text.
    /// </summary>
    public static class TextUtil
    {
        /// <summary>
        /// The text between the first start and the next end after it; null when either is absent.
        /// </summary>
        public static string JustAfter(string text, string start, string end)
        {
            int from = text.IndexOf(start, StringComparison.Ordinal);
            int to = from < 0 ? -1 : text.IndexOf(end, from + start.Length, StringComparison.Ordinal);
            return to < 0 ? null : text.Substring(from + start.Length, to - from - start.Length);
        }
    }
}
