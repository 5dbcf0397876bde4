/*
 * A shared UDP channel for discovery on the local network. InitLANUdp binds a UdpClient to the
 * configured port, records the configured broadcast address, and starts a pool thread that keeps
 * one receive pending at a time. Each datagram that this machine did not send from its own port is
 * decoded into an MCLANUdpMessage and raised through ReceiveMessageEvent, which both the download
 * client and the download server handle. SendMessage without an endpoint broadcasts, and with one
 * it sends directly; both need InitLANUdp to have run first, because mUdpClient and mUdpBroadcast
 * are set only there.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网Udp工具
    /// </summary>
    public class MCLANUdp
    {
        /// <summary>
        /// 局域网Udp实例
        /// </summary>
        public static MCLANUdp Instance
        {
            get
            {
                if (mInstance == null)
                {
                    lock (mInstanceLockObject)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new MCLANUdp();
                        }
                    }
                }
                return mInstance;
            }
        }

        /// <summary>
        /// Udp用于发送数据
        /// </summary>
        private UdpClient mUdpClient;

        /// <summary>
        /// Udp端口
        /// </summary>
        private int mUdpPort;

        /// <summary>
        /// Udp电脑
        /// </summary>
        private IPEndPoint mUdpIPEndPoint;

        /// <summary>
        /// Udp广播
        /// </summary>
        private IPEndPoint mUdpBroadcast;

        /// <summary>
        /// 实例
        /// </summary>
        private static MCLANUdp mInstance;

        /// <summary>
        /// 实例对象锁
        /// </summary>
        private static object mInstanceLockObject;

        /// <summary>
        /// 接受到信息的事件
        /// </summary>
        public event EventHandler<MCLANUdpReceiveMessageEventArgs> ReceiveMessageEvent;

        static MCLANUdp()
        {
            mInstanceLockObject = new object();
        }

        /// <summary>
        /// 构造
        /// </summary>
        public MCLANUdp()
        {
        }

        /// <summary>
        /// Udp广播
        /// </summary>
        public IPEndPoint UdpBroadcast
        {
            get
            {
                return mUdpBroadcast;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void InitLANUdp()
        {
            // The port comes from configuration; int.Parse throws on a value that is not a number,
            // and the channel is then left uninitialized.
            mUdpPort = int.Parse(MCLANConfig.Instance.GetConfig(MCLANConfigType.LANUdpPort));
            // One socket and port serve for both sending and receiving, which is why a unicast
            // reply reaches the sender's endpoint.
            mUdpClient = new UdpClient(mUdpPort);

            mUdpIPEndPoint = (IPEndPoint)mUdpClient.Client.LocalEndPoint;
            // Broadcasts go to the configured address on the same port, so this machine can
            // receive its own broadcasts, and ReceiveCallback filters those out.
            mUdpBroadcast = new IPEndPoint(IPAddress.Parse(MCLANConfig.Instance.GetConfig(MCLANConfigType.LANUdpBroadcast)), mUdpPort);

            // BeginReceive is issued again only after the previous receive completes, so datagrams
            // are handled one at a time.
            ThreadPool.QueueUserWorkItem(new WaitCallback((state) =>
            {
                while (true)
                {
                    IAsyncResult arReceive = mUdpClient.BeginReceive(ReceiveCallback, null);
                    arReceive.AsyncWaitHandle.WaitOne();
                }
            }));
        }

        /// <summary>
        /// 收到数据通知
        /// </summary>
        /// <param name="ar"></param>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // This is only a placeholder; EndReceive replaces it with the actual sender.
                IPEndPoint ipepPoint = new IPEndPoint(IPAddress.Any, mUdpPort);
                byte[] arMessage = mUdpClient.EndReceive(ar, ref ipepPoint);

                // 只有不是本机从该端口发出的才是收到外部消息
                if (ipepPoint.Port != mUdpPort || !(IPAddress.Loopback.Equals(ipepPoint.Address) || NetHelper.GetAllIP().Contains(ipepPoint.Address.ToString())))
                {
                    OnReceiveMessageEvent(new MCLANUdpReceiveMessageEventArgs(new MCLANUdpMessage(ipepPoint, arMessage)));
                }
            }
            catch (Exception exp)
            {
                // Datagrams that cannot be decompressed or parsed, and exceptions thrown by event
                // handlers, are logged and dropped here, so the receive loop keeps running.
                AppLog.Exception("接收Udp信息异常！", exp);
            }
        }

        /// <summary>
        /// 有接收到信息事件
        /// </summary>
        private void OnReceiveMessageEvent(MCLANUdpReceiveMessageEventArgs e)
        {
            // Copying the delegate first means a handler that unsubscribes between the null check
            // and the call cannot cause a null invocation.
            EventHandler<MCLANUdpReceiveMessageEventArgs> emrmeTemp = this.ReceiveMessageEvent;
            if (emrmeTemp != null)
            {
                emrmeTemp(this, e);
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="mclumtType"></param>
        /// <param name="joData"></param>
        public void SendMessage(MCLANUdpMessageType mclumtType, JObject joData)
        {
            SendMessage(mUdpBroadcast, mclumtType, joData);
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="ipepPoint"></param>
        /// <param name="mclumtType"></param>
        /// <param name="joData"></param>
        public void SendMessage(IPEndPoint ipepPoint, MCLANUdpMessageType mclumtType, JObject joData)
        {
            SendMessage(new MCLANUdpMessage(ipepPoint, mclumtType, joData));
        }

        /// <summary>
        /// 发送信息
        /// </summary>
        /// <param name="mclumMessage"></param>
        public void SendMessage(MCLANUdpMessage mclumMessage)
        {
            try
            {
                // A send failure is logged with the target port, address, type and JSON instead of
                // being thrown.
                mUdpClient.Send(mclumMessage.MessageBytes, mclumMessage.MessageBytes.Length, mclumMessage.Point);
            }
            catch (Exception exp)
            {
                AppLog.ErrorFormat("发送端口{0}到{1}，{2}：{3}", exp, mclumMessage.Point.Port, mclumMessage.Point.Address,
                    MCLANUdpMessageReflection.GetReflectionMessageTypeString(mclumMessage.Type), mclumMessage.MessageJson);
            }
        }
    }
}
