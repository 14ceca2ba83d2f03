/*
 * Turns one native IPv4 row into managed end points, state and owning process id, fixing port byte
 * order.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Proxy.Extension
{
    /// <summary>
    /// One TCP connection: its end points, state and owning process.
    /// </summary>
    public class TcpRow
    {
        public TcpRow(IpHelper.TcpRow tcpRow)
        {
            State = tcpRow.state;
            ProcessId = tcpRow.owningPid;
            // On a little-endian machine port 8080 (0x1F90) arrives with its bytes swapped as
            // 0x901F; cutting to short and swapping restores 8080.
            LocalEndPoint = new IPEndPoint(tcpRow.localAddr, (ushort)IPAddress.NetworkToHostOrder((short)tcpRow.localPort));
            RemoteEndPoint = new IPEndPoint(tcpRow.remoteAddr, (ushort)IPAddress.NetworkToHostOrder((short)tcpRow.remotePort));
        }

        public IPEndPoint LocalEndPoint { get; private set; }

        public IPEndPoint RemoteEndPoint { get; private set; }

        public TcpState State { get; private set; }

        public int ProcessId { get; private set; }
    }
}
