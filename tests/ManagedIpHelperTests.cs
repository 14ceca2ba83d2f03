/*
 * Checks the managed connection listing against live loopback sockets: a listener and a client
 * connected to it must both appear with their states and this process's id.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Proxy.Extension;
using Xunit;

namespace VDownloader.Tests
{
    public class ManagedIpHelperTests
    {
        [Fact]
        public void ListsOwnListenerAndConnectionWithProcessId()
        {
            // Port 0 lets the system choose a free port, which is read back just below.
            System.Net.Sockets.TcpListener server = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            server.Start();
            IPEndPoint listening = (IPEndPoint)server.LocalEndpoint;
            using TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect(listening);

            TcpRow[] rows = ManagedIpHelper.GetExtendedTcpTable(true).ToArray();
            server.Stop();

            // State Listen keeps out the accepted server-side connection, which shares the
            // listening local end point.
            TcpRow listener = Assert.Single(rows, r => r.LocalEndPoint.Equals(listening) && r.State == TcpState.Listen);
            Assert.Equal(Environment.ProcessId, listener.ProcessId);
            TcpRow connection = Assert.Single(rows, r => r.LocalEndPoint.Equals(client.Client.LocalEndPoint) && r.RemoteEndPoint.Equals(listening));
            Assert.Equal(TcpState.Established, connection.State);
            Assert.Equal(Environment.ProcessId, connection.ProcessId);
        }
    }
}
