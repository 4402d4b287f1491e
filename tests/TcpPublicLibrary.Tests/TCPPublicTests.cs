/*
 * Tests TCPPublic against a raw loopback Socket that plays the other end. Each test first writes
 * pecp.xml as "address|port|timeout" so EstablishConnection reaches a listener on a free port. The
 * test then uses the accepted socket to feed framed bytes to the client, or to read what the
 * client sends, and asserts the return codes. Failures are expected as -1 with errorMessage set.
 * pecp.xml and the .bin files are written to the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TcpPublicLibrary.Tests
{

    public class TCPPublicTests
    {
        /// <summary>
        /// Written as the third pecp.xml field and also used, in milliseconds, as the peer's
        /// receive timeout.
        /// </summary>
        private const int Timeout = 5;//pecp.xml中的接收超时(秒)

        private static void WritePecp(string address, int port)
        {
            File.WriteAllText("pecp.xml", address + "|" + port + "|" + Timeout + "\n");
        }

        /// <summary>
        /// 通过pecp.xml连接本机的监听端口，返回对端接受的套接字
        /// </summary>
        private static Socket Connect(TCPPublic client)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for
            // pecp.xml.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                WritePecp("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                Assert.Equal(0, client.EstablishConnection());
                Socket peer = listener.AcceptSocket();
                peer.ReceiveTimeout = Timeout * 1000;
                return peer;
            }
            finally
            {
                // Stopping the listener does not close the accepted socket; the finally block
                // frees the port even when an assertion fails.
                listener.Stop();
            }
        }

        private static void Send(Socket peer, string text)
        {
            peer.Send(Encoding.ASCII.GetBytes(text));
        }

        [Fact]
        public void EstablishConnection_ConnectsToPecpAddress_RejectsHostName()
        {
            TCPPublic client = new TCPPublic();
            Connect(client).Close();
            client.TCPclose();

            // A host name instead of an IP literal is expected to fail with -1 and a non-empty
            // errorMessage.
            WritePecp("localhost", 9000);
            Assert.Equal(-1, client.EstablishConnection());
            Assert.False(string.IsNullOrEmpty(client.errorMessage));
        }

        [Fact]
        public void ReceiveHead_CutsFieldsByWidth()
        {
            TCPPublic client = new TCPPublic();
            Socket peer = Connect(client);
            Send(peer, "0000000002");
            string[] head = new string[2];
            // The expected return value is the total width read, 4 + 6 = 10, with the fields cut
            // in order.
            Assert.Equal(10, client.ReceiveHead(ref head, new int[] { 4, 6 }));
            Assert.Equal(new string[] { "0000", "000002" }, head);
        }

        [Fact]
        public void ReceiveData_ReadsFramedRecordsInOrder()
        {
            TCPPublic client = new TCPPublic();
            Socket peer = Connect(client);
            // Two records, each preceded by its 6-digit byte length, must come back in send order.
            Send(peer, "000005hello000003abc");
            string[] records = new string[2];
            Assert.Equal(0, client.ReceiveData(2, ref records));
            Assert.Equal(new string[] { "hello", "abc" }, records);
        }

        [Fact]
        public void ReceiveError_ReadsMessage_FailsOncePeerClosed()
        {
            TCPPublic client = new TCPPublic();
            Socket peer = Connect(client);
            Send(peer, "000004fail");
            string message = null;
            Assert.Equal(0, client.ReceiveError(ref message));
            Assert.Equal("fail", message);

            peer.Close();
            // Once the peer has closed, a further read must report -1 rather than an empty
            // message.
            Assert.Equal(-1, client.ReceiveError(ref message));
        }

        [Fact]
        public void ReceiveFile_ReturnsOnceWholeFileArrived_FailsOnEarlyClose()
        {
            TCPPublic client = new TCPPublic();
            Socket peer = Connect(client);
            byte[] file = new byte[250000];
            new Random(1).NextBytes(file);
            // The send runs on its own task, so the peer writes while the client reads.
            Task send = Task.Run(() => peer.Send(file));
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(0, client.ReceiveFile("received.bin", (ulong)file.Length));
            // The receive must end when the declared length has arrived, well before the 5-second
            // receive timeout.
            Assert.True(watch.Elapsed.TotalSeconds < Timeout);
            send.Wait();
            Assert.Equal(file, File.ReadAllBytes("received.bin"));

            // Reading "next" intact afterwards shows ReceiveFile consumed no bytes beyond the file
            // length.
            Send(peer, "000004next");
            string message = null;
            Assert.Equal(0, client.ReceiveError(ref message));
            Assert.Equal("next", message);

            // Only 1000 of 250000 bytes arrive before the close, so the file receive must fail.
            peer.Send(file, 1000, SocketFlags.None);
            peer.Close();
            Assert.Equal(-1, client.ReceiveFile("received.bin", (ulong)file.Length));
        }

        [Fact]
        public void SendDataB_SendFile_TCPclose_PeerGetsExactBytesThenEnd()
        {
            TCPPublic client = new TCPPublic();
            Socket peer = Connect(client);
            byte[] data = Encoding.ASCII.GetBytes("000005hello");
            byte[] file = new byte[3000];
            new Random(1).NextBytes(file);
            File.WriteAllBytes("send.bin", file);

            // SendDataB is expected to return the byte count, 11 here.
            Assert.Equal(data.Length, client.SendDataB(data));
            Assert.Equal(0, client.SendFile("send.bin"));
            // Closing makes the peer's Receive return 0, which ends the loop below.
            client.TCPclose();

            MemoryStream received = new MemoryStream();
            byte[] buffer = new byte[4096];
            int n;
            while ((n = peer.Receive(buffer)) != 0)
                received.Write(buffer, 0, n);
            // The peer must see the data and the file back to back, with nothing added by
            // SendFile.
            Assert.Equal(data.Concat(file), received.ToArray());
        }
    }
}
