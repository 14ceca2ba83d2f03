/*
 * Captures IPv4 TCP traffic on every pcap device and hands HTTP-port packets to one TcpParser per
 * connection. BeginListening records adapter addresses, subscribes device_OnPacketArrival and
 * starts capture; TCPIPPacketReceived finds or creates the parser in a static dictionary guarded
 * by a lock. Parser events ask the cache for a target stream when a video is detected and close it
 * when the download ends. A parser is dropped on a FIN from the remote side, a reassembly error,
 * ten minutes idle, or StopListening.
 */
using System.Net;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using SharpPcap;
using SharpPcap.LibPcap;
using PacketDotNet;
using VDownloader.Proxy.Works;
using NLog;
using Proxy.Extension;


namespace VDownloader.Proxy.Extension
{
    public class TcpListener
    {
        /// <summary>
        /// Static, so addresses gathered by any instance decide for all of them which packets count
        /// as sent by this machine.
        /// </summary>
        static private IList<IPAddress> localAddresses = new List<IPAddress>();
        /// <summary>
        /// Keyed by a direction-agnostic connection, so a request and its response share one
        /// parser; static and locked on itself.
        /// </summary>
        static private Dictionary<TcpIpConnection, TcpParser> connections = new Dictionary<TcpIpConnection, TcpParser>();
        private LibPcapLiveDeviceList devices;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private ICache cacheManager;

        public TcpListener(ICache cacheManager)
        {
            logger.Trace("TcpListener");
            this.cacheManager = cacheManager;
            this.IsStarted = false;
            DeviceListened = 0;
        }

        public void BeginListening()
        {
            logger.Trace("BeginListening");
            // A second call while started is ignored, so handlers are not subscribed twice.
            if (this.IsStarted)
                return;

            devices = LibPcapLiveDeviceList.New();
            foreach (PcapDevice device in devices)
            {
                try
                {
                    // Unicast and broadcast addresses are both recorded; a packet from either
                    // counts as client-sent.
                    foreach (PcapAddress pcapAddress in device.Interface.Addresses)
                    {
                        if (pcapAddress.Addr != null && pcapAddress.Addr.ipAddress != null)
                            localAddresses.Add(pcapAddress.Addr.ipAddress);

                        if (pcapAddress.Broadaddr != null && pcapAddress.Broadaddr.ipAddress != null)
                            localAddresses.Add(pcapAddress.Broadaddr.ipAddress);
                    }

                    device.OnPacketArrival +=
                            new PacketArrivalEventHandler(device_OnPacketArrival);
                    // lo and adapters with segmentation offload hand over frames larger than 64 KiB,
                    // which the default snap length would cut; the default buffer drops bursts.
                    device.Open(new DeviceConfiguration { Snaplen = 262144, BufferSize = 64 << 20 });
                    // Only IP/TCP frames pass at capture level; ports are checked in the handler.
                    device.Filter = "ip and tcp";
                    // Set as soon as one adapter is opened and filtered, before its capture
                    // starts.
                    this.IsStarted = true;
                    device.StartCapture();

                    // Counts only adapters that reached StartCapture. An adapter that throws is
                    // logged and skipped, and leaves IsStarted as it is.
                    DeviceListened++;
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to start TcpListener", ex);
                }
            }
        }

        public int DeviceListened { set; get; }

        public void StopListening()
        {
            logger.Trace("StopListening");
            if (devices != null)
            {
                foreach (PcapDevice device in devices)
                {
                    try
                    {
                        device.StopCapture();
                        device.Close();
                        // Becomes false once any adapter stops without error; if every adapter
                        // throws it keeps its value.
                        this.IsStarted = false;
                    }
                    catch (Exception ex)
                    {
                        logger.DebugException("Unable to stop TcpListener", ex);

                    }
                }
            }

            // Parsers are closed and dropped so a restart begins without partial streams.
            if (connections != null)
            {
                // DestroyTcpParser also unsubscribes, so these parsers' events no longer reach
                // this listener.
                foreach (TcpParser tcpRecon in connections.Values)
                    DestroyTcpParser(tcpRecon);
                connections.Clear();
            }
        }

        public bool IsStarted
        {
            get;
            set;
        }

