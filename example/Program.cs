/*
 * Runs both ends of a file request in one process. A listener thread answers on the loopback port
 * taken from pecp.xml, and the main thread connects to it through TCPPublic. The client sends FILE
 * as a length-prefixed record. The peer replies with a 22-character header (4-digit status,
 * 6-digit record count, 12-digit file length). On status 0000 it then sends the RECORD arguments
 * and the file bytes; otherwise it sends one error record. The listener must be started before the
 * client connects, and Main joins the thread once the exchange ends.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TcpPublicLibrary;

namespace TcpPublicExample
{

    /// <summary>
    /// 客户端向对端请求文件FILE；对端是本程序自己在pecp.xml端口上的监听线程，
    /// 应答报文头、记录RECORD...和文件本身。
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run -- FILE [RECORD...]");
                return 1;
            }
            //按pecp.xml第一行的端口在本机监听
            int port = Convert.ToInt32(File.ReadAllLines("pecp.xml")[0].Split('|')[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            // Started before EstablishConnection so the client's connection lands in the backlog
            // instead of being refused.
            listener.Start();
            Thread server = new Thread(delegate() { Serve(listener, args); });
            server.Start();

            TCPPublic client = new TCPPublic();
            Check(client, client.EstablishConnection());
            // Serve reads this with ReceiveData(1, ...), so the name uses the same 6-digit framing
            // as every record.
            SendRecord(client, args[0]);

            string[] head = new string[3];
            // The widths 4, 6 and 12 must match the header built in Serve, e.g. "0000" + "000002"
            // + "000000001234".
            Check(client, client.ReceiveHead(ref head, new int[] { 4, 6, 12 }));
            if (head[0] == "0000")
            {
                string[] records = new string[Convert.ToInt32(head[1])];
                Check(client, client.ReceiveData(records.Length, ref records));
                foreach (string record in records)
                    Console.WriteLine(record);
                string received = "received-" + Path.GetFileName(args[0]);
                // The 12-digit length tells ReceiveFile how many bytes belong to the file.
                Check(client, client.ReceiveFile(received, Convert.ToUInt64(head[2])));
                Console.WriteLine(received + ": " + new FileInfo(received).Length + " bytes");
            }
            else
            {
                string message = null;
                Check(client, client.ReceiveError(ref message));
                Console.WriteLine(message);
            }
            client.TCPclose();
            // Waits until the peer has sent everything and closed its socket.
            server.Join();
            return 0;
        }

        /// <summary>
        /// 对端：接收文件名，应答报文头，再发送记录和文件，或错误信息
        /// </summary>
        static void Serve(TcpListener listener, string[] args)
        {
            TCPPublic peer = new TCPPublic();
            peer.clientSocket = listener.AcceptSocket();
            // Only one client is accepted, so the listener is released right away.
            listener.Stop();

            string[] name = new string[1];
            Check(peer, peer.ReceiveData(1, ref name));
            if (File.Exists(name[0]))
            {
                // For args "a.txt x y" and a 1234-byte a.txt this yields "0000000002000000001234".
                string head = "0000" + (args.Length - 1).ToString("D6") + new FileInfo(name[0]).Length.ToString("D12");
                Check(peer, peer.SendDataB(Encoding.Default.GetBytes(head)));
                for (int i = 1; i < args.Length; i++)
                    SendRecord(peer, args[i]);
                Check(peer, peer.SendFile(name[0]));
            }
            else
            {
                // The error header keeps all three fields zero-filled, so it is still 22
                // characters and the client's fixed widths apply.
                Check(peer, peer.SendDataB(Encoding.Default.GetBytes("0001" + "000000" + "000000000000")));
                SendRecord(peer, "文件不存在: " + name[0]);
            }
            peer.TCPclose();
        }

        //发送一条记录：6位字节长度+内容
        static void SendRecord(TCPPublic tcp, string text)
        {
            // The prefix counts encoded bytes, not characters, so text with multibyte characters
            // is framed correctly. Bodies up to 999999 bytes fit the six digits.
            byte[] body = Encoding.Default.GetBytes(text);
            Check(tcp, tcp.SendDataB(Encoding.Default.GetBytes(body.Length.ToString("D6"))));
            Check(tcp, tcp.SendDataB(body));
        }

        //返回-1时打印errorMessage并以1退出
        static void Check(TCPPublic tcp, int iRetV)
        {
            // Environment.Exit ends the whole process, including the other thread, so a failure on
            // either end stops both.
            if (iRetV == -1)
            {
                Console.WriteLine(tcp.errorMessage);
                Environment.Exit(1);
            }
        }
    }
}
