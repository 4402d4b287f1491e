/*
 * Wraps one TCP socket for a length-framed text protocol. The socket comes from
 * EstablishConnection, which reads host, port and receive timeout from the first line of pecp.xml,
 * or is handed in through clientSocket. Callers then send bytes or a file and read replies with
 * ReceiveHead, ReceiveData, ReceiveError or ReceiveFile, which loop on blocking reads until an
 * exact byte count has arrived. Reads set the socket's ReceiveTimeout from receiveTime in seconds
 * and reset it to 0 (no limit) afterwards. Most methods report failure by returning -1 and copying
 * the exception message into errorMessage.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using GeneralLibrary;

namespace TcpPublicLibrary
{

    public class TCPPublic
    {
        /// <summary>
        /// The socket every send and receive uses. It is null until EstablishConnection or
        /// clientSocket sets it. ReceiveHead, ReceiveData and ReceiveError check for null before
        /// reading.
        /// </summary>
        private Socket tcpClient;
        /// <summary>
        /// Receive timeout in seconds, multiplied by 1000 for Socket.ReceiveTimeout. It stays 40
        /// unless EstablishConnection reads a third field from pecp.xml.
        /// </summary>
        private int receiveTime = 40;//接收超时时间
        /// <summary>
        /// Message of the latest caught exception. It is overwritten by each failure and never
        /// cleared on success, so read it right after a method returns -1.
        /// </summary>
        private string m_errorMessage;
        public string errorMessage
        {
            get
            {
                return m_errorMessage;
            }
        }
        /// <summary>
        /// Write-only way to supply an already-connected socket instead of calling
        /// EstablishConnection. It replaces the reference without closing the socket held before.
        /// </summary>
        public Socket clientSocket
        {
            set
            { 
                tcpClient = value;
            }
        }
        private System.ComponentModel.Container components = null;

        public TCPPublic()
        {
            // Registering the code-pages provider makes Encoding.GetEncoding("GBK") available on
            // .NET Core and later. Without it, EstablishConnection and the GBK cases of
            // FixedReceive would throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }//end of if (disposing)
        }
        /// <summary>
        /// Loops on Receive until recvHead bytes are collected, copying each partial read into
        /// arRecvHeadB at offset iRetV2, then decodes the whole buffer with Encoding.Default. It
        /// returns the decoded string's length, a character count that can be smaller than recvHead
        /// when characters take several bytes, or -1 on any error. A recvHead of 0 yields an empty
        /// string and 0.
        /// </summary>
        private int FixedReceive( out string recvStr, int recvHead, SocketFlags flag)
        {
            int iRetV = 0;
            int iRetV2 = 0;

            recvStr = "";

            //======================================
            byte[] arRecvHeadB = new byte[recvHead];
            try
            {
                //================================
                //底层接收超时timeOut
                this.tcpClient.ReceiveTimeout = this.receiveTime * 1000;//时间timeOut单位为秒,ReceiveTimeout单位为毫秒
                // Counts reads in a row that brought no bytes. A read with data resets it to 0 in
                // the copy loop and the increment then makes it 1, so the exception fires on the
                // eleventh consecutive empty read.
                int iLoopCount = 0;
                while (recvHead > 0)//recvHead每次递减
                {
                    // Each pass asks only for the missing bytes. For example, recvHead 6 with a
                    // first read of 4 leaves 2 for the next Receive, copied to positions 4 and 5.
                    byte[] recvHeadB = new byte[recvHead];
                    iRetV = this.tcpClient.Receive(recvHeadB, recvHead, flag);
                    recvHead -= iRetV;
                    for (int i = 0; i < iRetV; i++)
                    {
                        arRecvHeadB[iRetV2] = recvHeadB[i];
                        iRetV2++;
                        iLoopCount = 0;
                    }
                    iLoopCount++;
                    if (iLoopCount > 10)
                    {
                        throw new Exception("连续10次接到空包");
                    }
                }//end of while
                recvStr = Encoding.Default.GetString(arRecvHeadB, 0, iRetV2);
                iRetV2 = recvStr.Length;
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                iRetV2 = -1;
            }
            finally
            {
                // Resetting to 0 removes the limit again, also after an exception, so later reads
                // on this socket block without a timeout.
                this.tcpClient.ReceiveTimeout = 0;
            }
            return iRetV2;
        }

        //参数coding指定返回数据的编码
        private int FixedReceive(out string recvStr, int recvHead, SocketFlags flag, int coding)
        {
            // Same exact-length read as the overload above, but a zero-byte Receive fails at once.
            // Coding picks the decoding: 1 UTF-16 little-endian, 2 UTF-8, 3 UTF-16 big-endian, 4
            // and 5 GBK, anything else Encoding.Default.
            int iRetV = 0;
            recvStr = "";

            byte[] arRecvHeadB = new byte[recvHead];
            int iRetV2 = 0;
            try
            {
                //================================
                //底层接收超时timeOut
                while (recvHead > 0)//recvHead每次递减
                {
                    byte[] recvHeadB = new byte[recvHead];
                    // The timeout limits each Receive separately, so a sender delivering a few
                    // bytes before every deadline keeps the loop running well past receiveTime
                    // seconds in total.
                    this.tcpClient.ReceiveTimeout = this.receiveTime * 1000;//时间timeOut单位为秒,ReceiveTimeout单位为毫秒
                    iRetV = this.tcpClient.Receive(recvHeadB, recvHead, flag);
                    //Receive返回0表示对端已关闭连接
                    if (iRetV == 0)
                        throw new Exception("对端已关闭连接");
                    recvHead -= iRetV;
                    for (int i = 0; i < iRetV; i++)
                    {
                        arRecvHeadB[iRetV2] = recvHeadB[i];
                        iRetV2++;
                    }
                }//end of while
                switch (coding)
                {
                    case 1:
                        recvStr = Encoding.Unicode.GetString(arRecvHeadB, 0, iRetV2);
                        break;
                    case 2:
                        recvStr = Encoding.UTF8.GetString(arRecvHeadB, 0, iRetV2);
                        break;
                    case 3:
                        recvStr = Encoding.BigEndianUnicode.GetString(arRecvHeadB, 0, iRetV2);
                        break;
                    case 4:
                        recvStr = Encoding.GetEncoding("GBK").GetString(arRecvHeadB, 0, iRetV2);
                        break;
                    case 5:
                        recvStr = Encoding.GetEncoding("GBK").GetString(arRecvHeadB, 0, iRetV2);
                        break;
                    case 6:
                        recvStr = Encoding.Default.GetString(arRecvHeadB, 0, iRetV2);
                        break;
                    default:
                        recvStr = Encoding.Default.GetString(arRecvHeadB, 0, iRetV2);
                        break;
                }
                iRetV2 = recvStr.Length;
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                iRetV2 = -1;
            }
            finally
            {
                this.tcpClient.ReceiveTimeout = 0;
            }
            return iRetV2;
        }

        /// <summary>
        /// Reads the first line of pecp.xml as GBK and splits it on '|'. Field 0 must be an IPv4
        /// literal for IPAddress.Parse, field 1 the port and field 2 the timeout in seconds; fields
        /// ending in 9000 and 30 connect on port 9000 and let each later read wait 30 seconds. An
        /// empty file, fewer than three fields or a non-numeric value returns -1.
        /// </summary>
        public int EstablishConnection()
        {
            StreamReader streamReader;
            String[] iParam;
            string ipAddress; int iPort;
            IPAddress ip;
            try
            {
                //打开pecp.xml本地配置文件获取IP地址和port端口
                streamReader = new StreamReader("pecp.xml", System.Text.Encoding.GetEncoding("GBK"));
                string line = streamReader.ReadLine();
                streamReader.Close();
                iParam = line.Split('|');

                ipAddress = iParam[0];
                iPort = Convert.ToInt32(iParam[1]);
                //接受数据时间timeOut
                this.receiveTime = Convert.ToInt32(iParam[2]);
                // receiveTime is already updated at this point, so it keeps the new value even if
                // parsing the address or connecting fails afterwards.
                ip = IPAddress.Parse(ipAddress);
                IPEndPoint iep = new IPEndPoint(ip, iPort);//创建远程IP地址和端口格式

                //Connects to remote host 
                if (this.tcpClient != null)
                    this.tcpClient.Close();
                // The previous socket was closed just above, so a reconnect replaces it. A failed
                // Connect leaves tcpClient holding this new, unconnected socket.
                this.tcpClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.tcpClient.Connect(iep);

                return 0;
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Encodes buf with Encoding.Default and returns the byte count Socket.Send reports, or -1.
        /// </summary>
        private int SendData(string buf)
        {

            try
            {
                byte[] sendB = Encoding.Default.GetBytes(buf);//将buf写入缓冲区

                return this.tcpClient.Send(sendB, sendB.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Sends the bytes unchanged and returns the count Socket.Send reports, or -1 with the
        /// message stored.
        /// </summary>
        public int SendDataB(byte[] bufB)
        {

            try
            {
                return this.tcpClient.Send(bufB, bufB.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 接收报文头，head[]为各字段长度
        /// </summary>
        /// <param name="array"></param>
        /// <param name="head"></param>
        /// <returns></returns>
        public int ReceiveHead(ref string[] array, int[] head)
        {

            try
            {
                string recvStr = null;
                int recvHead = 0;

                // The read length is the sum of the field widths. For example, head {4, 8, 2}
                // reads 14 bytes in one FixedReceive call.
                for (int i = 0; i < head.Length; i++)
                {
                    recvHead += head[i];
                }

                if (tcpClient != null)
                {
                    //-----------------------------------------------------
                    //获得数组
                    //接受head长度数组内容
                    if (this.FixedReceive(out recvStr, recvHead, SocketFlags.None) == -1)
                        return -1;
                    //extract head to array
                    for (int i = 0; i < head.Length; i++)
                    {
                        // array[i] gets General.CutStr's result for the remaining text and width
                        // head[i]. Substring then drops those head[i] characters so the next field
                        // starts at index 0. array needs at least head.Length slots.
                        array[i] = General.CutStr(recvStr, head[i]);
                        recvStr = recvStr.Substring(head[i]);
                    }//end of for (int i=0;i<head.Length;i++)
                }//end of if(tcpClient!=null)
                else
                    throw new Exception("通讯套接字错误");

                // Returns the requested byte total, not the decoded length FixedReceive reported.
                return recvHead;
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 接收文件
        /// </summary>
        /// <param name="buf">文件路径</param>
        /// <param name="size">文件长度</param>
        /// <returns></returns>
        public int ReceiveFile(string buf, ulong size)
        {

            // An existing file at the path is removed and recreated, so a failed transfer leaves a
            // partial file. Exceptions from File.Delete or File.Open happen before the try and
            // reach the caller instead of becoming -1.
            if (File.Exists(buf))
            {
                File.Delete(buf);
            }
            BinaryWriter writer = new BinaryWriter(File.Open(buf, FileMode.Create));

            int nReceived;
            int length = 0;
            int MAX_FILE_LEN = 1024 * 100;
            byte[] recvB = new byte[MAX_FILE_LEN];
            try
            {
                // Each read is capped at 100 KB and at the bytes still expected. For example, size
                // 250000 is read as 102400, 102400 and 45200 bytes. Once size reaches 0 the loop
                // ends before calling Receive again, so nothing of the next message is read; a
                // zero-length Receive would wait for data instead of returning 0.
                if (size > (uint)MAX_FILE_LEN)
                    length = MAX_FILE_LEN;
                else
                    length = (int)size;
                this.tcpClient.ReceiveTimeout = receiveTime * 1000;
                // The loop also stops when Receive returns 0, which means the peer closed the
                // connection. The check after it turns any bytes still missing into an error. A
                // size of 0 skips the loop and leaves an empty file.
                while (size > 0 && (nReceived = this.tcpClient.Receive(recvB, length, SocketFlags.None)) != 0)
                {
                    if (size <= 0)
                        break;
                    size -= (ulong)nReceived;
                    if (size > (uint)MAX_FILE_LEN)
                        length = MAX_FILE_LEN;
                    else
                        length = (int)size;
                    writer.Write(recvB, 0, nReceived);

                }
                writer.Close();
                if (size > 0)
                    throw new Exception("文件接收异常");
                return 0;
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;
            }
            finally
            {
                writer.Close();
                this.tcpClient.ReceiveTimeout = 0;
            }
        }
        //send file to server

        public int SendFile(string buf)
        {
            try
            {
                // Socket.SendFile sends the file's bytes on the connection without adding any
                // length prefix.
                this.tcpClient.SendFile(buf);
                return 0;
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 接收数组
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public int ReceiveData(int recordCount, ref string[] array)
        {

            int iRecordCount;
            string recvStr = null;
            int iBodyLen = 0;

            try
            {
                if (tcpClient != null)
                {
                    // Each record is a 6-byte decimal length header followed by that many body
                    // bytes. For example, header "000012" makes the next call read 12 bytes into
                    // array[iRecordCount]. Records read before a failure stay in array, and
                    // recordCount 0 returns 0 without reading.
                    for (iRecordCount = 0; iRecordCount < recordCount; iRecordCount++)		//recordCount多少个数组成
                    {	//=====获得数组的 头==========
                        if (this.FixedReceive(out recvStr, 6, SocketFlags.None) == -1)
                            throw new Exception(m_errorMessage);
                        iBodyLen = Convert.ToInt32(recvStr);

                        //本次数据的长度：==============================
                        if (this.FixedReceive(out recvStr, iBodyLen, SocketFlags.None) == -1)
                            throw new Exception(m_errorMessage);
                        array[iRecordCount] = recvStr;
                    }//end of for iRecordCount
                    return 0;
                }//end of if(tcpClient!=null)
                else
                    throw new Exception("通讯套接字错误");
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 接收错误信息
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public int ReceiveError(ref string buf)
        {
            string recvStr = null;
            int iBodyLen = 0;
            try
            {
                if (tcpClient != null)
                {

                    //=====获得数组的 头==========
                    if (this.FixedReceive(out recvStr, 6, SocketFlags.None) == -1)
                        throw new Exception(m_errorMessage);
                    // Uses the same 6-byte header and body framing as one record of ReceiveData.
                    // buf changes only on success.
                    iBodyLen = Convert.ToInt32(recvStr);

                    //本次数据的长度：==============================
                    if (this.FixedReceive(out recvStr, iBodyLen, SocketFlags.None) == -1)
                        throw new Exception(m_errorMessage);
                    buf = recvStr;
                    return 0;
                }//end of if(tcpClient!=null)
                else
                    throw new Exception();
            }
            catch (Exception ex)
            {
                m_errorMessage = ex.Message;
                return -1;

            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void TCPclose()
        {
            // The reference is kept after Close, so later sends and receives fail on the closed
            // socket until EstablishConnection creates a new one.
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
            Dispose(true);
        }
    }
}
