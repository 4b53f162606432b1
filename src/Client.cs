using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TCP
{
    /// <summary>
    /// Connects from a fixed local port to one remote endpoint and passes raw received bytes to
    /// subscribers.
    /// </summary>
    public class Client
    {
        #region 成员变量
        /// <summary>
        /// 数据接收代理
        /// </summary>
        public delegate void ClientRecvdelegate(byte[] buffer , int nLength);
        #endregion
        #region 事件

        /// <summary>
        /// 接收数据事件
        /// </summary>
        public event ClientRecvdelegate RecvEvent
        {
            add { RecvDele += value; }
            remove { RecvDele -= value; }
        }
        #endregion

        #region 局部变量
        /// <summary>
        /// 网络链接
        /// </summary>
        public Socket m_clientsock = null;
        /// <summary>
        /// 是否链接
        /// </summary>
        private bool isConnected = false;

        /// <summary>
        /// 地址
        /// </summary>
        string m_IpAddress;
        /// <summary>
        /// 端口
        /// </summary>
        int m_Port;
        /// <summary>
        /// 数据接收代理
        /// </summary>
        ClientRecvdelegate RecvDele = null;
        /// <summary>
        /// 线程是否运行
        /// </summary>
        bool bRun = false;


        /// <summary>
        /// Set only after Connect succeeds on the background thread, so it is still false right
        /// after ConnectServer returns.
        /// </summary>
        public bool IsConnected => isConnected;

        /// <summary>
        /// The exception that ended the background connect, or null while none has.
        /// </summary>
        public Exception ConnectError { get; private set; }

        /// <summary>
        /// 本机 端口
        /// </summary>
        String LocalPort;
        #endregion


        #region 构造函数
        /// <summary>
        /// TCP创建客户端
        /// </summary>
        /// <param name="address">IP 地址</param>
        /// <param name="port">端口</param>
        /// <param name="Local_Port">本机端口</param>
        public Client(String address, int port, String Local_Port)
        {
            // The socket is created once; after Close it cannot be bound or connected again, so a
            // new Client is needed for a new connection.
            m_clientsock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_IpAddress = address;
            m_Port = port;
            LocalPort = Local_Port;
        }
        #endregion


        #region 连接服务器
        /// <summary>
        /// 连接服务器
        /// </summary>
        public void ConnectServer()
        {
            // Parse errors surface here on the caller's thread; connect errors happen later on the
            // background thread and are kept in ConnectError.
            IPEndPoint parEndPoint = new IPEndPoint(IPAddress.Parse(m_IpAddress), m_Port);
            Thread threadConnect = new Thread(new ParameterizedThreadStart(ConnectThread));
            threadConnect.IsBackground = true;
            threadConnect.Start(parEndPoint);
        }
        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="sender">远程地址</param>
        private void ConnectThread(object sender)
        {
            try
            {
                IPEndPoint parEndPoint = sender as IPEndPoint;
                //绑定本机端口号
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, Convert.ToInt32(LocalPort));
                // Binding a fixed local port fails if that port is still held by an earlier
                // connection.
                m_clientsock.Bind(endpoint);
                //连接远程IP
                m_clientsock.Connect(parEndPoint);
                // The flag is set before the receive thread starts, so Send can be called as soon
                // as IsConnected reads true.
                isConnected = true;
                //接收数据线程
                Thread threadreceive = new Thread(new ThreadStart(RecvThread)) { IsBackground = true };
                bRun = true;
                threadreceive.Start();
            }
            catch(Exception ex)
            {
                ConnectError = ex;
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
        #region 接收数据线程
        /// <summary>
        /// 接收应答
        /// </summary>
        private void RecvThread()
        {

            while (bRun)
            {
                //接收数据
                byte[] arrRecvMsg = new byte[1024];
                //如果没有接收到数据应该阻塞在这里，如果服务端断开连接 会接收到空
                int length;
                try
                {
                    // The handler gets the buffer and a byte count; only the first nLength bytes
                    // are valid, and the buffer is new on each pass.
                    length = m_clientsock.Receive(arrRecvMsg);
                }
                catch (Exception)
                {
                    isConnected = false;
                    return;
                }
                //判断断开
                if (length > 0)
                {
                    //接收的数据
                    if (RecvDele != null)
                        RecvDele(arrRecvMsg , length);
                }
                else
                {
                    //断开数据连接
                    isConnected = false;
                    return;
                }
            }
        }
        #endregion
        #region 关闭
        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            // Clearing bRun alone would not wake the blocked Receive; closing the socket makes it
            // throw, which ends the receive thread.
            bRun = false;
            if (m_clientsock != null)
            {
                m_clientsock.Close();
            }
        }
        #endregion
    }
}
