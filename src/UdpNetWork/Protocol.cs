/*
 * Defines the single message shape that travels on the wire, serialized to XML by WrapProtocol and
 * read back by ProtocolParser with XmlSerializer, so the root and element names must match on both
 * ends.
 */
using System;
using System.Xml.Serialization;

namespace XNetFramework
{
    [Serializable]
    [XmlRoot("humanResource")]
    public class Protocol
    {
        ProtocolHeaderType _Header;
        /// <summary>
        /// 报文头
        /// </summary>
        [XmlElement(ElementName = "Header")]
        public ProtocolHeaderType Header
        {
            get { return _Header; }
            set { _Header = value; }
        }
        /// <summary>
        /// GetProtocol creates a fresh value for every outgoing message, and receivers use it to
        /// filter duplicates; Acks built by SendAck leave it unset.
        /// </summary>
        private string _GUID;
        /// <summary>
        /// 消息ID
        /// </summary>
        [XmlElement(ElementName = "GUID")]
        public string GUID
        {
            get { return _GUID; }
            set { _GUID = value; }
        }
        /// <summary>
        /// Set only on Ack messages, to the GUID of the message being acknowledged; RecevieAck
        /// matches it against queued messages.
        /// </summary>
        private string _ReplyGUID;
        /// <summary>
        /// ACK回复消息ID
        /// </summary>
        [XmlElement(ElementName = "ReplyGUID")]
        public string ReplyGUID
        {
            get { return _ReplyGUID; }
            set { _ReplyGUID = value; }
        }
        /// <summary>
        /// 客户端ID
        /// </summary>
        string _ClientID;
        [XmlElement(ElementName = "ClientID")]
        public string ClientID
        {
            get { return _ClientID; }
            set { _ClientID = value; }
        }

        string _Content;
        /// <summary>
        /// 报文内容
        /// </summary>
        [XmlElement(ElementName = "Content")]
        public string Content
        {
            get { return _Content; }
            set { _Content = value; }
        }
        /// <summary>
        /// When true the receiver answers with an Ack; Syn messages are acknowledged whatever this
        /// flag holds.
        /// </summary>
        bool _NeedConfirm;
        /// <summary>
        /// 是否需要确认
        /// </summary>
        [XmlElement(ElementName = "NeedConfirm")]
        public bool NeedConfirm
        {
            get { return _NeedConfirm; }
            set { _NeedConfirm = value; }
        }
    }
}
