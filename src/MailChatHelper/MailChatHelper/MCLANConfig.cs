/*
 * Gives lazily created, shared access to one object that reads app settings, using an
 * MCLANConfigType member name as the key.
 */
using System.Configuration;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网配置
    /// </summary>
    public class MCLANConfig
    {
        /// <summary>
        /// 局域网配置实例
        /// </summary>
        public static MCLANConfig Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once created, and the
                // inner test stops two threads that both saw null from each creating one.
                if (mInstance == null)
                {
                    lock (mInstanceLockObject)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new MCLANConfig();
                        }
                    }
                }
                return mInstance;
            }
        }

        /// <summary>
        /// 实例
        /// </summary>
        private static MCLANConfig mInstance;

        /// <summary>
        /// 实例对象锁
        /// </summary>
        private static object mInstanceLockObject;

        static MCLANConfig()
        {
            mInstanceLockObject = new object();
        }

        /// <summary>
        /// 获取程序配置文件中的配置值
        /// </summary>
        /// <param name="mclctType">配置项</param>
        public string GetConfig(MCLANConfigType mclctType)
        {
            // A key missing from appSettings yields null.
            return ConfigurationManager.AppSettings[mclctType.ToString()];
        }
    }
}
