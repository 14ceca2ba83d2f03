/*
 * Runs a live capture against a local HTTP server and expects one stored copy of a whole video: a
 * page is not stored, a repeated download does not rewrite the file, and a cut-off download never
 * counts as cached.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VDownloader.Proxy.Extension;
using Xunit;

namespace VDownloader.Tests
{
    public class TcpListenerTests
    {
        /// <summary>
        /// Needs root: captures live on lo while a server on 127.0.0.1:8080 answers.
        /// </summary>
        [Fact]
        public async Task StoresEachVideoOnceFromLiveCapture()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            byte[] video = new byte[300000];
            // A fixed seed keeps the video bytes the same on every run.
            new Random(1).NextBytes(video);
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:8080/");
            server.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await server.GetContextAsync();
                    bool page = context.Request.Url.AbsolutePath == "/page";
                    context.Response.ContentType = page ? "text/html" : "video/x-flv";
                    // The full length is declared even for cut.flv, so its body is announced as
                    // 300000 bytes but only 1000 arrive before the abort.
                    context.Response.ContentLength64 = video.Length;
                    context.Response.OutputStream.Write(video, 0, context.Request.Url.AbsolutePath == "/cut.flv" ? 1000 : video.Length);
                    if (context.Request.Url.AbsolutePath == "/cut.flv")
                        context.Response.Abort();
                    else
                        context.Response.Close();
                }
            });
            CacheManager cache = new CacheManager(folder);
            TcpListener listener = new TcpListener(cache);
            listener.BeginListening();
            Assert.True(listener.IsStarted);
            // Gives the capture time to start before traffic flows.
            Thread.Sleep(1000);

            HttpClient client = new HttpClient();
            await client.GetByteArrayAsync("http://127.0.0.1:8080/page");
            await client.GetByteArrayAsync("http://127.0.0.1:8080/a.flv");
            await Assert.ThrowsAnyAsync<Exception>(() => client.GetByteArrayAsync("http://127.0.0.1:8080/cut.flv"));
            // Polls up to 100 times at 100 ms, about ten seconds, for the video to be cached.
            for (int i = 0; i < 100 && !cache.IsCached("http://127.0.0.1:8080/a.flv"); i++)
                Thread.Sleep(100);
            // With no page title mapped, the stored name ends in the URL's file name a.flv.
            string stored = Directory.GetFiles(folder, "*a.flv").Single();
            DateTime storedAt = File.GetLastWriteTimeUtc(stored);
            await client.GetByteArrayAsync("http://127.0.0.1:8080/a.flv");
            Thread.Sleep(1000);
            listener.StopListening();
            server.Stop();

            // Temporary .part files, such as the cut download's, are ignored.
            string[] files = Directory.GetFiles(folder).Where(f => !f.EndsWith(".part")).ToArray();
            Assert.Equal(video, File.ReadAllBytes(Assert.Single(files)));
            // An unchanged write time shows the second download did not store the video again.
            Assert.Equal(storedAt, File.GetLastWriteTimeUtc(stored));
            Assert.False(cache.IsCached("http://127.0.0.1:8080/cut.flv"));
        }
    }
}
