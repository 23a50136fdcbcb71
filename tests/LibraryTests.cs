/*
 * Checks TalkPort, ListenPort and the ReadBytes/WriteBytes socket helpers against a real loopback
 * listener. xUnit builds a new instance for each test, so each test gets its own listener on a
 * free port, and Dispose stops it afterwards. Accept gives the test the socket for the connection
 * that a port object opened, while Connect lets the helpers be tested between two plain sockets.
 * Waits are bounded, so a missing connection or reply fails the test instead of hanging it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LibraryForLabVIEW.Tests
{
    /// <summary>
    /// Each test plays the program at the other end of the port with a listener on 127.0.0.1.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// Port 0 makes the system pick a free port; the Port property reads back the one it
        /// picked.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public LibraryTests()
        {
            this.listener.Start();
        }

        public void Dispose()
        {
            this.listener.Stop();
        }

        private int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        private Socket Accept()
        {
            // Poll takes microseconds, so this waits up to five seconds for a pending connection
            // before failing.
            Assert.True(this.listener.Server.Poll(5000000, SelectMode.SelectRead), "no connection came");
            Socket peer = this.listener.AcceptSocket();
            // 5000 ms, so a read that gets no data throws instead of blocking the test forever.
            peer.ReceiveTimeout = 5000;
            return peer;
        }

        private Socket Connect()
        {
            var writer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            writer.Connect(IPAddress.Loopback, this.Port);
            return writer;
        }

        private static void AssertClosedAfterStop(Socket peer)
        {
            // Messages sent before Stop may still be read; then the closed connection ends the reads.
            Action readOn = () =>
            {
                while (true)
                {
                    peer.ReadBytes();
                }
            };
            // The loop can only end by throwing, and the reset code shows that the other side
            // closed the connection.
            SocketException ex = Assert.Throws<SocketException>(readOn);
            Assert.Equal(SocketError.ConnectionReset, ex.SocketErrorCode);
        }

        [Fact]
        public void TalkPortSendsOutBytesAndANewlySetArrayOnTheNextRoundAndAfterARestart()
        {
            var talk = new TalkPort();
            talk.OutBytes = new byte[] { 1, 2, 3 };
            talk.SetUpSocket(this.Port, true);
            talk.Start();
            using (Socket peer = this.Accept())
            {
                Assert.Equal(new byte[] { 1, 2, 3 }, peer.ReadBytes());
                talk.OutBytes = new byte[] { 4, 5 };
                // The empty reply completes the first round, and the next round is expected to
                // carry the array set just before it.
                peer.WriteBytes(new byte[0]);
                Assert.Equal(new byte[] { 4, 5 }, peer.ReadBytes());
                talk.Stop();
                AssertClosedAfterStop(peer);
            }
            talk.SetUpSocket(this.Port, true);
            talk.Start();
            using (Socket peer = this.Accept())
            {
                // After the restart the first message is still { 4, 5 }, so the last set array is
                // expected to outlive Stop.
                Assert.Equal(new byte[] { 4, 5 }, peer.ReadBytes());
                talk.Stop();
            }
        }

        [Fact]
        public void ListenPortSendsTheRequestAndKeepsTheLatestReplyAlsoAfterARestart()
        {
            var listen = new ListenPort();
            listen.SetUpSocket(this.Port, true);
            listen.Start();
            using (Socket peer = this.Accept())
            {
                byte[] request = peer.ReadBytes();
                // 26 bytes is the 13 characters of the request in UTF-16, two bytes each.
                Assert.Equal(26, request.Length);
                Assert.Equal("Wait for data", Encoding.Unicode.GetString(request));
                // Before any reply arrives, OutBytes is expected to hold a single zero byte.
                Assert.Equal(new byte[1], listen.OutBytes);
                peer.WriteBytes(new byte[] { 7, 8, 9 });
                // The next request is sent only after the reply is stored.
                Assert.Equal(request, peer.ReadBytes());
                Assert.Equal(new byte[] { 7, 8, 9 }, listen.OutBytes);
                listen.Stop();
                AssertClosedAfterStop(peer);
            }
            listen.SetUpSocket(this.Port, true);
            listen.Start();
            using (Socket peer = this.Accept())
            {
                byte[] request = peer.ReadBytes();
                peer.WriteBytes(new byte[] { 6 });
                Assert.Equal(request, peer.ReadBytes());
                Assert.Equal(new byte[] { 6 }, listen.OutBytes);
                listen.Stop();
            }
        }

        [Fact]
        public void SetUpSocketDisabledMakesNoConnectionAndStopThrowsNothing()
        {
            var talk = new TalkPort();
            talk.SetUpSocket(this.Port, false);
            talk.Start();
            var listen = new ListenPort();
            listen.SetUpSocket(this.Port, false);
            listen.Start();
            // Waits half a second (500000 µs) and expects that no connection arrived.
            Assert.False(this.listener.Server.Poll(500000, SelectMode.SelectRead));
            talk.Stop();
            listen.Stop();
        }

        [Fact]
        public async Task WriteBytesMessagesReadBackWhole()
        {
            using (Socket writer = this.Connect())
            using (Socket reader = this.Accept())
            {
                // 600000 bytes is too large for a single send or receive, so the reader has to put
                // the message back together.
                var data = new byte[600000];
                new Random(1).NextBytes(data);
                // The write runs on its own task because it may block until the reader drains the
                // data.
                Task write = Task.Run(() => writer.WriteBytes(data));
                Assert.Equal(data, reader.ReadBytes());
                await write;
                writer.WriteBytes(new byte[0]);
                Assert.Empty(reader.ReadBytes());
            }
        }

        [Theory]
        [InlineData(10u, 3, SocketError.ConnectionReset)]
        [InlineData(0x80000000u, 0, SocketError.MessageSize)]
        public void ReadBytesThrowsOnABadMessage(uint length, int sent, SocketError expected)
        {
            using (Socket writer = this.Connect())
            using (Socket reader = this.Accept())
            {
                // Builds a message by hand as a four-byte length from BitConverter followed by the
                // body.
                writer.Send(BitConverter.GetBytes(length));
                writer.Send(new byte[sent]);
                writer.Close();
                // When 10 bytes are announced but only 3 arrive before the close, a reset is
                // expected; a length of 0x80000000 is expected to be refused as MessageSize.
                SocketException ex = Assert.Throws<SocketException>(() => reader.ReadBytes());
                Assert.Equal(expected, ex.SocketErrorCode);
            }
        }
    }
}
