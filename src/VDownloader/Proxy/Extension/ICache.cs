using System.IO;
using VD.Core;

namespace VDownloader.Proxy.Extension
{
    /// <summary>
    /// Where captured videos are kept. Capture threads call it, so it is safe to call from several
    /// threads.
    /// </summary>
    public interface ICache
    {
        /// <summary>
        /// True once the video was stored whole, that is once CloseStream was called for it.
        /// </summary>
        bool IsCached(string url);

        /// <summary>
        /// The stream the video's bytes are written to.
        /// </summary>
        Stream GetCacheItemTargetStream(string url);

        /// <summary>
        /// Closes the video's stream and marks the video as cached.
        /// </summary>
        void CloseStream(string url);

        /// <summary>
        /// Records a watch page's mirrors and title: a video from any of those mirrors is that
        /// page's video.
        /// </summary>
        void SetCacheItem(ResourceLocation[] mirrors, string url, string title);
    }
}
