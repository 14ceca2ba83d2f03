using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using PacketDotNet;

namespace VDownloader.Proxy.Works
{
    /// <summary>
    /// Rebuilds both directions of one TCP connection in sequence order, pairs each HTTP response
    /// with the request it answers, and writes the body of each video response to the stream that
    /// FlashVideoDetected hands back.
    /// </summary>
    public class TcpParser
    {
        public delegate Stream FlashVideoDetectedEventHandler(string url, long contentLength);
        public delegate void FlashVideoEventHandler(string url, long contentLength);

        public event FlashVideoDetectedEventHandler FlashVideoDetected;
        public event FlashVideoEventHandler FlashVideoDownloaded;

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private Dictionary<string, Direction> directions = new Dictionary<string, Direction>();
        private Queue<string> requestedURLs = new Queue<string>();

        public DateTime LastActivity { get; private set; }

        /// <summary>
        /// Takes one segment of either direction; end tells that the server has ended the stream.
        /// </summary>
        public void ReassemblePacket(IPv4Packet ipPacket, bool end)
        {
            LastActivity = DateTime.Now;
            TcpPacket tcpPacket = (TcpPacket)ipPacket.PayloadPacket;
            string key = ipPacket.SourceAddress + ":" + tcpPacket.SourcePort;
            if (!directions.TryGetValue(key, out Direction direction))
            {
                direction = new Direction { Next = tcpPacket.SequenceNumber + (tcpPacket.Synchronize ? 1u : 0u) };
                directions.Add(key, direction);
            }

            byte[] payload = tcpPacket.PayloadData ?? Array.Empty<byte>();
            uint sequence = tcpPacket.SequenceNumber;
            if (payload.Length > 0 && (!direction.Pending.TryGetValue(sequence, out byte[] held) || held.Length < payload.Length))
            {
                direction.Pending[sequence] = payload;
            }

            // A held segment is used once the stream reaches it; the part of it already taken is
            // skipped, so repeated bytes count once.
            KeyValuePair<uint, byte[]> segment;
            while ((segment = direction.Pending.FirstOrDefault(s => (int)(direction.Next - s.Key) >= 0)).Value != null)
            {
                direction.Pending.Remove(segment.Key);
                int offset = (int)(direction.Next - segment.Key);
                if (offset < segment.Value.Length)
                {
                    direction.Next += (uint)(segment.Value.Length - offset);
                    Read(direction, segment.Value, offset);
                }
            }

            if (end)
            {
                Close(sequence + (uint)payload.Length == direction.Next);
            }
        }

        /// <summary>
        /// Ends the parser; whole says that the stream reached its end with nothing missing, which
        /// completes a body that has no Content-Length.
        /// </summary>
        public void Close(bool whole)
        {
            foreach (Direction direction in directions.Values)
            {
                EndBody(direction, whole && direction.Remaining < 0);
            }
        }

        public void Close()
        {
            Close(false);
        }

        private void Read(Direction direction, byte[] data, int offset)
        {
            while (offset < data.Length)
            {
                if (direction.Remaining == 0)
                {
                    direction.Header.Append((char)data[offset++]);
                    if (direction.Header.Length >= 4 && direction.Header.ToString(direction.Header.Length - 4, 4) == "\r\n\r\n")
                    {
                        ReadHeader(direction);
                    }
                }
                else
                {
                    int count = (int)Math.Min(direction.Remaining < 0 ? long.MaxValue : direction.Remaining, data.Length - offset);
                    direction.Stream?.Write(data, offset, count);
                    offset += count;
                    if (direction.Remaining > 0 && (direction.Remaining -= count) == 0)
                    {
                        EndBody(direction, true);
                    }
                }
            }
        }

        private void ReadHeader(Direction direction)
        {
            string[] lines = direction.Header.ToString().Split("\r\n");
            direction.Header.Clear();
            string[] startLine = lines[0].Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] field in lines.Skip(1).Select(l => l.Split(':', 2)).Where(f => f.Length == 2))
            {
                headers[field[0].Trim()] = field[1].Trim();
            }
            long contentLength = headers.TryGetValue("Content-Length", out string length) ? long.Parse(length) : -1;

            if (!startLine[0].StartsWith("HTTP/"))
            {
                requestedURLs.Enqueue(startLine[1].StartsWith("http://") ? startLine[1] : "http://" + headers.GetValueOrDefault("Host") + startLine[1]);
                direction.Remaining = Math.Max(contentLength, 0);
            }
            // An interim 1xx response answers no request of its own.
            else if (!startLine[1].StartsWith("1"))
            {
                direction.Url = requestedURLs.Count > 0 ? requestedURLs.Dequeue() : null;
                direction.ContentLength = contentLength;
                direction.IsVideo = headers.GetValueOrDefault("Content-Type", "").StartsWith("video/", StringComparison.OrdinalIgnoreCase);
                if (direction.IsVideo)
                {
                    logger.Debug("Video {0}, {1} bytes", direction.Url, contentLength);
                    direction.Stream = FlashVideoDetected?.Invoke(direction.Url, contentLength);
                }
                direction.Remaining = contentLength;
                if (contentLength == 0)
                {
                    EndBody(direction, true);
                }
            }
        }

        /// <summary>
        /// A whole video is reported as downloaded; the stream of one that is not is closed, so it
        /// never counts as cached.
        /// </summary>
        private void EndBody(Direction direction, bool whole)
        {
            if (direction.IsVideo && whole)
            {
                FlashVideoDownloaded?.Invoke(direction.Url, direction.ContentLength);
            }
            else if (direction.IsVideo)
            {
                direction.Stream?.Close();
            }
            direction.IsVideo = false;
            direction.Stream = null;
            direction.Remaining = 0;
        }

        /// <summary>
        /// One direction of the connection. Remaining is 0 while a header is read, the bytes left
        /// of the body, or -1 for a body that runs to the end of the stream.
        /// </summary>
        private class Direction
        {
            public uint Next;
            public Dictionary<uint, byte[]> Pending = new Dictionary<uint, byte[]>();
            public StringBuilder Header = new StringBuilder();
            public long Remaining;
            public long ContentLength;
            public string Url;
            public bool IsVideo;
            public Stream Stream;
        }
    }
}
