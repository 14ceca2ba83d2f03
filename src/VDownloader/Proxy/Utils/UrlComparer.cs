using System.Text.RegularExpressions;

namespace VDownloader.Proxy.Utils
{
    /// <summary>
    /// Brings URLs to the form in which they are compared.
    /// </summary>
    public static class UrlComparer<T>
    {
        /// <summary>
        /// The URL without characters that can't stand in one: white space, quotes, backslashes
        /// and control characters.
        /// </summary>
        public static string RemoveInvalidCharacters(string url)
        {
            return Regex.Replace(url, @"[\s""'\\\p{Cc}]", "");
        }
    }
}
