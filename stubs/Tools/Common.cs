// Replacement for the maker's Tools library (not served by any registry): small common helpers.
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Tools
{
    /// <summary>
    /// 转换
    /// </summary>
    public static class CommonConvert
    {
        /// <summary>
        /// 由电脑名生成的电脑标识
        /// </summary>
        public static Guid GeneratePCHashCode()
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
            }
        }
    }

    /// <summary>
    /// DES加密参数
    /// </summary>
    public static class DESHandle
    {
        /// <summary>
        /// 密钥
        /// </summary>
        private static string mKey;

        /// <summary>
        /// 向量
        /// </summary>
        private static string mIv;

        /// <summary>
        /// 密钥
        /// </summary>
        public static string Key
        {
            get
            {
                return mKey;
            }
            set
            {
                mKey = value;
            }
        }

        /// <summary>
        /// 向量
        /// </summary>
        public static string Iv
        {
            get
            {
                return mIv;
            }
            set
            {
                mIv = value;
            }
        }
    }

    /// <summary>
    /// 产品信息（来自程序集特性）
    /// </summary>
    public static class AppSercet
    {
        /// <summary>
        /// 产品名称
        /// </summary>
        public static string ProductName
        {
            get
            {
                return ProductAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            }
        }

        /// <summary>
        /// 公司
        /// </summary>
        public static string ProductCompany
        {
            get
            {
                return ProductAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            }
        }

        /// <summary>
        /// 产品程序集
        /// </summary>
        private static Assembly ProductAssembly
        {
            get
            {
                return Assembly.GetEntryAssembly() ?? typeof(AppSercet).Assembly;
            }
        }
    }

    /// <summary>
    /// UI线程
    /// </summary>
    public static class UIThreadHandle
    {
        /// <summary>
        /// UI线程
        /// </summary>
        private static Thread mUIThread;

        /// <summary>
        /// 当前线程是UI线程
        /// </summary>
        public static void CurrentIsUIThread()
        {
            mUIThread = Thread.CurrentThread;
        }
    }

    /// <summary>
    /// MailChatHelper的远程服务
    /// </summary>
    public interface IMailChatHelperRemotingService
    {
        /// <summary>
        /// 服务名
        /// </summary>
        string GetName();
    }
}
