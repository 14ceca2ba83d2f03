/*
 * Wraps a given sequence of connection rows as an enumerable table.
 */
using System.Collections;
using System.Collections.Generic;

namespace Proxy.Extension
{
    /// <summary>
    /// The machine's TCP connections.
    /// </summary>
    public class TcpTable : IEnumerable<TcpRow>
    {
        private IEnumerable<TcpRow> tcpRows;

        public TcpTable(IEnumerable<TcpRow> tcpRows)
        {
            this.tcpRows = tcpRows;
        }

        public IEnumerator<TcpRow> GetEnumerator()
        {
            // Hands out the wrapped sequence's own enumerator, so a lazy sequence runs again on
            // each enumeration.
            return tcpRows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
