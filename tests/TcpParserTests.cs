/*
 * Feeds hand-built TCP segments to the parser and checks reassembly, request pairing and when a
 * video body counts as downloaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using PacketDotNet;
using VDownloader.Proxy.Works;
using Xunit;

namespace VDownloader.Tests
{
    public class TcpParserTests
    {
        /// <summary>
        /// Initial sequence numbers; each SYN takes one number, so payload starts at Client + 1 and
        /// Server + 1.
        /// </summary>
        private const uint Client = 1000, Server = 5000;
        private TcpParser parser = new TcpParser();
        private Dictionary<string, MemoryStream> detected = new Dictionary<string, MemoryStream>();
        private List<string> downloaded = new List<string>();

        public TcpParserTests()
        {
            // Each detected video gets its own memory stream, kept by URL so its body can be read
            // back.
            parser.FlashVideoDetected += (url, length) => detected[url] = new MemoryStream();
            parser.FlashVideoDownloaded += (url, length) => downloaded.Add(url);
            Send(false, Client, "", true);
            Send(true, Server, "", true);
        }

        private void Send(bool fromServer, uint sequence, string data, bool syn = false, bool end = false)
        {
            TcpPacket tcp = new TcpPacket(fromServer ? (ushort)8080 : (ushort)40000, fromServer ? (ushort)40000 : (ushort)8080)
            {
                SequenceNumber = sequence, Synchronize = syn, PayloadData = Encoding.Latin1.GetBytes(data)
            };
            IPv4Packet ip = new IPv4Packet(IPAddress.Parse(fromServer ? "10.0.0.2" : "10.0.0.1"), IPAddress.Parse(fromServer ? "10.0.0.1" : "10.0.0.2"));
            ip.PayloadPacket = tcp;
            parser.ReassemblePacket(ip, end);
        }

        private string Body(string url)
        {
            return Encoding.Latin1.GetString(detected[url].ToArray());
        }

        [Fact]
        public void RebuildsSegmentsOutOfOrderAndCountsRepeatedBytesOnce()
        {
            Send(false, Client + 1, "GET /v.flv HTTP/1.1\r\nHost: site\r\n\r\n");
            string header = "HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\nContent-Length: 10\r\n\r\n";
            // Sequence number of the first body byte, right after the response header.
            uint body = Server + 1 + (uint)header.Length;
            // Ahead of the stream, so it is held until the bytes before it arrive.
            Send(true, body + 7, "789");
            Send(true, Server + 1, header + "0123");
            // A repeat of bytes already taken is dropped whole.
            Send(true, Server + 1, header + "0123");
            // Starts one byte inside the part already taken: only 456 is used, after which the
            // held 789 completes the 10-byte body.
            Send(true, body + 3, "3456");

            Assert.Equal("0123456789", Body("http://site/v.flv"));
            Assert.Equal(new[] { "http://site/v.flv" }, downloaded);
        }

        [Fact]
        public void BodyWithoutLengthCompletesOnlyAtWholeEnd()
        {
            Send(false, Client + 1, "GET /a.mp4 HTTP/1.1\r\nHost: site\r\n\r\n");
            string response = "HTTP/1.1 200 OK\r\nContent-Type: video/mp4\r\n\r\nabc";
            Send(true, Server + 1, response);
            // An empty end segment exactly at the next expected number means nothing was missing,
            // so the unsized body completes.
            Send(true, Server + 1 + (uint)response.Length, "", end: true);

            Assert.Equal("abc", Body("http://site/a.mp4"));
            Assert.Equal(new[] { "http://site/a.mp4" }, downloaded);

            TcpParserTests broken = new TcpParserTests();
            broken.Send(false, Client + 1, "GET /b.mp4 HTTP/1.1\r\nHost: site\r\n\r\n");
            broken.Send(true, Server + 1, response);
            // The end lands nine bytes past what arrived, so the body is not whole and its stream
            // is closed instead.
            broken.Send(true, Server + 10 + (uint)response.Length, "", end: true);

            Assert.Empty(broken.downloaded);
            Assert.False(broken.detected["http://site/b.mp4"].CanWrite);
        }

        [Fact]
        public void SkipsOtherBodiesAndPairsEachResponseWithItsRequest()
        {
            string requests = "GET /page HTTP/1.1\r\nHost: site\r\n\r\nGET /v.flv HTTP/1.1\r\nHost: site\r\n\r\n";
            string fake = "HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\n\r\n";
            // The page body looks like a video header, but as a sized body it must be skipped
            // unread.
            string page = "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + fake.Length + "\r\n\r\n" + fake;
            Send(false, Client + 1, requests);
            // The video declares 4 bytes but sends 3, so only Close ends it, unfinished.
            Send(true, Server + 1, page + "HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\nContent-Length: 4\r\n\r\nvid");

            Assert.Equal(new[] { "http://site/v.flv" }, detected.Keys);
            parser.Close();
            Assert.Empty(downloaded);
            Assert.False(detected["http://site/v.flv"].CanWrite);
        }
    }
}
