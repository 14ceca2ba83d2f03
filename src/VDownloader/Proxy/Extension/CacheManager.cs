using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NLog;
using VD.Core;

namespace VDownloader.Proxy.Extension
{
    /// <summary>
    /// Keeps each video as a file in one folder: under its page's title when a page listed it,
    /// otherwise under a name made from its URL. The file is written under a temporary name until
    /// CloseStream, so an abandoned capture never counts as cached.
    /// </summary>
    public class CacheManager : ICache
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private string folder;
        private Dictionary<string, string> titles = new Dictionary<string, string>();
        private Dictionary<string, FileStream> streams = new Dictionary<string, FileStream>();

        public CacheManager(string folder)
        {
            this.folder = Directory.CreateDirectory(folder).FullName;
        }

        public bool IsCached(string url)
        {
            lock (streams)
            {
                return File.Exists(GetFileName(url));
            }
        }

        public Stream GetCacheItemTargetStream(string url)
        {
            lock (streams)
            {
                FileStream stream = File.Create(GetFileName(url) + ".part");
                streams[url] = stream;
                return stream;
            }
        }

        public void CloseStream(string url)
        {
            lock (streams)
            {
                if (streams.Remove(url, out FileStream stream))
                {
                    stream.Close();
                    File.Move(stream.Name, GetFileName(url), true);
                    logger.Info("Cached {0}", url);
                }
            }
        }

        public void SetCacheItem(ResourceLocation[] mirrors, string url, string title)
        {
            lock (streams)
            {
                // As in the page handler's map, the first page that lists a mirror keeps it.
                foreach (ResourceLocation mirror in mirrors)
                {
                    titles.TryAdd(mirror.URL, title);
                }
            }
        }

        private string GetFileName(string url)
        {
            string name = titles.GetValueOrDefault(url)
                ?? Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 8) + "-" + Path.GetFileName(new Uri(url).AbsolutePath);
            return Path.Combine(folder, Regex.Replace(name, @"[^\w .-]", "_"));
        }
    }
}