        void device_OnPacketArrival(object sender, PacketCapture packet)
        {
            logger.Trace("device_OnPacketArrival");
            RawCapture rawCapture = packet.GetPacket();
            byte[] data = rawCapture.Data;
            try
            {
                // A frame that does not parse as Ethernet throws on this cast and is only logged
                // below.
                EthernetPacket ethernetPacket = (EthernetPacket)rawCapture.GetPacket();

                if (ethernetPacket.PayloadPacket is IPv4Packet ipPacket)
                {
                    if (ipPacket.PayloadPacket is TcpPacket tcpPacket)
                    {
                        // Either port matching passes, so both requests and responses are
                        // collected.
                        if (tcpPacket.DestinationPort == 80
                            || tcpPacket.DestinationPort == 8080
                            || tcpPacket.SourcePort == 80
                            || tcpPacket.SourcePort == 8080)
                            TCPIPPacketReceived(ipPacket, packet.Device);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("device_OnPacketArrival Error", ex);
            }
        }

        private void TCPIPPacketReceived(IPv4Packet ipPacket, ICaptureDevice device)
        {
            logger.Trace("TCPIPPacketReceived");
            TcpPacket tcpPacket = (TcpPacket)ipPacket.PayloadPacket;

            // True for packets leaving this machine; only a FIN from the other side ends the
            // connection below.
            bool clientPacket = localAddresses.Contains(ipPacket.SourceAddress);

            TcpIpConnection connection = new TcpIpConnection(ipPacket, device);

            TcpParser tcpRecon = null;
            // Callbacks from different devices can run concurrently, and lookup, insertion,
            // reassembly and removal must act as one step per connection.
            lock (connections)
            {
                if (!connections.ContainsKey(connection))
                {
                    tcpRecon = new TcpParser();
                    tcpRecon.FlashVideoDetected += new TcpParser.FlashVideoDetectedEventHandler(tcpRecon_FlashVideoDetected);
                    tcpRecon.FlashVideoDownloaded += new TcpParser.FlashVideoEventHandler(tcpRecon_FlashVideoDownloaded);
                    connections.Add(connection, tcpRecon);
                }
                else
                    tcpRecon = connections[connection];

                bool reassemblyFailed = false;
                try
                {
                    // The second argument tells the parser whether this packet is a FIN from the
                    // remote side.
                    tcpRecon.ReassemblePacket(ipPacket, tcpPacket.Finished && !clientPacket);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Packet reassemble error", ex);
                    // A throw is recorded so the connection is torn down below just as on a remote
                    // FIN.
                    reassemblyFailed = true;
                }
                if ((tcpPacket.Finished && !clientPacket) || reassemblyFailed)
                {
                    tcpRecon.Close(false);

                    // The same direction-agnostic key finds the entry whichever way the FIN
                    // travelled.
                    if (connections.ContainsKey(connection))
                    {
                        DestroyTcpParser(connections[connection]);
                        connections.Remove(connection);
                    }
                }
            }
            // Runs after the lock is released, since it takes the lock itself; sweeping on every
            // HTTP-port packet removes idle parsers without a timer.
            DestroyInactiveConnections();
        }

        private byte[] GetBytes(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        private void tcpRecon_FlashVideoDownloaded(string url, long contentLength)
        {
            logger.Trace("tcpRecon_FlashVideoDownloaded");
            this.cacheManager.CloseStream(url);

        }

        private Stream tcpRecon_FlashVideoDetected(string url, long contentLength)
        {
            logger.Trace("tcpRecon_FlashVideoDetected");
            Stream result = null;
            // A stream is requested only when a cache exists and the URL is not already cached;
            // otherwise null is returned.
            if (this.cacheManager != null && !this.cacheManager.IsCached(url))
            {
                result = this.cacheManager.GetCacheItemTargetStream(url);
            }
            return result;
        }

        private void DestroyTcpParser(TcpParser tcpRecon)
        {
            tcpRecon.Close();
            // A new delegate still detaches the earlier one because delegates compare by target
            // and method.
            tcpRecon.FlashVideoDetected -= new TcpParser.FlashVideoDetectedEventHandler(tcpRecon_FlashVideoDetected);
            tcpRecon.FlashVideoDownloaded -= new TcpParser.FlashVideoEventHandler(tcpRecon_FlashVideoDownloaded);
        }

        private void DestroyInactiveConnections()
        {
            logger.Trace("DestroyInactiveConnections");
            IList<TcpIpConnection> connectionKeys = new List<TcpIpConnection>();
            // Example: a parser last active 11 minutes ago falls before the cutoff and is removed;
            // one active 9 minutes ago is kept.
            DateTime cutoff = DateTime.Now.Subtract(new TimeSpan(0, 10, 0));
            lock (connections)
            {
                try
                {
                    foreach (TcpIpConnection key in connections.Keys)
                    {
                        TcpParser tcpRecon = connections[key];
                        if (tcpRecon.LastActivity < cutoff)
                        {
                            // Keys are gathered first and removed in a second loop because
                            // changing a Dictionary while enumerating it throws.
                            connectionKeys.Add(key);
                        }
                    }
                    foreach (TcpIpConnection key in connectionKeys)
                    {
                        DestroyTcpParser(connections[key]);
                        connections.Remove(key);
                    }
                }
                catch (Exception ex)
                {
                    logger.DebugException("DestroyInactiveConnections", ex);
                }
            }
        }
    }
}
