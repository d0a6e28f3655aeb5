/*
 * Turns the first length bytes of a datagram into a Protocol by decoding them as UTF-8 and
 * deserializing the XML, with DTDs prohibited and no resolver; malformed input throws, and callers
 * catch it.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.IO;

namespace XNetFramework
{
    public static class ProtocolParser
    {
        public static Protocol Parse(byte[] bytes,int length)
        {
            string xmlStr = Encoding.UTF8.GetString(bytes, 0, length);
            var xmlser = new XmlSerializer(typeof(Protocol));
            var reader = new StringReader(xmlStr);
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            var xmlReader = XmlReader.Create(reader, settings);
            var p = (Protocol)xmlser.Deserialize(xmlReader);

            return p;
        }
    }
}
