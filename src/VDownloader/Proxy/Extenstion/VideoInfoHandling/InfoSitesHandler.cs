using System.Collections.Generic;
using System.Text.RegularExpressions;
using NLog;
using VD.Core;
using VD.Core.Video;
using VDownloader.Proxy.Extension;
using VDownloader.Proxy.Utils;

namespace VDownloader.Proxy.Extenstion.VideoInfoHandling
{
    /// <summary>
    /// Base of the handlers that read a video site's watch pages, map each video URL back to its
    /// page and record the video's mirrors and title in the cache.
    /// </summary>
    public abstract class InfoSitesHandler
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Video URL to page URL; keys compare by URLComparer.
        /// </summary>
        protected Dictionary<string, string> videoURLMap;
        private ICache cacheManager;

        protected InfoSitesHandler(ICache cacheManager)
        {
            this.cacheManager = cacheManager;
            videoURLMap = new Dictionary<string, string>(URLComparer);
        }

        protected abstract Regex ReferrerRegex { get; }

        protected abstract Regex InfoRegex { get; }

        protected abstract IVideoInfoAnalyzer InfoAnalyzer { get; }

        protected abstract IEqualityComparer<string> URLComparer { get; }

        protected abstract string VideoIdentityParam { get; }

        protected abstract IURLNormalizer URLNormalizer { get; }

        protected abstract bool CheckRefererForInfoURL { get; }

        protected abstract void ParsePageData(string pageData, string requestedURL);

        protected abstract string ComposeRefererFromInfoURL(string infoURL);

        /// <summary>
        /// Reads the page when the URL is one of the site's watch pages; says whether it did.
        /// </summary>
        public bool HandlePage(string requestedURL, string pageData)
        {
            if (!ReferrerRegex.IsMatch(requestedURL))
            {
                return false;
            }
            ParsePageData(pageData, requestedURL);
            return true;
        }

        /// <summary>
        /// The URL of the page that listed the video URL, or null.
        /// </summary>
        public string GetPageURL(string videoURL)
        {
            videoURLMap.TryGetValue(UrlComparer<string>.RemoveInvalidCharacters(videoURL), out string pageURL);
            return pageURL;
        }

        protected void SetCacheItem(ResourceLocation[] mirrors, string url, string title)
        {
            cacheManager.SetCacheItem(mirrors, url, title);
        }
    }
}
