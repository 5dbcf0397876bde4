// Replacement for the maker's Tools library (not served by any registry): the program's common settings.
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;

namespace Tools
{
    /// <summary>
    /// 程序公共配置
    /// </summary>
    public static class AppConfig
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, ref CopyDataStruct lParam);

        /// <summary>
        /// 所有顶层窗口
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// 复制数据消息
        /// </summary>
        private const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// 程序类型
        /// </summary>
        private static string mType;

        /// <summary>
        /// 程序名称
        /// </summary>
        private static string mName;

        /// <summary>
        /// 程序版本
        /// </summary>
        private static Version mVersions;

        /// <summary>
        /// 公司
        /// </summary>
        private static string mCompany;

        /// <summary>
        /// 截图的快捷键
        /// </summary>
        private static string mScreenshotHotKey = "Ctrl+Alt+A";

        /// <summary>
        /// 显示的快捷键
        /// </summary>
        private static string mShowHotKey = "Ctrl+Alt+Z";

        /// <summary>
        /// 程序类型
        /// </summary>
        public static string Type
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
        /// 程序名称
        /// </summary>
        public static string Name
        {
            get
            {
                return mName;
            }
            set
            {
                mName = value;
            }
        }

        /// <summary>
        /// 程序版本
        /// </summary>
        public static Version Versions
        {
            get
            {
                return mVersions;
            }
            set
            {
                mVersions = value;
            }
        }

        /// <summary>
        /// 公司
        /// </summary>
        public static string Company
        {
            get
            {
                return mCompany;
            }
            set
            {
                mCompany = value;
            }
        }

        /// <summary>
        /// 截图的快捷键
        /// </summary>
        public static string ScreenshotHotKey
        {
            get
            {
                return mScreenshotHotKey;
            }
            set
            {
                mScreenshotHotKey = value;
            }
        }

        /// <summary>
        /// 显示的快捷键
        /// </summary>
        public static string ShowHotKey
        {
            get
            {
                return mShowHotKey;
            }
            set
            {
                mShowHotKey = value;
            }
        }

        /// <summary>
        /// 程序所在文件夹
        /// </summary>
        public static string Path
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// 补丁服务器地址（配置文件的UpgradeDevelopHost）
        /// </summary>
        public static string UpgradeDevelopHost
        {
            get
            {
                return ConfigurationManager.AppSettings["UpgradeDevelopHost"];
            }
        }

        /// <summary>
        /// 当前电脑标识
        /// </summary>
        public static Guid CurrentComputerHashID
        {
            get
            {
                return CommonConvert.GeneratePCHashCode();
            }
        }

        /// <summary>
        /// 广播消息给所有顶层窗口
        /// </summary>
        /// <returns>是否发送成功</returns>
        public static bool SendBroadcast(TcpMessageType type, object value)
        {
            string strMessage = JsonConvert.SerializeObject(new
            {
                key = type,
                value = value
            });
            CopyDataStruct cdsMessage = new CopyDataStruct();
            cdsMessage.lpData = strMessage;
            cdsMessage.cbData = Encoding.Default.GetBytes(strMessage).Length + 1;
            return SendMessage(HWND_BROADCAST, WM_COPYDATA, 0, ref cdsMessage) != 0;
        }
    }
}
