/*
 * Tests Server and Client together over loopback TCP, polling with WaitFor because connection
 * state and received data change on the library's own threads. Received gathers what a RecvEvent
 * delivers under a lock, so a test thread can read it while a receive thread appends. Connect
 * subscribes before connecting and waits for IsConnected, so each test starts with an open link.
 * The tests cover text in both directions, closing from either end, the chosen local port, bad
 * addresses, taken ports, absent listeners, sends reaching only the newest client, and a UTF-8
 * character split across two reads.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TCP.Tests
{
    /// <summary>
    /// Server and Client joined as a caller joins them, on 127.0.0.1; each test has its own ports.
    /// </summary>
    public class ServerClientTests
    {
        #region 辅助
        /// <summary>
        /// Polls until the condition holds or the timeout runs out; returns whether it held.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The timeout is checked before each sleep. A condition that never holds therefore
                // returns false after about timeoutMs plus one 10 ms poll.
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Collects what a RecvEvent delivers on its receive thread.
        /// </summary>
        private class Received
        {
            private readonly StringBuilder text = new StringBuilder();
            /// <summary>
            /// Counts deliveries, including ones that add no text. The split-character test waits
            /// on this count.
            /// </summary>
            public int Count;

            public void Add(String str)
            {
                // The builder itself is the lock, shared by both Add overloads and Text.
                lock (text)
                {
                    text.Append(str);
                    Count++;
                }
            }

            /// <summary>
            /// Matches the Client's RecvEvent, which passes a buffer and the number of valid bytes
            /// in it. Only that prefix is decoded.
            /// </summary>
            public void Add(byte[] bytes, int nLength)
            {
                Add(Encoding.UTF8.GetString(bytes, 0, nLength));
            }

            public String Text
            {
                get { lock (text) return text.ToString(); }
            }
        }

        /// <summary>
        /// Subscribes before ConnectServer so nothing that arrives right after connecting is
        /// missed. Fails the test if the link is not up within the default five seconds.
        /// </summary>
        private static Client Connect(int port, int localPort, Received received = null)
        {
            Client client = new Client("127.0.0.1", port, localPort.ToString());
            if (received != null)
                client.RecvEvent += received.Add;
            client.ConnectServer();
            Assert.True(WaitFor(() => client.IsConnected));
            return client;
        }
        #endregion

        #region 任务
        [Fact]
        public void ServerAcceptsClientAndRaisesItsSentText()
        {
            Server server = new Server("127.0.0.1", 39101);
            Received received = new Received();
            server.RecvEvent += received.Add;
            Client client = Connect(39101, 39201);
            try
            {
                // The client being connected does not show that the server has accepted it yet, so
                // the server side is awaited before sending.
                Assert.True(WaitFor(() => server.IsConnected));
                client.Send("hello 中文");
                // The server raises the sent text followed by Environment.NewLine. Passing
                // received.Text as the message shows what did arrive on failure.
                Assert.True(WaitFor(() => received.Text == "hello 中文" + Environment.NewLine), received.Text);
            }
            finally
            {
                client.Close();
                server.Close();
            }
        }

        [Fact]
        public void ServerSendReachesClientRecvEventWithByteCount()
        {
            Server server = new Server("127.0.0.1", 39102);
            Received received = new Received();
            Client client = Connect(39102, 39202, received);
            try
            {
                Assert.True(WaitFor(() => server.IsConnected));
                server.Send("hi 中文");
                Assert.True(WaitFor(() => received.Text == "hi 中文" + Environment.NewLine), received.Text);
            }
            finally
            {
                client.Close();
                server.Close();
            }
        }

        [Fact]
        public void ServerCloseStopsListeningAndEndsConnection()
        {
            Server server = new Server("127.0.0.1", 39103);
            Client client = Connect(39103, 39203);
            try
            {
                Assert.True(WaitFor(() => server.IsConnected));
                server.Close();
                Assert.True(WaitFor(() => !client.IsConnected));
                // Checked without waiting, because Close is expected to clear IsConnected before
                // it returns.
                Assert.False(server.IsConnected);
                // A fresh connection is refused, showing the listener stopped and not only the one
                // link.
                Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 39103));
            }
            finally
            {
                client.Close();
            }
        }

        [Fact]
        public void ClientConnectsFromItsLocalPort()
        {
            // A bare listener is used so the test can read the accepted socket's remote port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 39104);
            listener.Start();
            Client client = new Client("127.0.0.1", 39104, "39204");
            try
            {
                client.ConnectServer();
                using (Socket peer = listener.AcceptSocket())
                {
                    // The client's source port must be the one given as its third constructor
                    // argument.
                    Assert.Equal(39204, ((IPEndPoint)peer.RemoteEndPoint).Port);
                    Assert.True(WaitFor(() => client.IsConnected));
                }
            }
            finally
            {
                client.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void ClientCloseEndsConnectionOnServer()
        {
            Server server = new Server("127.0.0.1", 39105);
            Client client = Connect(39105, 39205);
            try
            {
                Assert.True(WaitFor(() => server.IsConnected));
                client.Close();
                Assert.True(WaitFor(() => !server.IsConnected));
            }
            finally
            {
                server.Close();
            }
        }
        #endregion

        #region 错误路径
        [Fact]
        public void MalformedAddressThrowsFormatExceptionOnCallersThread()
        {
            // Server parses the address in its constructor, while Client parses it only in
            // ConnectServer. Both throw on the calling thread instead of reporting the error
            // later.
            Assert.Throws<FormatException>(() => new Server("127.0.0.x", 39106));
            Client client = new Client("127.0.0.x", 39106, "39206");
            try
            {
                Assert.Throws<FormatException>(() => client.ConnectServer());
            }
            finally
            {
                client.Close();
            }
        }

        [Fact]
        public void PortInUseThrowsSocketException()
        {
            Server server = new Server("127.0.0.1", 39107);
            try
            {
                // The second Server fails in its constructor because the first already holds the
                // port.
                Assert.Throws<SocketException>(() => new Server("127.0.0.1", 39107));
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void ConnectToNoListenerReportsErrorAndLeavesClientDisconnected()
        {
            Client client = new Client("127.0.0.1", 39108, "39208");
            try
            {
                client.ConnectServer();
                // A refused connection does not throw from ConnectServer; the error appears later
                // in ConnectError.
                Assert.True(WaitFor(() => client.ConnectError != null));
                Assert.IsType<SocketException>(client.ConnectError);
                Assert.False(client.IsConnected);
            }
            finally
            {
                client.Close();
            }
        }

        [Fact]
        public void ServerSendReachesNewestClient()
        {
            Server server = new Server("127.0.0.1", 39109);
            Received fromClients = new Received();
            server.RecvEvent += fromClients.Add;
            Received first = new Received();
            Received second = new Received();
            Client older = Connect(39109, 39209, first);
            Client newer = Connect(39109, 39219, second);
            try
            {
                // Once the newer client's text arrives, the server has accepted it.
                newer.Send("newer");
                Assert.True(WaitFor(() => fromClients.Text.Contains("newer")));
                server.Send("to newest");
                Assert.True(WaitFor(() => second.Text == "to newest" + Environment.NewLine), second.Text);
                // This is checked after the newer client has received the text, so the older
                // client had the same chance to get it.
                Assert.Equal("", first.Text);
                // The older peer's receive thread must not clear IsConnected while the newer peer is connected.
                older.Close();
                // Waiting for this later text gives the older peer's close time to reach the
                // server before IsConnected is checked.
                newer.Send("after");
                Assert.True(WaitFor(() => fromClients.Text.EndsWith("after" + Environment.NewLine)), fromClients.Text);
                Assert.True(server.IsConnected);
            }
            finally
            {
                // On the passing path older is already closed, so Close must tolerate a second
                // call.
                older.Close();
                newer.Close();
                server.Close();
            }
        }

        [Fact]
        public void ServerJoinsUtf8CharacterSplitBetweenReads()
        {
            Server server = new Server("127.0.0.1", 39111);
            Received received = new Received();
            server.RecvEvent += received.Add;
            // "中文" is six UTF-8 bytes, three per character, so a two-byte write cuts the first
            // character.
            byte[] bytes = Encoding.UTF8.GetBytes("中文");
            try
            {
                using (TcpClient peer = new TcpClient("127.0.0.1", 39111))
                {
                    peer.GetStream().Write(bytes, 0, 2);
                    // The first read raises once with no characters, and the two bytes are kept
                    // until the rest arrives; the exact Text checked next bears this out.
                    Assert.True(WaitFor(() => received.Count == 1));
                    peer.GetStream().Write(bytes, 2, bytes.Length - 2);
                    // No line ending is added here, unlike text sent through Client.Send, so the
                    // earlier tests' trailing NewLine comes from the client side.
                    Assert.True(WaitFor(() => received.Text == "中文"), received.Text);
                }
            }
            finally
            {
                server.Close();
            }
        }
        #endregion
    }
}
