/*
 * Finds peers on the local network that hold a file identified by its MD5, and maps an MD5 to a
 * path in the local cache folder. InitLANDownloadFile creates the server side, which answers other
 * machines' requests over the shared UDP channel. GetCanDownloads creates a client that broadcasts
 * a request and then blocks the caller while replies arrive. GetFilePathFromMd5 is static and is
 * used both by the UDP server and by the TCP sender to locate cached files.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网下载文件管理
    /// </summary>
    public class MCLANDownloadFile
    {
        /// <summary>
        /// 局域网下载文件管理服务报实例
        /// </summary>
        public static MCLANDownloadFile Instance
        {
            get
            {
                if (mInstance == null)
                {
                    lock (mInstanceLockObject)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new MCLANDownloadFile();
                        }
                    }
                }
                return mInstance;
            }
        }

        /// <summary>
        /// 局域网下载文件管理服务实例
        /// </summary>
        private MCLANDownloadFileServer mServer;

        /// <summary>
        /// 实例
        /// </summary>
        private static MCLANDownloadFile mInstance;

        /// <summary>
        /// 实例对象锁
        /// </summary>
        private static object mInstanceLockObject;

        static MCLANDownloadFile()
        {
            mInstanceLockObject = new object();
        }

        public MCLANDownloadFile()
        {
        }

        /// <summary>
        /// 初始化工具
        /// </summary>
        public void InitLANDownloadFile()
        {
            // Call this once: each server subscribes to UDP receive events in its constructor, so
            // every extra call would answer each request one more time.
            mServer = new MCLANDownloadFileServer();
        }

        /// <summary>
        /// 根据Md5获取可下载的地址
        /// </summary>
        public List<IPEndPoint> GetCanDownloads(string strFileMd5)
        {
            // The client subscribes to UDP messages when it is constructed and collects every
            // CanDownload reply that carries this MD5.
            MCLANDownloadFileClient client = new MCLANDownloadFileClient(strFileMd5);
            client.GetDownloads();

            // 等待其他电脑响应
            Thread.Sleep(5 * 1000);
            // The list is returned after a fixed five-second wait and holds whichever endpoints
            // replied by then, possibly none. It is the client's own list, so replies that arrive
            // later are still added to it.
            return client.Downloads;
        }

        /// <summary>
        /// 根据文件Md5获取本地文件路径
        /// </summary>
        /// <param name="strMd5"></param>
        /// <returns></returns>
        public static string GetFilePathFromMd5(string strMd5)
        {
            // The cache folder is the cache1 subfolder of the application base directory, and the
            // file name is the MD5 itself.
            string strCacheFolder = AppDomain.CurrentDomain.BaseDirectory + @"\cache1\";
            string strFilePath = strCacheFolder + strMd5;
            // A null or empty MD5 skips the checks below and returns the bare folder path.
            if (string.IsNullOrEmpty(strMd5))
            {
                return strFilePath;
            }

            try
            {
                // Both paths are normalized with GetFullPath so that segments such as .. are
                // resolved before the comparison.
                string strFullCacheFolder = Path.GetFullPath(strCacheFolder);
                // The trailing separator makes the prefix test match only this folder, not a
                // sibling folder whose name merely starts the same way.
                if (!strFullCacheFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    strFullCacheFolder += Path.DirectorySeparatorChar;
                }
                string strFullFilePath = Path.GetFullPath(strFilePath);
                // Accepts only paths strictly inside the cache folder. Example: an MD5 of ..\x
                // resolves outside the folder, fails StartsWith and yields null; a value that
                // resolves to the folder itself fails the length check.
                if (!strFullFilePath.StartsWith(strFullCacheFolder, StringComparison.OrdinalIgnoreCase)
                    || strFullFilePath.Length <= strFullCacheFolder.Length)
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // Input that GetFullPath rejects also yields null.
                return null;
            }

            return strFilePath;
        }
    }
}
