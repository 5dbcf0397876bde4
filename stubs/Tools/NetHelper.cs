// Replacement for the maker's Tools library (not served by any registry): network helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Tools
{
    /// <summary>
    /// 网络帮助
    /// </summary>
    public static class NetHelper
    {
        /// <summary>
        /// 本机所有IPv4地址
        /// </summary>
        public static List<string> GetAllIP()
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .Where(item => item.AddressFamily == AddressFamily.InterNetwork)
                .Select(item => item.ToString()).ToList();
        }

        /// <summary>
        /// 添加允许该端口的防火墙规则
        /// </summary>
        public static void NetshAddFirewall(string strName, int nPort)
        {
            Netsh($"advfirewall firewall add rule name=\"{strName}\" dir=in action=allow protocol=TCP localport={nPort}");
        }

        /// <summary>
        /// 删除防火墙规则
        /// </summary>
        public static void NetshDeleteFirewall(string strName)
        {
            Netsh($"advfirewall firewall delete rule name=\"{strName}\"");
        }

        /// <summary>
        /// 当前目录为程序目录的范围，释放时还原
        /// </summary>
        public static IDisposable RemotingShieldRestore()
        {
            return new CurrentDirectoryRestore(AppConfig.Path);
        }

        /// <summary>
        /// 运行netsh
        /// </summary>
        private static void Netsh(string strArguments)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo("netsh", strArguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    process.WaitForExit();
                }
            }
            catch (Exception exp)
            {
                AppLog.Exception("运行netsh失败！", exp);
            }
        }

        /// <summary>
        /// 还原当前目录
        /// </summary>
        private class CurrentDirectoryRestore : IDisposable
        {
            /// <summary>
            /// 原来的当前目录
            /// </summary>
            private readonly string mOldDirectory;

            /// <summary>
            /// 切换当前目录
            /// </summary>
            public CurrentDirectoryRestore(string strDirectory)
            {
                mOldDirectory = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(strDirectory);
            }

            /// <summary>
            /// 还原当前目录
            /// </summary>
            public void Dispose()
            {
                Directory.SetCurrentDirectory(mOldDirectory);
            }
        }
    }
}
