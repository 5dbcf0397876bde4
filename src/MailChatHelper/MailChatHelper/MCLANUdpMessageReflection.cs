/*
 * Converts between UDP message types and the names they are sent under, which are the enum member
 * names.
 */
using System;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网Udp信息类型与其传输名称的转换
    /// </summary>
    public static class MCLANUdpMessageReflection
    {
        /// <summary>
        /// 根据名称获取信息类型，未知时为None
        /// </summary>
        /// <param name="strType"></param>
        public static MCLANUdpMessageType GetReflectionMessageType(string strType)
        {
            MCLANUdpMessageType mclumtType;
            // A null or unmatched name falls back to None, and matching is case-sensitive.
            return Enum.TryParse(strType, out mclumtType) ? mclumtType : MCLANUdpMessageType.None;
        }

        /// <summary>
        /// 获取信息类型的名称
        /// </summary>
        /// <param name="mclumtType"></param>
        public static string GetReflectionMessageTypeString(MCLANUdpMessageType mclumtType)
        {
            return mclumtType.ToString();
        }
    }
}
