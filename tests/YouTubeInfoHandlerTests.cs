/*
 * Drives the site handler with built watch pages, checking that mirrors map back to their page and
 * that their video is stored under the page title.
 */
using System;
using System.IO;
using VDownloader.Proxy.Extension;
using VDownloader.Proxy.Extenstion.VideoInfoHandling;
using Xunit;

namespace VDownloader.Tests
{
    public class YouTubeInfoHandlerTests
    {
        private const string Watch = "http://www.youtube.com/watch?v=abc";
        private const string Mirror1 = "http://127.0.0.1:8080/videoplayback?id=abc&signature=S1&expire=9";
        private const string Mirror2 = "http://127.0.0.1:8080/videoplayback?id=abc&signature=S2&expire=9";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own cache folder.
        /// </summary>
        private string folder = Directory.CreateTempSubdirectory().FullName;
        private CacheManager cache;
        private YouTubeInfoHandler handler;

        public YouTubeInfoHandlerTests()
        {
            cache = new CacheManager(folder);
            handler = new YouTubeInfoHandler(cache);
            // Every test starts with the watch page already read, listing two mirrors under one
            // title.
            Assert.True(handler.HandlePage(Watch, Page("Test Clip", "34|" + Mirror1 + ",5|" + Mirror2)));
        }

        private static string Page(string title, string fmtUrlMap)
        {
            // Builds a title meta tag and a player config holding the percent-encoded fmt_url_map.
            return "<meta name=\"title\" content=\"" + title + "\">\n" +
                "var swfConfig = {\"url\": \"http:\\/\\/127.0.0.1\\/player.swf\", \"args\": {\"fmt_url_map\": \"" +
                Uri.EscapeDataString(fmtUrlMap) + "\", \"t\": \"x\"}};";
        }

        [Fact]
        public void MapsMirrorsToPageAndStoresTheirVideoUnderTitle()
        {
            Assert.Equal(Watch, handler.GetPageURL(Mirror1));
            Assert.Equal(Watch, handler.GetPageURL(Mirror2));
            // A later page listing Mirror1 again must leave it mapped to the first page.
            Assert.True(handler.HandlePage("http://youtu.be/def", Page("Other", "34|" + Mirror1)));
            Assert.True(handler.HandlePage("http://youtu.be/ghi", Page("Empty", "")));
            Assert.True(handler.HandlePage("http://youtu.be/jkl", "<html></html>"));
            // A URL outside the site is refused, so its mirror stays unmapped.
            Assert.False(handler.HandlePage("http://example.com/watch?v=abc", Page("None", "34|http://example.com/v")));
            Assert.Equal(Watch, handler.GetPageURL(Mirror1));
            Assert.Null(handler.GetPageURL("http://example.com/v"));

            using (Stream stream = cache.GetCacheItemTargetStream(Mirror2))
                stream.Write(new byte[] { 1, 2, 3 });
            cache.CloseStream(Mirror2);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "Test Clip")));
            // Both mirrors carry the same title, hence the same file, so Mirror1 counts as cached
            // too.
            Assert.True(cache.IsCached(Mirror1));
        }

        [Fact]
        public void ComparesMirrorsByHostSignatureIdAndExpire()
        {
            // An extra itag parameter still matches, while another signature or host does not.
            Assert.Equal(Watch, handler.GetPageURL(Mirror1 + "&itag=34"));
            Assert.Null(handler.GetPageURL(Mirror1.Replace("S1", "S3")));
            Assert.Null(handler.GetPageURL(Mirror1.Replace("127.0.0.1", "127.0.0.2")));
        }
    }
}
