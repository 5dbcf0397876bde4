/*
 * A background Windows Forms window that runs beside the client: it owns three global hotkeys,
 * exchanges JSON messages with the client's windows through WM_COPYDATA, and starts the LAN
 * services. Incoming messages reach AcceptMessage from WndProc or ProcessCommand, are mapped to a
 * TcpMessageType and dispatched to Accept handlers. Outgoing messages go through SendMessage to
 * one window or SendMessageToAllClient to every window of the client's hotkey window class. OnLoad
 * decides whether to launch the client executable or to defer to a running or newer instance; on
 * launch it calls InitRemoting and starts the heartbeat timer. mHandle keeps the dwData of the
 * last received copy-data message and is stamped onto every outgoing one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public class MainFrom : System.Windows.Forms.Form
    {
        /// <summary>
        /// Matches the Win32 COPYDATASTRUCT layout: dwData is a value passed through untouched,
        /// cbData is the byte count, and lpData is marshalled as an ANSI string pointer. Here
        /// dwData carries a window handle value between the processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern System.IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// With a zero parent this searches top-level windows; passing the previous result as
        /// hwndChildAfter continues after it, which is how FindAllWindowEx enumerates them.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "FindWindowEx", SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// Synchronous: it returns only after the target window has processed the message, so the
        /// copied data only has to stay valid for the call.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, ref CopyDataStruct lParam);

        #region Window消息定义

        /// <summary>
        /// The message id Windows uses to hand a block of data to another process's window.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;

        #endregion Window消息定义

        /// <summary>
        /// 窗口句柄
        /// </summary>
        private IntPtr mHandle;

        /// <summary>
        /// 截图的热键Key
        /// </summary>
        private readonly int mScreenshotHotKeyId;

        /// <summary>
        /// 截图
        /// </summary>
        private bool mHandleScreenshott;

        /// <summary>
        /// 显示的热键Key
        /// </summary>
        private readonly int mShowHotKeyId;

        /// <summary>
        /// 处理切换MailChat大小
        /// </summary>
        private int mHandleSwitchMailChat;

        /// <summary>
        /// 切换MailChat大小的热键Key
        /// </summary>
        private readonly int mSwitchMailChatHotKeyId;

        /// <summary>
        /// 当前电脑表示
        /// </summary>
        private JArray mClientInfoData;

        /// <summary>
        /// 组件容器
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// 心跳定时器
        /// </summary>
        private System.Windows.Forms.Timer tmMain;

        public MainFrom()
        {
            InitializeComponent();

            // The returned ids are what WndProc compares with the WParam of WM_HOTKEY and what
            // Dispose unregisters.
            mScreenshotHotKeyId = ComponentFactory.NativeHelpers.RegisterGlobalHotKey(Keys.A, ComponentFactory.NativeHelpers.HotKeyModifiers.Ctrl | ComponentFactory.NativeHelpers.HotKeyModifiers.Alt);
            mShowHotKeyId = ComponentFactory.NativeHelpers.RegisterGlobalHotKey(Keys.Z, ComponentFactory.NativeHelpers.HotKeyModifiers.Ctrl | ComponentFactory.NativeHelpers.HotKeyModifiers.Alt);
            // 由后台EXE注册切换尺寸的快捷键
            mSwitchMailChatHotKeyId = ComponentFactory.NativeHelpers.RegisterGlobalHotKey(Keys.X, ComponentFactory.NativeHelpers.HotKeyModifiers.Ctrl | ComponentFactory.NativeHelpers.HotKeyModifiers.Alt);

            // 等待其他进程启动的通知
            ThreadPool.RegisterWaitForSingleObject(Program.ProgramStarted, OnProgramStarted, null, -1, false);
        }

        #region 事件

        /// <summary>
        /// 其他进程启动时的通知
        /// </summary>
        private void OnProgramStarted(object state, bool timedOut)
        {
            // 显示MailChat
            SendOpenMailChat();
        }

        /// <summary>
        /// 处理命令
        /// </summary>
        /// <param name="command"></param>
        public void ProcessCommand(string command)
        {
            // Lets a command string reach the same dispatcher as WM_COPYDATA; null or empty
            // commands are ignored.
            if (string.IsNullOrEmpty(command))
            {
                return;
            }

            // dwData stays IntPtr.Zero, so a command given this way carries no sender handle.
            CopyDataStruct cdsData = new CopyDataStruct();
            cdsData.lpData = command;
            AcceptMessage(cdsData);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);

            // 连接MailChat
            new MCProcessContinuedOrCreate().ProcessContinuedOrCreate("MailChat", (state, timedOut) =>
            {
                // A timeout or any result other than Create means a client process already
                // existed; the version check below then either restarts the client from this
                // helper's version or closes this helper.
                if (timedOut || state != ProcessResult.Create)
                {
                    AppLog.Info("启动MailChat时发现已经开启！");

                    // 检查版本
                    this.BeginInvoke(new MethodInvoker(() =>
                    {
                        // 所有安装
                        DirectoryInfo diBaseDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                        // Subfolders named app- followed by a version are the installed versions;
                        // they are sorted by parsed Version rather than by name, so app-10.0 comes
                        // after app-9.0.
                        DirectoryInfo[] arChildDirectoryInfo = diBaseDirectory.GetDirectories();

                        // 如果安装的不是最新版本则运行最新版本
                        DirectoryInfo[] searchVersionDirectoryInfos = arChildDirectoryInfo
                        .Where(item => item.Name.StartsWith("app-")).OrderBy(item => new Version(item.Name.Substring("app-".Length))).ToArray();
                        // With no such folder nothing more happens, and this helper keeps running
                        // without having started its services.
                        if (searchVersionDirectoryInfos.Length <= 0)
                        {
                            return;
                        }

                        // 如果全部新版本则退出
                        Version vLast = new Version(searchVersionDirectoryInfos.Last().Name.Substring("app-".Length));
                        // vCurrent is this helper's own assembly version, set at startup.
                        Version vCurrent = AppConfig.Versions;
                        // True when no installed folder is newer than this helper. Example: with
                        // folders app-1.2 and app-1.3 and a helper at 1.3 the comparison is 0 and
                        // this branch runs; with a helper at 1.2 it is 1 and the helper closes
                        // itself instead.
                        if (vLast.CompareTo(vCurrent) <= 0)
                        {
                            // 不重新运行
                            if (state == ProcessResult.New)
                            {
                                // 通知MailChat返回
                                SendMessageToAllClient(JsonConvert.SerializeObject(new
                                {
                                    key = TcpMessageType.ClosedHelper,
                                    value = TcpMessageIdentity.ClosedHelperReasonIsFinded,
                                }));
                            }

                            // Starts the client from this helper's version folder under
                            // AppConfig.Path. ProgramStarted is then set, and since this process
                            // waits on that event, OnProgramStarted asks the client windows to
                            // show.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = AppConfig.Path + $"\\app-{vCurrent}\\MailChat.exe"
                            });
                            // 通知退出
                            Program.ProgramStarted.Set();
                            return;
                        }

                        // 退出当前版本
                        CloseHelper();
                    }));
                    return;
                }

                AppLog.Info("启动MailChat时没有发现已经开启，开始启动MailChat！");
                // Fresh start: the services and the heartbeat start first, then the client
                // executable is launched.
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    InitRemoting();
                    // InitializeComponent sets no interval, so the Windows Forms default of 100 ms
                    // applies; each tick sends a Heartbeat to every client window.
                    tmMain.Start();

                    // 查找当前版本
                    DirectoryInfo[] arChildDirectoryInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).GetDirectories()
                        .OrderByDescending(item => item.Name == $"app-{AppConfig.Versions}").ToArray();
                    // OrderByDescending on a bool puts the folder named after this helper's
                    // version first, since true sorts after false; the first folder that contains
                    // the executable is launched.
                    foreach (DirectoryInfo item in arChildDirectoryInfo)
                    {
                        string strMailChatPath = item.FullName + @"\MailChat.exe";
                        // Folders without the executable are skipped.
                        if (!File.Exists(strMailChatPath))
                        {
                            // 不存在，不是一个包含EXE的文件夹
                            continue;
                        }
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = strMailChatPath
                        });
                        // Only the first match is launched; if no folder matches, the executable
                        // in the startup folder is started instead.
                        return;
                    }

                    // 兼容之前的版本
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Application.StartupPath + @"\MailChat.exe"
                    });
                }));
            });
        }

        /// <summary>
        /// 让MailChat重新加载快捷键
        /// </summary>
        private void AcceptRegisterHotKey()
        {
            // Reapplies the stored screenshot hotkey string, which registers it again and tells
            // every client window to reload hotkeys.
            RefreshHotKey(mScreenshotHotKeyId, AppConfig.ScreenshotHotKey);
        }

        /// <summary>
        /// 让MailChat重新加载某一个快捷键
        /// </summary>
        /// <param name="inHotKeyId"></param>
        /// <param name="strKey"></param>
        public void RefreshHotKey(int inHotKeyId, string strKey)
        {
            // Only the screenshot and show ids are handled; the switch hotkey id and unknown ids
            // do nothing.
            if (inHotKeyId == mScreenshotHotKeyId)
            {
                // Unregister, store, register: the old combination is released before the new one
                // is read back from AppConfig and registered.
                UnregisterScreenshotHotKey();
                AppConfig.ScreenshotHotKey = strKey;
                RegisterScreenshotHotKey();

                // 发送给MailChat
                SendMessageToAllClient(JsonConvert.SerializeObject(new
                {
                    key = TcpMessageType.RegisterHotKey
                }));
            }
            else if (inHotKeyId == mShowHotKeyId)
            {
                UnregisterShowHotKey();
                AppConfig.ShowHotKey = strKey;
                RegisterShowHotKey();

                // 发送给MailChat
                SendMessageToAllClient(JsonConvert.SerializeObject(new
                {
                    key = TcpMessageType.RegisterHotKey
                }));
            }
        }

        /// <summary>
        /// 注销某一个快捷键事件
        /// </summary>
        public void UnregisterHotKey(int inHotKeyId)
        {
            if (inHotKeyId == mScreenshotHotKeyId)
            {
                UnregisterScreenshotHotKey();
            }
            else if (inHotKeyId == mShowHotKeyId)
            {
                UnregisterShowHotKey();
            }
        }

        /// <summary>
        /// 是否可以用某一个快捷键
        /// </summary>
        /// <param name="strKey"></param>
        public bool CanHotKey(string strKey)
        {
            // Registers the combination to test it and sends the resulting id to every client
            // window as CanHotKey; the method returns true in every case, so the answer is carried
            // by that message.
            int nHotKey = ComponentFactory.NativeHelpers.RegisterGlobalHotKey(ComponentFactory.NativeHelpers.StringToKeys(strKey),
                ComponentFactory.NativeHelpers.StringToModifiers(strKey));

            foreach (IntPtr handle in FindAllWindowEx("MailChatHotkeyWindowClass", null))
            {
                SendMessage(handle, JsonConvert.SerializeObject(new
                {
                    key = TcpMessageType.CanHotKey,
                    value = nHotKey
                }));
            }
            return true;
        }

        /// <summary>
        /// 处理获取客户端消息
        /// </summary>
        private void AcceptGetClientInfo()
        {
            // 如果当前没有缓存则先申请一次
            if (mClientInfoData == null)
            {
                // Nothing is cached yet, so a broadcast asks for the data and nothing is sent to
                // the clients now; the answer arrives later as ReplyClientInfo, which caches it
                // and forwards it.
                SendAskClientInfo();
                return;
            }

            // 发送表示
            SendSetClientInfo();
        }

        /// <summary>
        /// 发送设置电脑表示
        /// </summary>
        private void SendSetClientInfo()
        {
            SendMessageToAllClient(JsonConvert.SerializeObject(new
            {
                key = TcpMessageType.SetClientInfo,
                value = mClientInfoData
            }));
        }

        /// <summary>
        /// 申请获取电脑表示
        /// </summary>
        private void SendAskClientInfo()
        {
            // A false result is only logged.
            if (!AppConfig.SendBroadcast(TcpMessageType.AskClientInfo,
                new
                {
                    computerGUID = AppConfig.CurrentComputerHashID.ToString(),
                    userName = Environment.UserName
                }))
            {
                AppLog.Error("发送获取电脑表示的广播失败！");
            }
        }

        /// <summary>
        /// 处理设置电脑表示
        /// </summary>
        private void AcceptReplyClientInfo(JObject joAccept)
        {
            // The cast throws if value is not a JSON array, and AcceptMessage logs that. Once this
            // is set, later GetClientInfo requests are answered from the cache.
            mClientInfoData = (JArray)joAccept["value"];

            // 发送表示
            SendSetClientInfo();
        }

        /// <summary>
        /// 根据电子邮件打开聊天
        /// </summary>
        /// <param name="email"></param>
        /// <param name="from">邮件Id</param>
        private void OpenChatToEmail(string email, string from)
        {
            // Runs on the UI thread; the callback sends the open-chat request to all client
            // windows whatever process state it reports, whether the client was already running or
            // has just been started.
            this.BeginInvoke(new MethodInvoker(() =>
            {
                new MCProcessContinuedOrCreate().ProcessContinuedOrCreate("MailChat", (state, timedOut) =>
                {
                    SendMessageToAllClient(JsonConvert.SerializeObject(new
                    {
                        key = TcpMessageType.OpenChatToEmailMe,
                        value = new JObject
                        {
                            { "openEmail", email },
                            { "from", from }
                        }
                    }));
                });
            }));
        }

        /// <summary>
        /// 处理切换大小窗口
        /// </summary>
        public void SendSwitchMailChat()
        {
            // A two-step handshake. On the first press no handle is stored, so all client windows
            // get RequestSwitchMailChat. A client answers with HandleSwitchMailChat and its window
            // handle in dwData; AcceptMessage stores that handle and calls back here, which now
            // sends SwitchMailChat to that one window and clears the handle, so the next press
            // starts over.
            if (mHandleSwitchMailChat > 0)
            {
                SendMessage(new IntPtr(mHandleSwitchMailChat), JsonConvert.SerializeObject(new
                {
                    key = TcpMessageType.SwitchMailChat,
                }));
                mHandleSwitchMailChat = 0;
            }
            else
            {
                SendMessageToAllClient(JsonConvert.SerializeObject(new
                {
                    key = TcpMessageType.RequestSwitchMailChat,
                }));
            }
        }

        /// <summary>
        /// 处理MailChat响应的切换大小窗口
        /// </summary>
        /// <param name="joData"></param>
        private void AcceptHandleSwitchMailChat(JObject joData)
        {
            SendSwitchMailChat();
        }

        /// <summary>
        /// 请求显示MailChat
        /// </summary>
        public void SendOpenMailChat()
        {
            SendMessageToAllClient(JsonConvert.SerializeObject(new
            {
                key = TcpMessageType.OpenMailChat,
            }));
        }

        /// <summary>
        /// 请求关闭MailChat
        /// </summary>
        public void SendCloseMailChat()
        {
            SendMessageToAllClient(JsonConvert.SerializeObject(new
            {
                key = TcpMessageType.CloseMailChat,
            }));
        }

        /// <summary>
        /// 注册截图快捷按键
        /// </summary>
        private void RegisterScreenshotHotKey()
        {
            // Registers under the same id that WndProc checks for.
            ComponentFactory.NativeHelpers.RegisterGlobalHotKey(this.Handle, mScreenshotHotKeyId,
                AppConfig.ScreenshotHotKey);
        }

        /// <summary>
        /// 注销截图快捷按键
        /// </summary>
        private void UnregisterScreenshotHotKey()
        {
            ComponentFactory.NativeHelpers.UnregisterGlobalHotKey(mScreenshotHotKeyId);
        }

        /// <summary>
        /// 请求截图并发送
        /// </summary>
        private void SendScreenshott()
        {
            SendMessageToAllClient(JsonConvert.SerializeObject(new
            {
                key = TcpMessageType.RequestScreenshott,
            }));

            // The flag flips after the request is sent.
            AcceptHandleScreenshott();
        }

        /// <summary>
        /// 处理截图
        /// </summary>
        private void AcceptHandleScreenshott()
        {
            // Each call flips the flag, both on the hotkey and on a client's HandleScreenshott
            // message. Example: starting from false, a hotkey press sets it to true, and a
            // following HandleScreenshott message sets it back to false.
            if (mHandleScreenshott)
            {
                mHandleScreenshott = false;
                return;
            }

            mHandleScreenshott = true;
        }

        /// <summary>
        /// 注册显示窗口快捷按键
        /// </summary>
        public void RegisterShowHotKey()
        {
            ComponentFactory.NativeHelpers.RegisterGlobalHotKey(this.Handle, mShowHotKeyId,
                AppConfig.ShowHotKey);
        }

        /// <summary>
        /// 注销显示窗口快捷按键
        /// </summary>
        private void UnregisterShowHotKey()
        {
            ComponentFactory.NativeHelpers.UnregisterGlobalHotKey(mShowHotKeyId);
        }

        /// <summary>
        /// 真正的关闭MailChatHelper
        /// </summary>
        private void CloseHelper()
        {
            // 通知退出
            this.BeginInvoke(new MethodInvoker(() =>
            {
                // 关闭所有窗口
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // The forms are copied to a list first because closing a form removes it from
                    // Application.OpenForms during the loop; closing the main form ends
                    // Application.Run.
                    form.Close();
                }
            }));
        }

        /// <summary>
        /// 心跳
        /// </summary>
        private void tmMain_Tick(object sender, EventArgs e)
        {
            JObject joHeartbeat = new JObject();
            joHeartbeat.Add("key", TcpMessageType.Heartbeat);

            SendMessageToAllClient(JsonConvert.SerializeObject(joHeartbeat));
        }

        /// <summary>
        /// 处理TCP信息
        /// </summary>
        /// <param name="handleFrom"></param>
        private void AcceptGetDownload(IntPtr handleFrom, JObject joData)
        {
            // 发送地址列表
            JObject joMessage = new JObject();
            // The UI thread blocks for about five seconds while GetCanDownloads collects peers;
            // the reply lists them as ip and port pairs and goes to the window named by the
            // request's dwData.
            joMessage.Add("key", TcpMessageType.ReceiveDownload);
            joMessage.Add("value", new JObject());
            ((JObject)joMessage["value"]).Add("addresses", JToken.FromObject(MCLANDownloadFile.Instance.GetCanDownloads((string)joData["value"]).Select(item => new
            {
                ip = item.Address.ToString(),
                port = item.Port
            })));
            SendMessage(handleFrom, JsonConvert.SerializeObject(joMessage));
        }

        /// <summary>
        /// 关闭MailChatHelper
        /// </summary>
        /// <param name="handleFrom"></param>
        private void AcceptClientClose(IntPtr handleFrom)
        {
            // 直接关闭MailChatHelper
            AppLog.Info("收到客户端关闭消息！");
            CloseHelper();
        }

        #endregion 事件

        #region 全局函数

        /// <summary>
        /// 初始化所有服务
        /// </summary>
        private void InitRemoting()
        {
            // Services start in a fixed order: remoting configured from the application config
            // file, then UDP, the download server, the TCP listener and the database. The form is
            // shown only after all of them, so an exception from any step stops the steps after it
            // and the Show.
            RemotingServer remotingServer = new RemotingServer();
            Tools.AppLog.Info("服务类创建成功！" + remotingServer);
            // The using limits whatever RemotingShieldRestore sets up to the Configure call.
            using (Tools.NetHelper.RemotingShieldRestore())
            {
                System.Runtime.Remoting.RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            }
            Tools.AppLog.Info("远程类型注册成功！");
            MCLANUdp.Instance.InitLANUdp();
            MCLANDownloadFile.Instance.InitLANDownloadFile();
            MCLANTcp.Instance.InitLANTcp();
            MCDatabase.Instance.InitDatabase();

            this.Show();
        }

        /// <summary>
        /// 收到消息
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "<Pending>")]
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                // The struct is read from the lParam pointer now, while the sender is still
                // blocked in SendMessage.
                CopyDataStruct cdsData = (CopyDataStruct)m.GetLParam(typeof(CopyDataStruct));
                // This sender value is sent back as dwData on every later outgoing message.
                mHandle = cdsData.dwData;
                AcceptMessage(cdsData);
            }

            // The two checks are independent, and base.WndProc runs afterwards for every message,
            // so default handling still sees them all.
            if (m.Msg == ComponentFactory.NativeMethods.WM_HOTKEY)
            {
                int id = m.WParam.ToInt32();
                if (id == mScreenshotHotKeyId)
                {
                    SendScreenshott();
                }
                else if (id == mShowHotKeyId)
                {
                    SendOpenMailChat();
                }
                else if (id == mSwitchMailChatHotKeyId)
                {
                    SendSwitchMailChat();
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// 普通窗口访问管理
        /// </summary>
        /// <param name="cdsData">窗口消息</param>
        public void AcceptMessage(CopyDataStruct cdsData)
        {
            try
            {
                // Expected shape: an object with key holding the type name and value holding the
                // payload. The payload goes through ToJObject, while the OpenChat and
                // ReplyClientInfo handlers read the raw message instead.
                JObject joMessage = JsonConvert.DeserializeObject<JObject>(cdsData.lpData);
                JObject joData = joMessage["value"].ToJObject();
                TcpMessageType messageType = TcpMessageReflection.TcpMessageTypeReflection((string)joMessage["key"]);
                // Types without a case here are ignored.
                switch (messageType)
                {
                    case TcpMessageType.GetDownload:
                        AcceptGetDownload(cdsData.dwData, joData);
                        break;

                    case TcpMessageType.GetClientInfo:
                        AcceptGetClientInfo();
                        break;

                    case TcpMessageType.ReplyClientInfo:
                        AcceptReplyClientInfo(joMessage);
                        break;

                    case TcpMessageType.ClientClose:
                        AcceptClientClose(cdsData.dwData);
                        break;

                    case TcpMessageType.RegisterHotKey:
                        AcceptRegisterHotKey();
                        break;

                    case TcpMessageType.CanHotKey:
                        CanHotKey((string)joData["key"]);
                        break;

                    case TcpMessageType.OpenChat:
                        {
                            // open_email and from are read from value; a value that is not an
                            // object makes the cast throw, and the exception is logged below.
                            JObject value = (JObject)joMessage["value"];
                            OpenChatToEmail((string)value["open_email"], (string)value["from"]);
                        }
                        break;

                    case TcpMessageType.HandleScreenshott:
                        AcceptHandleScreenshott();
                        break;

                    case TcpMessageType.HandleSwitchMailChat:
                        // A nonzero stored handle moves SendSwitchMailChat onto its direct-send
                        // path.
                        mHandleSwitchMailChat = cdsData.dwData.ToInt32();
                        AcceptHandleSwitchMailChat(joData);
                        break;
                }
            }
            catch (Exception exp)
            {
                // Malformed JSON and handler errors are logged, and the message is dropped.
                AppLog.Exception(exp);
            }
        }

        /// <summary>
        /// 查询所有相似的窗口
        /// </summary>
        /// <param name="lpszClass"></param>
        /// <param name="lpszWindow"></param>
        public static List<IntPtr> FindAllWindowEx(string lpszClass, string lpszWindow)
        {
            List<IntPtr> listPtrs = new List<IntPtr>();

            // Starts from the first top-level window of the class, then keeps searching after the
            // last one found until none is left; a zero or negative handle value ends the search.
            IntPtr ip = FindWindowEx(IntPtr.Zero, IntPtr.Zero, lpszClass, lpszWindow);
            if (ip.ToInt32() <= 0)
            {
                return listPtrs;
            }

            listPtrs.Add(ip);

            while (true)
            {
                ip = FindWindowEx(IntPtr.Zero, ip, lpszClass, lpszWindow);
                if (ip.ToInt32() <= 0)
                {
                    break;
                }
                listPtrs.Add(ip);
            }

            return listPtrs;
        }

        /// <summary>
        /// 发送信息
        /// </summary>
        public void SendMessage(IntPtr hwnd, string strMsg)
        {
            CopyDataStruct cdsdMsg;
            // dwData carries the last received sender value, not this window's own handle.
            cdsdMsg.dwData = mHandle;
            cdsdMsg.lpData = strMsg;
            // cbData is the ANSI byte length plus one for the terminating zero, matching LPStr
            // marshalling with Encoding.Default. Example: "abc" gives 4.
            cdsdMsg.cbData = Encoding.Default.GetBytes(strMsg).Length + 1;
            SendMessage(hwnd, WM_COPYDATA, 0, ref cdsdMsg);
        }

        /// <summary>
        /// 发送信息给所有MailChat窗口
        /// </summary>
        /// <param name="strMessage"></param>
        public void SendMessageToAllClient(string strMessage)
        {
            // Every top-level window of the client's hotkey window class receives the message;
            // when none is open nothing is sent.
            foreach (IntPtr handle in FindAllWindowEx("MailChatHotkeyWindowClass", null))
            {
                SendMessage(handle, strMessage);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The three hotkeys below are unregistered whether or not disposing is true.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // 关闭热键
            ComponentFactory.NativeHelpers.UnregisterGlobalHotKey(mScreenshotHotKeyId);
            ComponentFactory.NativeHelpers.UnregisterGlobalHotKey(mShowHotKeyId);
            ComponentFactory.NativeHelpers.UnregisterGlobalHotKey(mSwitchMailChatHotKeyId);

            base.Dispose(disposing);
        }

        #endregion 全局函数

        #region 窗体设计

        /// <summary>
        /// 初始化窗体组件
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tmMain = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // tmMain
            // 
            this.tmMain.Tick += new System.EventHandler(this.tmMain_Tick);
            // 
            // MainFrom
            // 
            this.Name = "MainFrom";
            this.Text = "MainFrom";
            this.ResumeLayout(false);
        }

        #endregion 窗体设计
    }
}
