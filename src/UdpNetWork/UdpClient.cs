/*
 * Connects to one server over UDP on top of NeedConfirmMsg. Start runs a handshake thread that
 * sends up to five Syn messages, each waiting up to three seconds for any reply. It then starts a
 * receive loop, a heartbeat that sends Syn every five seconds, and a monitor that marks the link
 * down after 20 seconds without incoming data. Datagrams from the receive loop pass through
 * MessageRecevie, whose events are forwarded to RecevieData, and status changes are reported
 * through ConnectedStateChanged from whichever thread sets them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace XNetFramework
{
    /// <summary>
    /// 客户端
    /// 实现通过UDP连接进行消息传输操作
    /// 每一个对象都应该作为一个单一的逻辑实体
    /// 该实体负责对象内的字段及方法的一致性
    /// </summary>
    public class UdpClient : NeedConfirmMsg
    {
        #region 连接状态
        /// <summary>
        /// 连接状态
        /// </summary>
        public enum ConnectionStatus
        {
            ///未连接
            Disconnected,
            ///连接中
            Connecting,
            ///已连接
            Connected
        }
        private ConnectionStatus _IsConnected;
        public event Action<ConnectionStatus> ConnectedStateChanged;

        private IPEndPoint _Ipep;

        private string _ClientID;
        /// <summary>
        /// The setter raises ConnectedStateChanged only when the value changes, so the monitor can
        /// assign it every 100 ms without flooding handlers.
        /// </summary>
        public ConnectionStatus IsConnected
        {
            get { return _IsConnected; }
            set
            {
                if (_IsConnected == value)
                    return;
                _IsConnected = value;
                if (ConnectedStateChanged != null)
                    ConnectedStateChanged(value);
            }
        }
        #endregion

        #region 事件
        public event RecevieDataEventHadler RecevieData;
        void UdpClient_RecevieDatax(ProtocolHeaderType headerType, string msg, EndPoint ipE, string clientID)
        {
            if (RecevieData != null)
                RecevieData(headerType, msg, ipE, clientID);
        }
        #endregion

        #region 构造函数

        public UdpClient(string ip,int port,string clientID)
        {
            _ClientID = clientID;
            RecevieDatax += UdpClient_RecevieDatax;
            // IPAddress.Parse throws FormatException for text that is not an IP address; the
            // resend thread from the base constructor is already running by this point.
            _Ipep = new IPEndPoint(IPAddress.Parse(ip), port);
            _Remote = _Ipep;
        }
        #endregion
        
        /// <summary>
        /// Starts as the server endpoint but is passed by ref to every ReceiveFrom, so it becomes
        /// the sender of the latest datagram and SendMsg replies there; heartbeats always use
        /// _Ipep.
        /// </summary>
        EndPoint _Remote = null;

        #region 发送消息
        private void UdpClient_RecevieDatax(ProtocolHeaderType headerType, string msg, string clientID)
        {
            if (RecevieData != null)
                RecevieData(headerType, msg, null, clientID);
        }
        public void SendMsg(string msg)
        {
            SendMsg(_Remote, msg, false, _ClientID);
        }
        public void SendMsg(string msg, bool needConfirm)
        {
            SendMsg(_Remote, msg, needConfirm, _ClientID);
        }
        public void SendMsg(ProtocolHeaderType headerType, string msg, bool needConfirm)
        {
            SendMsg(headerType, _Remote, msg, needConfirm, _ClientID);
        }
        /// <summary>
        /// 向服务端发送心跳包，维持连接
        /// </summary>
        private void SendHeartbeat()
        {
            while (true)
            {
                try
                {
                    WrapProtocol.SendSyn(_Socket, _Ipep, _ClientID);
                    // The server acks each Syn, which keeps both its LastAccessTime for this
                    // client and this client's _LastReciveTime fresh; at five-second spacing about
                    // four heartbeats fit inside the 20-second timeout.
                    Thread.Sleep(5000);
                }
                catch
                {
                }
            }
        }
        #endregion

        /// <summary>
        /// 启动
        /// </summary>
        public void Start()
        {
            new Thread(new ThreadStart(ThreadStart)) { IsBackground = true }.Start();
        }
        private void ThreadStart()
        {
            // The 3000 ms timeout makes a handshake ReceiveFrom throw SocketException when nothing
            // arrives, and it also keeps the later receive loop waking every three seconds.
            _Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);

            // Any datagram read without error ends the handshake; the status then stays Connecting
            // until the receive loop gets its next datagram, and the monitor skips its check while
            // Connecting.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    IsConnected = ConnectionStatus.Connecting;
                    WrapProtocol.SendSyn(_Socket, _Ipep, _ClientID);
                    byte[] data = new byte[4096];
                    int recv = _Socket.ReceiveFrom(data, ref _Remote);
                    var p = ProtocolParser.Parse(data, recv);
                    if (p.Header != ProtocolHeaderType.Ack)
                        UdpClient_RecevieDatax(p.Header, p.Content, _Remote, p.ClientID);
                    break;
                }
                catch
                {
                    // After the fifth timeout the status is Disconnected, but the receive loop and
                    // heartbeat still start, so a server that comes up later moves the client to
                    // Connected.
                    if (i == 4)
                        IsConnected = ConnectionStatus.Disconnected;
                }
            }
            
            #region 消息处理线程
            var recevieThread = new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    // Receive timeouts surface as SocketException and are ignored so the loop
                    // keeps waiting; a datagram larger than the 4096-byte buffer is not received
                    // whole.
                    try
                    {
                        byte[] data = new byte[4096];
                        int recv = _Socket.ReceiveFrom(data, ref _Remote);
                        _LastReciveTime = DateTime.Now;
                        IsConnected = ConnectionStatus.Connected;
                        MessageRecevie(ref data, recv, ref _Remote);
                    }
                    catch (SocketException)
                    {
                    }
                    catch (Exception e)
                    {
                        if (ProcException != null)
                            ProcException(e);
                    }
                }
            })) { IsBackground = true };

            recevieThread.Start();
            #endregion
            new Thread(new ThreadStart(SendHeartbeat)) { IsBackground = true }.Start();
            new Thread(new ThreadStart(OnlineCheck)) { IsBackground = true }.Start();
        }

        private DateTime _LastReciveTime;
        private void OnlineCheck()
        {
            while (true)
            {
                Thread.Sleep(100);
                if (IsConnected == ConnectionStatus.Connecting)
                    continue;
                // Ticks are 100 ns, so 2E8 ticks is 20 seconds; if the last datagram arrived 21 s
                // ago the status becomes Disconnected, and the next heartbeat Ack sets it back to
                // Connected.
                var time = DateTime.Now.Ticks - _LastReciveTime.Ticks;
                if (time > 2E8)
                    IsConnected = ConnectionStatus.Disconnected;
                else
                    IsConnected = ConnectionStatus.Connected;
            }
        }
    }
}
