/*
 * Builds, serializes and sends Protocol messages for both ends. GetProtocol stamps each new
 * message with a fresh GUID, and Wrap turns a Protocol into UTF-8 XML bytes. The SendSyn, SendAck
 * and SendTo helpers push the result through a socket as one datagram, and ProtocolHeaderType
 * names the four message kinds that MessageRecevie tells apart.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace XNetFramework
{
    public static class WrapProtocol
    {
        /// <summary>
        /// 发送协议包
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="remoteEp"></param>
        /// <returns></returns>
        public static int SendSyn(Socket socket, EndPoint remoteEp,string clientID)
        {
            try
            {
                var buffer = GetSyn(clientID);
                return socket.SendTo(buffer, buffer.Length, SocketFlags.None, remoteEp);
            }
            catch
            {
                throw;
            }
        }
        public static int SendAck(Socket socket, EndPoint remoteEp, string replyGuid)
        {
            try
            {
                // Acks leave GUID null and carry only ReplyGUID, which RecevieAck on the other
                // side matches against its queue.
                var p = new Protocol { Header = ProtocolHeaderType.Ack, Content = string.Empty, ReplyGUID = replyGuid };
                return SendTo(socket, p, remoteEp);
            }
            catch
            {
                throw;
            }
        }
        public static int SendTo(Socket socket, byte[] buffer, EndPoint remoteEp)
        {
            return socket.SendTo(buffer, buffer.Length, SocketFlags.None, remoteEp);
        }
        public static int SendTo(Socket socket, Protocol protocol, EndPoint remoteEp)
        {
            try
            {
                var buffer = Wrap(protocol);

                return socket.SendTo(buffer, buffer.Length, SocketFlags.None, remoteEp);
            }
            catch
            {
                throw;
            }
        }
        public static int SendTo(Socket socket, string msg, EndPoint remoteEp, bool needConfirm, string clientID)
        {
            try
            {
                var buffer = Wrap(ProtocolHeaderType.Text, msg,needConfirm, clientID);
                return socket.SendTo(buffer, buffer.Length, SocketFlags.None, remoteEp);
            }
            catch
            {
                throw;
            }
        }
        public static byte[] Wrap(ProtocolHeaderType headerType, string content,string clientID)
        {
            return Wrap(headerType, content,false,clientID);
        }
        public static Protocol GetProtocol(ProtocolHeaderType headerType, string content, bool needConfirm, string clientID)
        {
            // Every call gets a new GUID, so even identical content resent through a new call is
            // not filtered by the receiver's GUID check.
            var p = new Protocol { Header = headerType, Content = content, NeedConfirm = needConfirm, GUID = Guid.NewGuid().ToString(),ClientID = clientID };
            return p;
        }
        public static byte[] Wrap(ProtocolHeaderType headerType, string content, bool needConfirm, string clientID)
        {
            var p=GetProtocol(headerType, content, needConfirm, clientID);
            return Wrap(p);
        }
        public static byte[] Wrap(Protocol protocol)
        {
            var xmlser = new XmlSerializer(typeof(Protocol));
            var sb = new StringBuilder();
            // StringWriter reports UTF-16, so the XML declaration names utf-16 even though the
            // text is encoded as UTF-8 below; ProtocolParser decodes the bytes itself and reads
            // from a StringReader, so the declaration does not affect parsing.
            var writer = new StringWriter(sb);

            xmlser.Serialize(writer, protocol);
            var xmlstr = sb.ToString();

            var buffer = Encoding.UTF8.GetBytes(xmlstr);
            return buffer;
        }
        public static byte[] GetSyn(string clientID)
        {
            // A Syn has no content and NeedConfirm false; receivers ack it because of its header.
            return Wrap(ProtocolHeaderType.Syn,string.Empty, clientID);
        }
        public static byte[] GetAck(string clientID)
        {
            // Produces an Ack with a fresh GUID and no ReplyGUID.
            return Wrap(ProtocolHeaderType.Ack, string.Empty, clientID);
        }
    }

    /// <summary>
    /// XmlSerializer writes enum members by name, so renaming a member changes what goes on the
    /// wire, while the numeric values do not appear in the XML.
    /// </summary>
    public enum ProtocolHeaderType
    {
        /// <summary>
        /// 发送包
        /// </summary>
        Syn = 1,
        /// <summary>
        /// 确认包
        /// </summary>
        Ack = 2,
        /// <summary>
        /// 命令
        /// </summary>
        Command = 3,
        /// <summary>
        /// 文本
        /// </summary>
        Text = 4
    }
}
