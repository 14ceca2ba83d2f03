namespace VD.Core.Video.Impl
{
    /// <summary>
    /// Reads the video URLs that a watch page lists.
    /// </summary>
    public class YouTubeDownloader : IVideoInfoAnalyzer, IURLNormalizer
    {
        /// <summary>
        /// Turns one fmt_url_map entry, itag|url, into the location of its URL.
        /// </summary>
        public static ResourceLocation ParseFmtURL(string entry, string swfURL)
        {
            return new ResourceLocation(entry.Substring(entry.IndexOf('|') + 1));
        }
    }
}
