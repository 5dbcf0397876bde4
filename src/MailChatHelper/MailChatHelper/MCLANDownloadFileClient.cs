/*
 * Asks the local network which machines hold a file with a given MD5 and gathers the endpoints
 * that answer. The constructor subscribes to the shared UDP receiver and starts a pool thread that
 * waits up to five seconds for the first reply. GetDownloads then broadcasts a WantDownload
 * message. Each CanDownload reply whose md5 matches is appended to Downloads and signals the wait
 * handle.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网下载文件客户端
    /// </summary>
    public class MCLANDownloadFileClient
    {
        /// <summary>
        /// 可下载列表
        /// </summary>
        public List<IPEndPoint> Downloads
        {
            get
            {
                return mDownloads;
            }
            set
            {
                mDownloads = value;
            }
        }

        /// <summary>
        /// 要下载的文件Md5
        /// </summary>
        public string FileMd5
        {
            get
            {
                return mFileMd5;
            }
            set
            {
                mFileMd5 = value;
            }
        }

        public MCLANDownloadFileClient(string strFileMd5)
        {
            FileMd5 = strFileMd5;

            Downloads = new List<IPEndPoint>();
            // Auto-reset: one Set releases the waiting thread once, and later replies still add to
            // the list.
            mWaitCanDownload = new AutoResetEvent(false);
            // Subscribing before GetDownloads sends the request means replies to it cannot arrive
            // unheard.
            MCLANUdp.Instance.ReceiveMessageEvent += Instance_ReceiveMessageEvent;

            // 开始下载线程
            ThreadPool.QueueUserWorkItem(new WaitCallback((state) =>
            {
                // 5秒后如果没人可用则取消线程
                if (!mWaitCanDownload.WaitOne(5 * 1000))
                {
                    // This is logged only when no matching reply arrived within five seconds;
                    // either way the thread then ends.
                    AppLog.Error("没有人响应我们下载文件！");
                    return;
                }
            }));
        }

        /// <summary>
        /// 可下载列表
        /// </summary>
        private List<IPEndPoint> mDownloads;

        /// <summary>
        /// 要下载的文件Md5
        /// </summary>
        private string mFileMd5;

        /// <summary>
        /// 响应我们下载的通知句柄
        /// </summary>
        private AutoResetEvent mWaitCanDownload;

        /// <summary>
        /// Udp接收信息事件
        /// </summary>
        private void Instance_ReceiveMessageEvent(object sender, MCLANUdpReceiveMessageEventArgs e)
        {
            JObject joData = e.Message.Data;
            IPEndPoint ipepReceive = e.Message.Point;
            // Only CanDownload is handled; every other type arriving on the shared channel is
            // ignored.
            switch (e.Message.Type)
            {
                case MCLANUdpMessageType.CanDownload:
                    ReceiveCanDownload(ipepReceive, joData);
                    break;
            }
        }

        /// <summary>
        /// 接收响应我们下载请求
        /// </summary>
        private void ReceiveCanDownload(IPEndPoint ipepReceive, JObject joData)
        {
            // Every subscribed client receives every CanDownload message, so replies for another
            // MD5 are dropped here.
            string strFileMd5 = (string)joData["md5"];
            if (strFileMd5 != mFileMd5)
            {
                return;
            }

            // Entries are not de-duplicated: a peer that replies twice is listed twice.
            Downloads.Add(ipepReceive);
            mWaitCanDownload.Set();
        }

        /// <summary>
        /// 发送要下载
        /// </summary>
        private void SendWantDownload()
        {
            JObject joData = new JObject();
            joData.Add("md5", mFileMd5);
            // The two-argument overload sends to the configured broadcast endpoint.
            MCLANUdp.Instance.SendMessage(MCLANUdpMessageType.WantDownload, joData);
        }

        /// <summary>
        /// 获取可下载列表
        /// </summary>
        public void GetDownloads()
        {
            SendWantDownload();
        }
    }
}
