/*
 * Identifies a TCP connection by the address and port pairs of a captured packet. Equality ignores
 * direction, so request and response packets of one connection find the same dictionary entry.
 */
using System;
using System.Net;
using SharpPcap;
using SharpPcap.LibPcap;
using PacketDotNet;

namespace VDownloader.Proxy.Extension
{
    public class TcpIpConnection
    {
        public IPAddress SourceIp
        {
            get;
            private set;
        }
        public UInt16 SourcePort
        {
            get;
            private set;
        }
        public IPAddress DestinationIp
        {
            get;
            private set;
        }
        public UInt16 DestinationPort
        {
            get;
            private set;
        }

        public PcapDevice Device
        {
            get;
            private set;

        }

        public TcpIpConnection(IPPacket packet, ICaptureDevice device)
        {
            SourceIp = packet.SourceAddress;
            DestinationIp = packet.DestinationAddress;
            // The payload is cast without a check, so a non-TCP packet throws here; the listener
            // checks for TCP first.
            TcpPacket tcpPacket = (TcpPacket)packet.PayloadPacket;
            SourcePort = tcpPacket.SourcePort;
            DestinationPort = tcpPacket.DestinationPort;
            // The device is kept but takes no part in Equals or GetHashCode.
            Device = (PcapDevice)device;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TcpIpConnection other))
                return false;

            return (other.SourceIp.Equals(this.SourceIp) &&
                    other.SourcePort == this.SourcePort &&
                    other.DestinationIp.Equals(this.DestinationIp) &&
                    other.DestinationPort == this.DestinationPort) ||
                    (other.SourceIp.Equals(this.DestinationIp) &&
                    other.SourcePort == this.DestinationPort &&
                    other.DestinationIp.Equals(this.SourceIp) &&
                    other.DestinationPort == this.SourcePort);
        }

        public override int GetHashCode()
        {
            // XOR ignores order, so swapped endpoints give the same hash, as Equals requires.
            return SourceIp.GetHashCode() ^ SourcePort.GetHashCode() ^ DestinationIp.GetHashCode() ^ DestinationPort.GetHashCode();
        }
    }
}
