/*
 * Serves one accepted TCP connection by sending the raw bytes of the cached file named by the
 * request's md5 field, then closing the socket. No header or length precedes the data, so the
 * receiver sees the end of the file as the end of the stream.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.Sockets;
using Tools;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网TCP下载文件连接
    /// </summary>
    public class MCLANTcpDownloadFileConnect
    {
        /// <summary>
        /// 连接套接字
        /// </summary>
        private Socket mSocket;

        /// <summary>
        /// 要下载的文件Md5
        /// </summary>
        private string mFileMd5;

        public MCLANTcpDownloadFileConnect(Socket socSocket, JObject joData)
        {
            mSocket = socSocket;
            // A missing md5 field gives null, which GetFilePathFromMd5 maps to the bare cache
            // folder path; that path is a directory, so File.Exists is false and nothing is sent.
            mFileMd5 = (string)joData["md5"];
        }

        /// <summary>
        /// 处理
        /// </summary>
        public void Handle()
        {
            // 检查文件是否存在
            string strFilePath = MCLANDownloadFile.GetFilePathFromMd5(mFileMd5);
            // If the file is missing, nothing is sent; the caller's using still closes the socket.
            if (!File.Exists(strFilePath))
            {
                AppLog.Info("文件路径【" + strFilePath.ValueOrDefault() + "】不存在！");
                return;
            }

            using (mSocket)
            {
                const int fileBufferSize = 1024 * 1024;
                // FileShare.ReadWrite lets the file be read while other handles have it open for
                // reading or writing.
                using (FileStream fsFile = File.Open(strFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int nSendBytes;
                    byte[] arFileBytes = new byte[fileBufferSize];
                    // The file is read in chunks of up to 1 MB, and a Read that returns 0 marks
                    // the end of the file.
                    while ((nSendBytes = fsFile.Read(arFileBytes, 0, fileBufferSize)) > 0)
                    {
                        int nAlreadySendBytes = 0;
                        // Send may accept fewer bytes than requested, so this loop resends the
                        // rest of the chunk. Example: for a 1,048,576-byte chunk whose first Send
                        // takes 600,000 bytes, the next Send starts at offset 600,000 with the
                        // remaining 448,576.
                        do
                        {
                            nAlreadySendBytes += mSocket.Send(arFileBytes, nAlreadySendBytes, nSendBytes - nAlreadySendBytes, SocketFlags.None);
                        }
                        while (nAlreadySendBytes < nSendBytes);
                    }
                }
            }
        }
    }
}
