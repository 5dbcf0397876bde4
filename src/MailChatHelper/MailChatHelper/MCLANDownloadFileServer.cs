/*
 * Answers other machines' UDP WantDownload requests. When the requested MD5 maps to an existing
 * file in the local cache, it sends a CanDownload reply carrying the same MD5 straight back to the
 * requester; the file bytes themselves are served over TCP by MCLANTcp.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网下载文件服务端
    /// </summary>
    public class MCLANDownloadFileServer
    {
        public MCLANDownloadFileServer()
        {
            // Each instance stays subscribed to the shared UDP receiver for its whole lifetime.
            MCLANUdp.Instance.ReceiveMessageEvent += Instance_ReceiveMessageEvent;
        }

        /// <summary>
        /// Udp接收信息事件
        /// </summary>
        private void Instance_ReceiveMessageEvent(object sender, MCLANUdpReceiveMessageEventArgs e)
        {
            JObject joData = e.Message.Data;
            IPEndPoint ipepReceive = e.Message.Point;
            switch (e.Message.Type)
            {
                case MCLANUdpMessageType.WantDownload:
                    ReceiveWantDownload(ipepReceive, joData);
                    break;
            }
        }

        /// <summary>
        /// 接收到要下载
        /// </summary>
        /// <param name="joData"></param>
        private void ReceiveWantDownload(IPEndPoint ipepReceive, JObject joData)
        {
            // 获取到文件Md5
            string strFileMd5 = (string)joData["md5"];

            // 找本地文件
            string strFilePath = MCLANDownloadFile.GetFilePathFromMd5(strFileMd5);
            // File.Exists returns false for null, so an MD5 that GetFilePathFromMd5 rejects is
            // treated like a missing file.
            if (!File.Exists(strFilePath))
            {
                // 本地没有该文件
                AppLog.Info("本地没有找到该文件，MD5【{0}】本地路径【{1}】！", strFileMd5, strFilePath);
                return;
            }

            // 响应下载
            SendCanDownload(ipepReceive, strFileMd5);
            AppLog.Info("发送响应下载，MD5【{0}】本地路径【{1}】！", strFileMd5, strFilePath);
        }

        /// <summary>
        /// 发送可下载
        /// </summary>
        private void SendCanDownload(IPEndPoint ipepReceive, string strFileMd5)
        {
            JObject joDataSend = new JObject();
            joDataSend.Add("md5", strFileMd5);
            // The reply goes unicast to the sender's endpoint, and the requesting client records
            // that address and port.
            MCLANUdp.Instance.SendMessage(ipepReceive, MCLANUdpMessageType.CanDownload, joDataSend);
        }
    }
}
