using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Proxy.Extension
{
    /// <summary>
    /// The IP Helper call that lists TCP connections, and the layout of what it fills in.
    /// </summary>
    public static class IpHelper
    {
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int tcpTableLength, bool sort, int ipVersion, TcpTableType tcpTableType, int reserved);

        public enum TcpTableType
        {
            OwnerPidAll = 5
        }

        /// <summary>
        /// The row count, followed by the rows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpTable
        {
            public uint length;
            public TcpRow row;
        }

        /// <summary>
        /// One IPv4 connection with its owning process; ports are in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpRow
        {
            public TcpState state;
            public uint localAddr;
            public uint localPort;
            public uint remoteAddr;
            public uint remotePort;
            public int owningPid;
        }
    }
}
