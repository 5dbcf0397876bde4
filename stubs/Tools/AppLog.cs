// Replacement for the maker's Tools library (not served by any registry): the application log.
using System;
using System.IO;

namespace Tools
{
    /// <summary>
    /// 程序日志：每条一行（时间、级别、内容、异常），写在程序旁的日志文件中
    /// </summary>
    public static class AppLog
    {
        /// <summary>
        /// 日志文件
        /// </summary>
        private static readonly string mLogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppLog.txt");

        /// <summary>
        /// 写文件锁
        /// </summary>
        private static readonly object mLockObject = new object();

        /// <summary>
        /// 信息
        /// </summary>
        public static void Info(string strMessage)
        {
            Write("INFO", strMessage, null);
        }

        /// <summary>
        /// 格式化的信息
        /// </summary>
        public static void Info(string strFormat, params object[] args)
        {
            Write("INFO", string.Format(strFormat, args), null);
        }

        /// <summary>
        /// 格式化的跟踪
        /// </summary>
        public static void Trace(string strFormat, params object[] args)
        {
            Write("TRACE", string.Format(strFormat, args), null);
        }

        /// <summary>
        /// 错误
        /// </summary>
        public static void Error(string strMessage)
        {
            Write("ERROR", strMessage, null);
        }

        /// <summary>
        /// 格式化的错误及其异常
        /// </summary>
        public static void ErrorFormat(string strFormat, Exception exp, params object[] args)
        {
            Write("ERROR", string.Format(strFormat, args), exp);
        }

        /// <summary>
        /// 异常
        /// </summary>
        public static void Exception(Exception exp)
        {
            Write("EXCEPTION", exp.Message, exp);
        }

        /// <summary>
        /// 异常及其说明
        /// </summary>
        public static void Exception(string strMessage, Exception exp)
        {
            Write("EXCEPTION", strMessage, exp);
        }

        /// <summary>
        /// 格式化说明的异常
        /// </summary>
        public static void ExceptionFormat(string strFormat, Exception exp, params object[] args)
        {
            Write("EXCEPTION", string.Format(strFormat, args), exp);
        }

        /// <summary>
        /// 写一行日志
        /// </summary>
        private static void Write(string strLevel, string strMessage, Exception exp)
        {
            string strLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {strLevel} {strMessage} {exp}";
            lock (mLockObject)
            {
                File.AppendAllText(mLogFilePath, strLine.Replace("\r", "").Replace("\n", " | ").TrimEnd() + Environment.NewLine);
            }
        }
    }
}
