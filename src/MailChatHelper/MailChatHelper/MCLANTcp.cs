/*
 * Opens a TCP listening socket on the first local address and port from a fixed candidate list
 * that binds, and serves each accepted connection by streaming a cached file. InitPort tries ports
 * 9517 to 9917 in steps of 100 first and then 22000 to 22009, each against every local IP, and
 * stops at the first success. A pool thread then accepts connections one after another; each
 * accept callback reads one JSON request and hands the socket to MCLANTcpDownloadFileConnect.
 * TcpPort reports the port that InitPort last set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网Tcp工具
    /// </summary>
    public class MCLANTcp
    {
        /// <summary>
        /// Tcp端口
        /// </summary>
        public int TcpPort
        {
            get
            {
                return mTcpPort;
            }
        }

        /// <summary>
        /// 局域网Tcp实例
        /// </summary>
        public static MCLANTcp Instance
        {
            get
            {
                if (mInstance == null)
                {
                    lock (mInstanceLockObject)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new MCLANTcp();
                        }
                    }
                }
                return mInstance;
            }
        }

        /// <summary>
        /// Tcp套接字
        /// </summary>
        private Socket mTcpSocket;

        /// <summary>
        /// Tcp端口
        /// </summary>
        private int mTcpPort;

        /// <summary>
        /// Tcp电脑
        /// </summary>
        private IPEndPoint mTcpIPEndPoint;

        /// <summary>
        /// 实例
        /// </summary>
        private static MCLANTcp mInstance;

        /// <summary>
        /// 实例对象锁
        /// </summary>
        private static object mInstanceLockObject;

        static MCLANTcp()
        {
            mInstanceLockObject = new object();
        }

        public MCLANTcp()
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void InitLANTcp()
        {
            InitPort();
        }

        /// <summary>
        /// 初始化端口
        /// </summary>
        public void InitPort()
        {
            // 当前电脑所有ip
            List<string> listIP = NetHelper.GetAllIP();
            // With no local address no socket is created and TcpPort stays 0.
            if (listIP == null || listIP.Count <= 0)
            {
                AppLog.Error("没有找到本机ip！");
                return;
            }

            // The same socket object is used for every bind attempt below.
            mTcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // 定义起始端口，作为MailChat用户的临时端口
            const ushort startPort = 22000;
            // Candidates in order: 9517, 9617, 9717, 9817, 9917, then 22000 plus Range(0,10),
            // which gives 22000 through 22009, fifteen ports in all. Ports form the outer loop, so
            // every IP is tried on one port before the next port is tried.
            foreach (ushort port in new ushort[] { 9517, 9617, 9717, 9817, 9917 }.Concat(
                Enumerable.Range(0, 10).Select(item => (ushort)(startPort + item))))
            {
                foreach (string ip in listIP)
                {
                    // The port is set before the attempt, so if every attempt fails, mTcpPort
                    // keeps the last port tried, 22009.
                    mTcpPort = port;
                    mTcpIPEndPoint = new IPEndPoint(IPAddress.Parse(ip), mTcpPort);

                    try
                    {
                        mTcpSocket.Bind(mTcpIPEndPoint);
                        // Up to 10 pending connections may queue.
                        mTcpSocket.Listen(10);
                        AppLog.Info("Tcp端口创建成功，端口是【{0}】！", mTcpPort);
                        // 添加防火墙net sh
                        NetHelper.NetshAddFirewall(".mailchat.helper.tcpdownload.upload.*", port);

                        // The accept loop issues one BeginAccept and waits on its handle, so only
                        // one accept is pending at a time.
                        ThreadPool.QueueUserWorkItem(new WaitCallback((state) =>
                        {
                            AppLog.Info("开始监听Tcp端口【{0}】！", mTcpPort);
                            try
                            {
                                // The loop ends only through an exception; the firewall rule is
                                // then removed and the stop is logged.
                                while (true)
                                {
                                    // 开始监听一个请求
                                    IAsyncResult arAccept = mTcpSocket.BeginAccept(AcceptCallback, mTcpSocket);
                                    arAccept.AsyncWaitHandle.WaitOne();
                                }
                            }
                            catch (Exception ex)
                            {
                                // 删除防火墙net sh
                                NetHelper.NetshDeleteFirewall(".mailchat.helper.tcpdownload.upload.*");
                                AppLog.ExceptionFormat("监听Tcp端口异常，当前端口是【{0}】！", ex, mTcpPort);
                            }
                            AppLog.Info("停止监听Tcp端口【{0}】！", mTcpPort);
                        }));

                        // 找到了则退出
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A failed Bind or Listen is logged, and the next IP and port pair is
                        // tried.
                        AppLog.Exception(ex);
                    }
                }
            }

            // Reached only when all fifteen ports failed on every local IP.
            AppLog.Info("所有端口都不能用，本机ip地质是：【{0}】！", string.Join(";", NetHelper.GetAllIP()));
        }

        /// <summary>
        /// 处理
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // 监听的套接字
                Socket socSocket = (Socket)ar.AsyncState;
                // 接受连接
                Socket socAccept = socSocket.EndAccept(ar);
                // Exceptions from EndAccept or while serving the file are logged here, so they do
                // not escape the callback thread.
                UploadFile(socAccept);
            }
            catch (Exception ex)
            {
                AppLog.Exception("处理Tcp请求异常！", ex);
            }
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        private void UploadFile(Socket socAccept)
        {
            EndPoint epRemote = socAccept.RemoteEndPoint;
            AppLog.Trace("接受到一个请求【{0}】！", epRemote);

            // The using disposes the accepted socket after Handle returns, including when Handle
            // returns early because the file is missing.
            using (socAccept)
            {
                // The whole request is expected to arrive in this single read of at most 10240
                // bytes, which is then decoded as UTF-8 JSON.
                byte[] buffer = new byte[10 * 1024];
                int nLength = socAccept.Receive(buffer);
                MCLANTcpDownloadFileConnect connect = new MCLANTcpDownloadFileConnect(socAccept, Encoding.UTF8.GetString(buffer, 0, nLength).JsonToJObject());
                connect.Handle();
            }

            AppLog.Trace("关闭一个请求【{0}】！", epRemote);
        }
    }
}
