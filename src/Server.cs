using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;

namespace TCP
{
    /// <summary>
    /// Listens on one endpoint and keeps only the latest accepted peer; each accept starts a new
    /// receive thread reading that peer's socket.
    /// </summary>
    public class Server
    {
        #region 成员变量
        /// <summary>
        ///  接收返回数据代理
        /// </summary>
        public delegate void ServerRecvdelegate(String str);

        /// <summary>
        /// Subscribers are held here and reached only through RecvEvent; handlers run on the
        /// receive thread, not the caller's.
        /// </summary>
        private event ServerRecvdelegate RecvDele;

        /// <summary>
        /// 是否连接
        /// </summary>
        public bool IsConnected
        {
            get; private set;
        }
        #endregion
        #region 局部变量
        /// <summary>
        /// 服务端监听Socket
        /// </summary>
        private Socket m_listensock = null;

        /// <summary>
        /// 服务端是否运行
        /// </summary>
        private bool bRun = false;

        /// <summary>
        /// 是否接收数据
        /// </summary>
        private bool bRecv = false;
        /// <summary>
        /// 远程连接Socket
        /// </summary>
        private Socket m_clientsock = null;
        /// <summary>
        /// 监听线程
        /// </summary>
        BackgroundWorker bwListen = null;

        #endregion
        #region 事件
        /// <summary>
        /// 数据接收 事件
        /// </summary>
        public event ServerRecvdelegate RecvEvent
        {
            add { RecvDele += value; }
            remove { RecvDele -= value; }
        }
        #endregion

        #region 构造函数
        /// <summary>
        /// TCP 创建服务端
        /// </summary>
        /// <param name="address">IP地址</param>
        /// <param name="port">端口</param>
        public Server(String address, int port)
        {
            m_listensock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // IPAddress.Parse throws FormatException on a malformed address, and Bind throws
            // SocketException if the port is in use, so construction fails before the worker
            // starts.
            IPEndPoint parEndPoint = new IPEndPoint(IPAddress.Parse(address), port);
            //绑定IP
            m_listensock.Bind(parEndPoint);
            //开始监听
            m_listensock.Listen(10);
            //监听线程
            bwListen = new BackgroundWorker();
            bwListen.DoWork += new DoWorkEventHandler(ListenThread);
            bwListen.WorkerSupportsCancellation = true;
            bwListen.WorkerReportsProgress = true;
            bRun = true;
            bwListen.RunWorkerAsync();
        }
        #endregion

        #region 监听线程

        private void ListenThread(object sender, DoWorkEventArgs e)
        {
            // Close clears bRun, but the loop sits blocked in Accept; closing the listen socket is
            // what ends it, by making Accept throw.
            while (bRun)
            {
                // A second accept overwrites m_clientsock, so Send then uses the newer peer; the
                // earlier peer's socket is closed, which ends its receive thread.
                Socket oldClientSock = m_clientsock;
                m_clientsock = m_listensock.Accept();
                if (oldClientSock != null)
                    oldClientSock.Close();
                IsConnected = true;
                //接收数据线程
                Thread recv = new Thread(new ParameterizedThreadStart(Recv)) { IsBackground = true };
                bRecv = true;
                recv.Start(m_clientsock);
                // Short pause before the next Accept call; it does not limit how many peers may
                // connect.
                Thread.Sleep(100);
            }
        }

        #endregion

        #region 接收数据
        /// <summary>
        /// 接收数据
        /// </summary>
        /// <param name="sender">该线程读取的远程连接Socket</param>
        public void Recv(object sender)
        {
            // Exits on a Receive exception, on a zero-length read (peer closed), or once Close
            // clears bRecv; only the latest peer's thread clears IsConnected.
            Socket sock = sender as Socket;
            Decoder decoder = Encoding.UTF8.GetDecoder();
            while (bRecv)
            {
                //接收数据
                byte[] arrRecvMsg = new byte[1024 * 1024];
                //如果没有接收到数据应该阻塞在这里，如果客户端断开连接 会接收到空
                int length;
                try
                {
                    // Returns any number of bytes up to the 1 MiB buffer, so one message may
                    // arrive split or several may arrive together.
                    length = sock.Receive(arrRecvMsg);
                }
                catch (Exception)
                {
                    if (sock == m_clientsock)
                        IsConnected = false;
                    return;
                }
                //判断断开
                if (length > 0)
                {
                    //接收的数据
                    char[] arrChars = new char[decoder.GetCharCount(arrRecvMsg, 0, length)];
                    String strMsg = new String(arrChars, 0, decoder.GetChars(arrRecvMsg, 0, length, arrChars, 0));
                    if (RecvDele != null)
                        RecvDele(strMsg);
                }
                else
                {
                    if (sock == m_clientsock)
                        IsConnected = false;
                    return;
                }
                // Close sets bRecv false, but this thread only notices after the blocking Receive
                // returns.
                Thread.Sleep(10);
            }
        }
        #endregion

        #region 发送数据
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="msg">发送的文本</param>
        public void Send(String msg)
        {
            //网络数据发送
            m_clientsock.Send(Encoding.UTF8.GetBytes(msg + Environment.NewLine));
        }
        #endregion

        #region 关闭
        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            bRun = false;
            bRecv = false;
            if (m_clientsock != null)
            {
                // A 500 ms timeout lets queued outgoing data drain before the socket is released.
                m_clientsock.Close(500);
                m_listensock.Close(500);
                IsConnected = false;
            }
            else
                m_listensock.Close(500);
            bwListen.CancelAsync();
        }
        #endregion
    }


}
