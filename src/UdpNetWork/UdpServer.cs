/*
 * Runs a UDP server on top of NeedConfirmMsg and keeps a table of clients keyed by their remote
 * endpoint text. RunServer binds a new socket to the port on all interfaces and starts a receive
 * loop and a timeout monitor. The receive loop registers or refreshes the sender of every datagram
 * that parses as a Protocol. It then hands the datagram to MessageRecevie for acking, duplicate
 * filtering and the RecevieData event, and raises ClientAdd on first contact. The monitor drops
 * clients that have been silent for 20 seconds and raises OffLine for each, while SendMsgToClient
 * looks a client up by its key to address a message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

namespace XNetFramework
{
    public class UdpServer : NeedConfirmMsg
    {
        #region 事件
        public event RecevieDataEventHadler RecevieData;
        /// <summary>
        /// 客户端添加处理方法
        /// </summary>
        public delegate void ClientAddEventHadler(EndPoint client, string clientID);
        public event ClientAddEventHadler ClientAdd;
        public delegate void OffLineEventHandler(OnLineClient client);
        public event OffLineEventHandler OffLine;

        void UdpServer_RecevieDatax(ProtocolHeaderType headerType, string msg, EndPoint ipE, string clientID)
        {
            if (RecevieData != null)
                RecevieData(headerType, msg, ipE, clientID);
        }
        #endregion
        #region Variable
        /// <summary>
        /// 在线客户端对象字典
        /// </summary>
        Dictionary<string, OnLineClient> _DicOnlineClient = new Dictionary<string, OnLineClient>();
        /// <summary>
        /// Static, so every UdpServer instance in the process shares this lock.
        /// </summary>
        static object _DicLock = new object();
        #endregion
        public UdpServer(int port)
        {
            Port = port;
            RecevieDatax += UdpServer_RecevieDatax;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="ipPort"></param>
        /// <param name="msg"></param>
        public void SendMsgToClient(string ipPort, string msg)
        {
            SendMsgToClient(ipPort, msg, false);
        }
        public void SendMsgToClient(string ipPort, string msg, bool needConfirm)
        {
            SendMsgToClient(ProtocolHeaderType.Text,ipPort, msg, needConfirm);
        }
        /// <summary>
        /// Throws InvalidOperationException when ipPort is not a current key, for example after the
        /// client timed out; these messages carry no ClientID.
        /// </summary>
        public void SendMsgToClient(ProtocolHeaderType headerType, string ipPort, string msg, bool needConfirm)
        {
            OnLineClient client;
            lock (_DicLock)
            {
                if (!_DicOnlineClient.TryGetValue(ipPort, out client))
                    throw new InvalidOperationException("没有找到该客户端");
            }
            var ipep = new IPEndPoint(IPAddress.Parse(client.IP), client.Port);

            SendMsg(headerType, ipep, msg, needConfirm);
        }
        public void OnlineCheck()
        {
            while (true)
            {
                var removeIpArray = new List<string>();
                lock (_DicLock)
                {
                    foreach (var item in _DicOnlineClient)
                    {
                        // Ticks are 100 ns, so 2E8 is 20 seconds of silence; clients that send
                        // heartbeats every five seconds stay well inside it.
                        var time = DateTime.Now.Ticks - item.Value.LastAccessTime.Ticks;
                        if (time > 2E8)
                        {
                            removeIpArray.Add(item.Key);
                        }
                    }
                    // Keys are collected first and removed afterwards because a Dictionary cannot
                    // be changed while it is being enumerated; OffLine handlers run while _DicLock
                    // is held.
                    foreach (var ip in removeIpArray)
                    {
                        if (OffLine != null)
                            OffLine(_DicOnlineClient[ip]);
                        _DicOnlineClient.Remove(ip);
                    }
                }
                Thread.Sleep(1000);
            }
        }

        public int Port { get; set; }


        /// <summary>
        /// 服务端启动
        /// </summary>
        public void RunServer()
        {
            // Zero and negative ports are rejected before any thread starts.
            if (Port <= 0)
                throw new ArgumentNullException("Port is null");

            var receveThread = new Thread(new ThreadStart(() =>
            {
                IPEndPoint ipep = new IPEndPoint(IPAddress.Any, Port);
                // Replaces the socket the base class created; the resend thread reads _Socket on
                // each pass and sends from this bound socket from then on.
                _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _Socket.Bind(ipep);

                while (true)
                {
                    byte[] data = new byte[4096];
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    int recv;
                    try
                    {
                        recv = _Socket.ReceiveFrom(data, ref remote);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    var key = remote.ToString();
                    bool isNewClient = false;
                    bool isValidProtocol;
                    string clientID = null;
                    try
                    {
                        // This parse only checks that the datagram is valid and extracts ClientID;
                        // MessageRecevie parses it again below.
                        clientID = ProtocolParser.Parse(data, recv).ClientID;
                        isValidProtocol = true;
                    }
                    catch
                    {
                        isValidProtocol = false;
                    }

                    if (isValidProtocol)
                    {
                        lock (_DicLock)
                        {
                            OnLineClient client;
                            if (!_DicOnlineClient.TryGetValue(key, out client))
                            {
                                var index = key.IndexOf(':');
                                var ip = key.Substring(0, index);
                                var port = key.Substring(index + 1, key.Length - index - 1);
                                _DicOnlineClient.Add(key, new OnLineClient { ClientKey = key, OnLineTime = DateTime.Now, LastAccessTime = DateTime.Now, IP = ip, Port = Convert.ToInt32(port), ClientID = clientID });
                                isNewClient = true;
                            }
                            else
                            {
                                client.LastAccessTime = DateTime.Now;
                            }
                        }
                    }

                    Protocol p = null;
                    // Invalid datagrams are still passed on: the failed parse is reported through
                    // ProcException and leaves p null.
                    MessageRecevie(ref data, recv, ref remote, out p);

                    // ClientAdd fires after MessageRecevie, so by then the first datagram has been
                    // acknowledged and, if it is a data message, raised through RecevieData.
                    if (ClientAdd != null && isNewClient && p != null)
                        ClientAdd(remote, p.ClientID);
                }
            })) { IsBackground = true };

            receveThread.Start();
            new Thread(new ThreadStart(OnlineCheck)) { IsBackground = true }.Start();
        }


    }
}
