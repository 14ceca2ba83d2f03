/*
 * Reads the machine's IPv4 TCP connection table through the native GetExtendedTcpTable call and
 * copies each native row into a managed TcpRow inside a TcpTable. The call is made twice: first
 * with no buffer to learn the size, then with a buffer of that size, which is walked row by row
 * and always freed.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Proxy.Extension {
    public static class ManagedIpHelper {
        /// <summary>
        /// Returns the system's TCP connection table, re-packaged as an array of TcpRow structs
        /// </summary>
        /// <returns>an array of TcpRow objects, representing all current TCP connections on the local machine</returns>
        /// <param name="sorted">whether to sort the table (passed directly to  GetExtendedTcpTable())</param>
        public static TcpTable GetExtendedTcpTable(bool sorted) {
            List<TcpRow> tcpRows = new List<TcpRow>();
            IntPtr tcpTable = IntPtr.Zero;
            int tcpTableLength = 0;
            // With a zero pointer and length, a nonzero result means the needed size was written
            // to tcpTableLength; a zero result skips reading and yields an empty table.
            if (IpHelper.GetExtendedTcpTable(tcpTable, ref tcpTableLength, sorted, (int)AddressFamily.InterNetwork, IpHelper.TcpTableType.OwnerPidAll, 0) != 0)
            {
                try
                {
                    tcpTable = Marshal.AllocHGlobal(tcpTableLength);
                    // Rows are read only if this second call returns zero; otherwise an empty
                    // table is returned.
                    if (IpHelper.GetExtendedTcpTable(tcpTable, ref tcpTableLength, sorted, (int)AddressFamily.InterNetwork, IpHelper.TcpTableType.OwnerPidAll, 0) == 0)
                    {
                        IpHelper.TcpTable table = (IpHelper.TcpTable)
                            Marshal.PtrToStructure(tcpTable, typeof(IpHelper.TcpTable));

                        // Rows begin right after the count field, so the first row is at the
                        // buffer start plus that field's marshalled size.
                        IntPtr rowPtr = (IntPtr)((long)tcpTable + Marshal.SizeOf(table.length));
                        for (int i = 0; i < table.length; i++)
                        {
                            tcpRows.Add(new TcpRow((IpHelper.TcpRow)Marshal.PtrToStructure(rowPtr, typeof(IpHelper.TcpRow))));
                            // Rows lie back to back, so each step advances by one row's marshalled
                            // size.
                            rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(typeof(IpHelper.TcpRow)));
                        }
                    }
                }
                finally
                {
                    if (tcpTable != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tcpTable);
                    }
                }
            }
            return new TcpTable(tcpRows);
        }
    }
}
