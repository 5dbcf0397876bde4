namespace MailChatHelper
{
    /// <summary>
    /// 查找程序的结果
    /// </summary>
    public enum ProcessResult
    {
        /// <summary>
        /// 程序未运行，需要创建
        /// </summary>
        Create,

        /// <summary>
        /// 程序已运行，已通知它继续
        /// </summary>
        New
    }
}
