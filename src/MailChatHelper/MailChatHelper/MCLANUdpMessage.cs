/*
 * Holds one UDP message in two forms: a JSON envelope with a type string and a data object, and
 * the compressed bytes of that envelope. The byte constructor decodes a received datagram (unzip,
 * parse, map the type string to MCLANUdpMessageType), while the type constructor builds an
 * outgoing message and compresses it. Both constructors fill all five properties, so receivers
 * read Type and Data while SendMessage uses MessageBytes and Point.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网UDP信息
    /// </summary>
    public class MCLANUdpMessage
    {
        /// <summary>
        /// 端口
        /// </summary>
        private IPEndPoint mPoint;

        /// <summary>
        /// 信息字节流
        /// </summary>
        private byte[] mMessageBytes;

        /// <summary>
        /// 信息Json
        /// </summary>
        private JObject mMessageJson;

        /// <summary>
        /// 类型
        /// </summary>
        private MCLANUdpMessageType mType;

        /// <summary>
        /// 数据
        /// </summary>
        private JObject mData;

        /// <summary>
        /// 端口
        /// </summary>
        public IPEndPoint Point
        {
            get
            {
                return mPoint;
            }
            set
            {
                mPoint = value;
            }
        }

        /// <summary>
        /// 信息字节流
        /// </summary>
        public byte[] MessageBytes
        {
            get
            {
                return mMessageBytes;
            }
            set
            {
                mMessageBytes = value;
            }
        }

        /// <summary>
        /// 信息Json
        /// </summary>
        public JObject MessageJson
        {
            get
            {
                return mMessageJson;
            }
            set
            {
                mMessageJson = value;
            }
        }

        /// <summary>
        /// 类型
        /// </summary>
        public MCLANUdpMessageType Type
        {
            get
            {
                return mType;
            }
            set
            {
                mType = value;
            }
        }

        /// <summary>
        /// 数据
        /// </summary>
        public JObject Data
        {
            get
            {
                return mData;
            }
            set
            {
                mData = value;
            }
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="arMessageBytes"></param>
        public MCLANUdpMessage(IPEndPoint ipepPoint, byte[] arMessageBytes)
        {
            Point = ipepPoint;
            MessageBytes = arMessageBytes;
            // Decoding throws if the bytes are not valid compressed JSON; MCLANUdp catches and
            // logs that.
            MessageJson = UtilityZip.Unzip(arMessageBytes).JsonToJObject();
            Type = MCLANUdpMessageReflection.GetReflectionMessageType((string)MessageJson["type"]);
            // Example: an envelope whose data holds an md5 key yields a Data object from which the
            // download handlers read that md5.
            Data = MessageJson["data"].ToJObject();
        }

        /// <summary>
        /// 根据类型构造
        /// </summary>
        public MCLANUdpMessage(IPEndPoint ipepPoint, MCLANUdpMessageType mclumtType, JObject joData)
        {
            Point = ipepPoint;
            Type = mclumtType;
            Data = joData;
            MessageJson = new JObject();
            // The type is written in the string form that the receiving constructor maps back to
            // the enum.
            MessageJson.Add("type", MCLANUdpMessageReflection.GetReflectionMessageTypeString(mclumtType));
            MessageJson.Add("data", joData == null ? null : JToken.FromObject(joData));
            // The bytes are computed once here; later changes to MessageJson or Data do not update
            // MessageBytes.
            MessageBytes = UtilityZip.Zip(MessageJson.ToString());
        }
    }
}
