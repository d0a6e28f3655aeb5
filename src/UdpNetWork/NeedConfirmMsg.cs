/*
 * Provides the shared UDP messaging core that UdpClient and UdpServer derive from: sending,
 * acknowledgement, retransmission and duplicate suppression over one socket. Messages sent without
 * confirmation go out at once. Confirmed ones are queued, and a background thread started by the
 * constructor resends the head of the queue every 100 ms until an Ack with a matching ReplyGUID
 * removes it or ten attempts pass. Incoming datagrams go through MessageRecevie, which acks them,
 * filters repeats by GUID, raises RecevieDatax to the subclass and hands Acks to RecevieAck. The
 * queue and the retry counter are shared by the sending, resend and receive threads under
 * _NeedConfirmMsgLock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;

namespace XNetFramework
{
    public class NeedConfirmMsg
    {
        #region Event
        public delegate void RecevieDataEventHadler(ProtocolHeaderType headerType, string msg, EndPoint ipE, string clientID);
        /// <summary>
        /// Raised once per distinct message that is neither Ack nor Syn; the derived classes
        /// subscribe in their constructors and forward it to their public RecevieData event.
        /// </summary>
        protected event RecevieDataEventHadler RecevieDatax;
        /// <summary>
        /// 发送失败事件
        /// </summary>
        /// <param name="p">发送的协议内容</param>
        /// <param name="e">连接</param>
        public delegate void SendMsgFailureHandler(Protocol p, EndPoint e);
        /// <summary>
        /// Raised from the resend thread while the queue lock is held, when a confirmed message has
        /// been sent RetryTimes times without an Ack; the entry is dropped right after.
        /// </summary>
        public event SendMsgFailureHandler SendMsgFailure;
        #endregion

        #region Variable
        /// <summary>
        /// 报文
        /// </summary>
        protected Socket _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// 发送对象
        /// </summary>
        protected IPEndPoint _Sender = new IPEndPoint(IPAddress.Any, 0);
        /// <summary>
        /// Queue of confirmed messages awaiting an Ack, each paired with its destination; the
        /// resend loop only ever sends index 0, so entries go out one at a time in the order
        /// SendMsg queued them.
        /// </summary>
        protected List<KeyValuePair<EndPoint, Protocol>> _NeedConfirmMsg = new List<KeyValuePair<EndPoint, Protocol>>();
        private object _NeedConfirmMsgLock = new object();
        /// <summary>
        /// 存储收到的GUID
        /// </summary>
        protected List<string> _LastRecevieMsgGuid = new List<string>();
        /// <summary>
        /// When Add brings the list to 100, the oldest entry is removed at once, so at most 99
        /// recent GUIDs are remembered for duplicate filtering.
        /// </summary>
        private static readonly int RecevieMsgGuidCount = 100;
        /// <summary>
        /// With the 100 ms resend period this gives about one second of attempts before
        /// SendMsgFailure.
        /// </summary>
        private static readonly int RetryTimes = 10;
        /// <summary>
        /// Receives exceptions caught while parsing, sending and resending; when it is null they
        /// are dropped silently.
        /// </summary>
        public Action<Exception> ProcException = null;
        #endregion

        #region 监听数据协议处理
        /// <summary>
        /// Counts sends of the current queue head; it is reset when the head is given up or when an
        /// Ack removes a queued entry.
        /// </summary>
        int sendcount = 0;
        public NeedConfirmMsg()
        {
            // The resend thread runs for the life of the process and reads _Socket on every pass,
            // so a subclass that replaces _Socket later, as UdpServer does in RunServer, is used
            // from then on.
            new Thread(new ThreadStart(SendNeedConfirmMsg)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 收到数据时调用，负责Ack更新，GUID列表添加/删除，调用事件抛给上层应用
        /// </summary>
        /// <param name="data">协议</param>
        /// <param name="recvsize">数据大小</param>
        /// <param name="remote">来源地址</param>
        protected void MessageRecevie(ref byte[] data, int recvsize, ref EndPoint remote)
        {
            Protocol p = null;
            MessageRecevie(ref data, recvsize, ref remote, out p);
        }

        /// <summary>
        /// 收到数据时调用，负责Ack更新，GUID列表添加/删除，调用事件抛给上层应用
        /// </summary>
        /// <param name="data">协议</param>
        /// <param name="recvsize">数据大小</param>
        /// <param name="remote">来源地址</param>
        /// <param name="protocol">协议</param>
        protected void MessageRecevie(ref byte[] data, int recvsize, ref EndPoint remote, out Protocol protocol)
        {
            try
            {
                Protocol p = ProtocolParser.Parse(data, recvsize);
                protocol = p;
                // The Ack goes out before the duplicate check, so a retransmission whose earlier
                // Ack was lost is acknowledged again, which ends the sender's retries even though
                // subscribers do not see the message twice.
                if (p.Header == ProtocolHeaderType.Syn || p.NeedConfirm)
                    WrapProtocol.SendAck(_Socket, remote, p.GUID);

                if (p.Header != ProtocolHeaderType.Ack && p.Header != ProtocolHeaderType.Syn && RecevieDatax != null)
                {
                    // For a string list Find returns null when nothing matches, so only GUIDs not
                    // seen recently reach the subscribers.
                    if (_LastRecevieMsgGuid.Find(msg => msg == p.GUID) == null)
                    {
                        RecevieDatax(p.Header, p.Content, remote, p.ClientID);
                    }
                }

                _LastRecevieMsgGuid.Add(p.GUID);

                if (_LastRecevieMsgGuid.Count >= RecevieMsgGuidCount)
                    _LastRecevieMsgGuid.RemoveAt(0);

                if (p.Header == ProtocolHeaderType.Ack)
                {
                    RecevieAck(p);
                }
            }
            catch (Exception e)
            {
                if (ProcException != null)
                    ProcException(e);
                // On a parse or send failure protocol is null; UdpServer relies on this to skip
                // ClientAdd.
                protocol = null;
            }
        }
        #endregion

        #region 发送数据方法
        /// <summary>
        /// 发送数据方法
        /// </summary>
        /// <param name="msg">数据</param>
        protected void SendMsg(EndPoint _Remote ,string msg, bool needConfirm)
        {
            SendMsg(_Remote,msg, needConfirm, null);
        }
        protected void SendMsg(EndPoint _Remote , string msg, bool needConfirm,string clientID)
        {
            SendMsg(ProtocolHeaderType.Text, _Remote, msg, needConfirm, clientID);
        }
        protected void SendMsg(ProtocolHeaderType headerType, EndPoint _Remote, string msg, bool needConfirm)
        {
            SendMsg(headerType, _Remote, msg, needConfirm,null);
        }
        protected void SendMsg(ProtocolHeaderType headerType, EndPoint _Remote, string msg, bool needConfirm, string clientID)
        {
            try
            {
                var p = WrapProtocol.GetProtocol(headerType, msg, needConfirm, clientID);
                // Confirmed messages are not sent here; the resend thread sends them from the
                // queue, so the first attempt can come up to 100 ms later and waits behind any
                // earlier confirmed messages.
                if (needConfirm)//存储要重发的信息
                {
                    lock (_NeedConfirmMsgLock)
                    {
                        _NeedConfirmMsg.Add(new KeyValuePair<EndPoint, Protocol>(_Remote, p));
                    }
                }
                else
                    WrapProtocol.SendTo(_Socket, p, _Remote);
            }
            catch (Exception e)
            {
                if (ProcException != null)
                    ProcException(e);
            }
        }
        private Protocol _lastProtocol = null;

        #endregion

        #region 消息重发处理
        /// <summary>
        /// 重发消息
        /// </summary>
        protected void SendNeedConfirmMsg()
        {
            while (true)
            {
                lock (_NeedConfirmMsgLock)
                {

                    try
                    {
                        if (_NeedConfirmMsg.Count > 0)
                        {
                            WrapProtocol.SendTo(_Socket, _NeedConfirmMsg[0].Value, _NeedConfirmMsg[0].Key);
                            _lastProtocol = _NeedConfirmMsg[0].Value;
                            if (_NeedConfirmMsg[0].Value == _lastProtocol)
                            {
                                sendcount++;
                                // Example: after the tenth send of the same head with no Ack,
                                // sendcount reaches 10, the failure event fires, the entry is
                                // removed and the next entry becomes head with the counter back at
                                // 0.
                                if (sendcount >= RetryTimes)
                                {
                                    if (SendMsgFailure != null)
                                        SendMsgFailure(_NeedConfirmMsg[0].Value, _NeedConfirmMsg[0].Key);
                                    _NeedConfirmMsg.Remove(_NeedConfirmMsg[0]);
                                    sendcount = 0;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (ProcException != null)
                            ProcException(e);
                        // On an exception the head is discarded without SendMsgFailure, so one bad
                        // entry cannot block the queue.
                        if (_NeedConfirmMsg.Count > 0)
                            _NeedConfirmMsg.Remove(_NeedConfirmMsg[0]);
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 收到Ack后移除待确认的消息
        /// </summary>
        /// <param name="p">Ack协议</param>
        protected void RecevieAck(Protocol p)
        {
            lock (_NeedConfirmMsgLock)
            {
                for (int i = 0; i < _NeedConfirmMsg.Count; i++)
                {
                    var item = _NeedConfirmMsg[i];
                    // An Ack carries the acknowledged message's GUID in ReplyGUID; only the first
                    // queued entry with that GUID is removed.
                    if (item.Value.GUID == p.ReplyGUID)
                    {
                        _NeedConfirmMsg.Remove(item);
                        sendcount = 0;
                        break;
                    }
                }
            }
        }
        #endregion
    }
}
