/*
 * Exercises the helper's LAN file sharing from the outside, with the test acting as other
 * computers. UDP peers send WantDownload for an MD5 and expect CanDownload only when cache1 holds
 * that file. A TCP client sends a JSON request and reads the file back until the helper closes the
 * connection. A GetDownload command goes through the form, and the ReceiveDownload reply lists the
 * peers that answered. PutInCache stores content under its MD5 name so that both services find it,
 * and a malformed packet or connection only produces a log entry.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Tools;
using Xunit;

namespace MailChatHelper.Tests
{
    /// <summary>
    /// LAN file sharing through the services that the helper of this process started; peers are sockets on 127.0.0.x
    /// </summary>
    [Collection("Helper")]
    public class LANTests
    {
        private readonly HelperFixture mHelper;

        /// <summary>
        /// Read from the same configuration the helper uses, so peers address the helper's UDP
        /// service on this port.
        /// </summary>
        private readonly int mUdpPort = int.Parse(MCLANConfig.Instance.GetConfig(MCLANConfigType.LANUdpPort));

        public LANTests(HelperFixture helper)
        {
            mHelper = helper;
        }

        /// <summary>
        /// Puts a file into the helper's cache1 folder under its MD5
        /// </summary>
        private static string PutInCache(byte[] arContent)
        {
            string strMd5;
            using (MD5 md5 = MD5.Create())
            {
                // Two lowercase hex digits per byte, so a byte 0x0A becomes "0a" and the 16-byte
                // hash becomes 32 characters; this is both the file name and the md5 that peers
                // ask for.
                strMd5 = string.Concat(md5.ComputeHash(arContent).Select(item => item.ToString("x2")));
            }
            // CreateDirectory does nothing if the folder exists, so repeated calls across tests
            // are fine.
            Directory.CreateDirectory(Path.Combine(HelperFixture.BaseDirectory, "cache1"));
            File.WriteAllBytes(Path.Combine(HelperFixture.BaseDirectory, "cache1", strMd5), arContent);
            return strMd5;
        }

        private static void SendUdp(UdpClient peer, IPEndPoint ipepTo, MCLANUdpMessageType type, string strMd5)
        {
            // The payload carries only the md5 key, which is what both WantDownload and
            // CanDownload use here.
            MCLANUdpMessage message = new MCLANUdpMessage(ipepTo, type, new JObject { { "md5", strMd5 } });
            peer.Send(message.MessageBytes, message.MessageBytes.Length, ipepTo);
        }

        /// <summary>
        /// Whether the helper logs a text within 10 seconds (a bad packet or connection is logged, and the helper goes on)
        /// </summary>
        private static bool Logged(string strText)
        {
            // WaitFor is given "" for found and null for keep waiting, so a non-null result means
            // the text appeared in the log.
            return HelperFixture.WaitFor(() => HelperFixture.Log(HelperFixture.BaseDirectory).Contains(strText) ? "" : null) != null;
        }

        private static MCLANUdpMessage ReceiveUdp(UdpClient peer)
        {
            IPEndPoint ipepFrom = null;
            // Blocks until a datagram arrives or ReceiveTimeout passes; on timeout it throws
            // SocketException, which the tests use as proof that no answer came.
            byte[] arMessage = peer.Receive(ref ipepFrom);
            return new MCLANUdpMessage(ipepFrom, arMessage);
        }

        [Fact]
        public void WantDownload_AnsweredOnlyForFileInCache()
        {
            string strMd5 = PutInCache(new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(HelperFixture.BaseDirectory, "x"), "outside cache1");
            IPEndPoint ipepHelper = new IPEndPoint(IPAddress.Loopback, mUdpPort);
            // A peer on its own loopback address with an ephemeral port, distinct from the
            // helper's address.
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 0)))
            {
                peer.Client.ReceiveTimeout = 5000;
                // Three raw bytes are not a message; the helper logs this and must still answer
                // the valid WantDownload sent next.
                peer.Send(new byte[] { 1, 2, 3 }, 3, ipepHelper);
                SendUdp(peer, ipepHelper, MCLANUdpMessageType.WantDownload, strMd5);
                MCLANUdpMessage answer = ReceiveUdp(peer);
                Assert.Equal(MCLANUdpMessageType.CanDownload, answer.Type);
                Assert.Equal(strMd5, (string)answer.Data["md5"]);
                // The answer must come from the helper's UDP port, not from some other socket.
                Assert.Equal(mUdpPort, answer.Point.Port);
                Assert.True(Logged("接收Udp信息异常"));

                // Silence is now the expected result, so a shorter timeout keeps each of the two
                // waits to 1.5 s.
                peer.Client.ReceiveTimeout = 1500;
                // "../x" names the file written above, just outside cache1; it exists, yet the
                // helper must not offer it.
                foreach (string strMissing in new[] { "00000000000000000000000000000000", "../x" })
                {
                    SendUdp(peer, ipepHelper, MCLANUdpMessageType.WantDownload, strMissing);
                    Assert.Throws<SocketException>(() => ReceiveUdp(peer));
                }
            }
        }

        [Fact]
        public void TcpUpload_SendsTheFileOrNothing_AndOpensTheFirewall()
        {
            // 300 KiB of a non-uniform pattern that wraps mod 256 (item 37 gives 259, stored as
            // 3), so reordered or dropped bytes fail the comparison.
            byte[] arContent = Enumerable.Range(0, 300 * 1024).Select(item => (byte)(item * 7)).ToArray();
            string strMd5 = PutInCache(arContent);
            // A connection closed without a request; the helper must log it and still serve the
            // download that follows.
            new TcpClient(NetHelper.GetAllIP().First(), MCLANTcp.Instance.TcpPort).Close();
            Assert.Equal(arContent, Download(strMd5));
            Assert.True(Logged("处理Tcp请求异常"));
            // For an md5 with no file, the helper closes the connection without sending any bytes.
            Assert.Empty(Download("00000000000000000000000000000000"));
            // The firewall rule for the TCP port has been written to the rules file in the test
            // folder.
            Assert.Contains("localport=" + MCLANTcp.Instance.TcpPort, File.ReadAllText(Path.Combine(HelperFixture.BaseDirectory, "netsh.rules")));
        }

        private static byte[] Download(string strMd5)
        {
            // Connects to the first local address from NetHelper.GetAllIP rather than loopback.
            using (TcpClient client = new TcpClient(NetHelper.GetAllIP().First(), MCLANTcp.Instance.TcpPort))
            using (MemoryStream msFile = new MemoryStream())
            {
                byte[] arRequest = System.Text.Encoding.UTF8.GetBytes(new JObject { { "md5", strMd5 } }.ToString());
                client.GetStream().Write(arRequest, 0, arRequest.Length);
                // The reply is the raw file with no header; CopyTo reads until the helper closes
                // the connection, which marks the end of the file.
                client.GetStream().CopyTo(msFile);
                return msFile.ToArray();
            }
        }

        [Fact]
        public void GetDownload_ListsThePeersThatAnswered()
        {
            string strMd5 = "0123456789abcdef0123456789abcdef";
            using (UdpClient peer = new UdpClient())
            {
                // another computer on the LAN port, where the helper's broadcast goes in the tests
                peer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                peer.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), mUdpPort));
                peer.Client.ReceiveTimeout = 5000;

                // The peers action runs here while the helper handles GetDownload on a task, so
                // this peer can answer the WantDownload while the helper is still collecting
                // answers.
                JObject joReply = GetDownload(strMd5, () =>
                {
                    MCLANUdpMessage want = ReceiveUdp(peer);
                    Assert.Equal(MCLANUdpMessageType.WantDownload, want.Type);
                    Assert.Equal(strMd5, (string)want.Data["md5"]);
                    SendUdp(peer, want.Point, MCLANUdpMessageType.CanDownload, strMd5);
                });
                // Exactly one address is expected: the one peer that answered.
                JToken jtAddress = Assert.Single(joReply["value"]["addresses"]);
                Assert.Equal("127.0.0.2", (string)jtAddress["ip"]);
                Assert.Equal(mUdpPort, (int)jtAddress["port"]);
            }

            // With no peer answering, a ReceiveDownload reply still comes, with an empty address
            // list.
            Assert.Empty(GetDownload(strMd5, () => { })["value"]["addresses"]);
        }

        /// <summary>
        /// MailChat's GetDownload, the peers' part meanwhile, and the ReceiveDownload that MailChat's window gets
        /// </summary>
        private JObject GetDownload(string strMd5, Action peers)
        {
            // Messages already at the window are counted first, so WaitMessage only looks at those
            // that arrive after this call.
            int nFrom = HelperFixture.Messages(mHelper.Window).Count;
            MainFrom.CopyDataStruct cdsData = new MainFrom.CopyDataStruct();
            cdsData.dwData = HelperFixture.Handle(mHelper.Window);
            cdsData.lpData = new JObject { { "key", "GetDownload" }, { "value", new JObject { { "value", strMd5 } } } }.ToString();
            // AcceptMessage runs on a task because the peers must answer while it is still in
            // progress; task.Wait ensures it has finished before the reply is looked for.
            Task task = Task.Run(() => mHelper.Form.AcceptMessage(cdsData));
            peers();
            task.Wait();
            return HelperFixture.WaitMessage(mHelper.Window, nFrom, "ReceiveDownload");
        }
    }
}
