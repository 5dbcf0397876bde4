// Replacement for the maker's Tools library (not served by any registry): the messages between MailChat and the helper.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Tools
{
    /// <summary>
    /// 消息类型，按名称传输
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TcpMessageType
    {
        None,
        Heartbeat,
        GetDownload,
        ReceiveDownload,
        GetClientInfo,
        AskClientInfo,
        ReplyClientInfo,
        SetClientInfo,
        ClientClose,
        ClosedHelper,
        RegisterHotKey,
        CanHotKey,
        OpenChat,
        OpenChatToEmailMe,
        OpenMailChat,
        CloseMailChat,
        RequestScreenshott,
        HandleScreenshott,
        SwitchMailChat,
        RequestSwitchMailChat,
        HandleSwitchMailChat
    }

    /// <summary>
    /// 消息的标识值
    /// </summary>
    public static class TcpMessageIdentity
    {
        /// <summary>
        /// 关闭助手的原因：已找到运行中的程序
        /// </summary>
        public const string ClosedHelperReasonIsFinded = "ClosedHelperReasonIsFinded";
    }

    /// <summary>
    /// 消息类型反射
    /// </summary>
    public static class TcpMessageReflection
    {
        /// <summary>
        /// 名称对应的消息类型，未知时为None
        /// </summary>
        public static TcpMessageType TcpMessageTypeReflection(string strType)
        {
            TcpMessageType type;
            return Enum.TryParse(strType, out type) ? type : TcpMessageType.None;
        }
    }

    /// <summary>
    /// Tcp名称
    /// </summary>
    public static class TcpReflection
    {
        /// <summary>
        /// 本机的Tcp名称
        /// </summary>
        public static string GetTcpNameFromLocalHost(Guid guidComputer)
        {
            return Environment.MachineName + "_" + guidComputer.ToString("N");
        }
    }
}
