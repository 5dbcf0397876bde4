namespace MailChatHelper
{
    /// <summary>
    /// 局域网配置项（配置文件appSettings的键）
    /// </summary>
    public enum MCLANConfigType
    {
        /// <summary>
        /// Udp端口
        /// </summary>
        LANUdpPort,

        /// <summary>
        /// Udp广播地址
        /// </summary>
        LANUdpBroadcast
    }
}
