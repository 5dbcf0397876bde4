/*
 * Runs the built helper as a separate Mono process, from a temporary folder that holds copies of
 * its binaries. RunUntil starts the process with environment variables that point window files and
 * firewall rules into that folder. It polls a condition, returns the log, then kills the process
 * and deletes the log, so each run in a test starts with an empty log. The tests check MailChat
 * launch with heartbeats, and update checks against a Python stub host on a free port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MailChatHelper.Tests
{
    /// <summary>
    /// The helper started as its own process, as the README starts it, from a folder of its own
    /// </summary>
    [Collection("Helper")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form per test-class instance; xUnit makes one instance per test, so
        /// each test gets its own folder, and Dispose removes it.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "MailChatHelper.Tests." + Guid.NewGuid().ToString("N"));

        private readonly string mWindows;

        public ProgramTests()
        {
            mWindows = Path.Combine(mFolder, "windows");
            Directory.CreateDirectory(mFolder);
            // Only these files are copied, so the helper runs from the new folder and not from the
            // test output directory.
            foreach (string strFile in new[] { "MailChatHelper.exe", "MailChatHelper.exe.config", "Tools.dll", "Newtonsoft.Json.dll", "System.Data.SQLite.dll", "System.Data.SQLite.dll.config", "libUser32.so" })
            {
                File.Copy(Path.Combine(HelperFixture.BaseDirectory, strFile), Path.Combine(mFolder, strFile));
            }
            HelperFixture.PrepareFolder(mFolder, mWindows);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Runs the helper under Mono until it has done what is waited for; its log
        /// </summary>
        private string RunUntil(string strArguments, Func<bool> done)
        {
            ProcessStartInfo psiHelper = new ProcessStartInfo("mono", "MailChatHelper.exe " + strArguments)
            {
                UseShellExecute = false,
                WorkingDirectory = mFolder
            };
            // MONO_IOMAP=all makes Mono tolerate case and backslash differences in Windows-style
            // paths.
            psiHelper.EnvironmentVariables["MONO_IOMAP"] = "all";
            psiHelper.EnvironmentVariables["USER32_WINDOWS"] = mWindows;
            psiHelper.EnvironmentVariables["NETSH_RULES"] = Path.Combine(mFolder, "netsh.rules");
            using (Process helper = Process.Start(psiHelper))
            {
                try
                {
                    // The result of WaitFor is ignored; the log is returned even if done never
                    // became true, so the caller's assertion on it is what fails.
                    HelperFixture.WaitFor(() => done() ? "" : null);
                    return HelperFixture.Log(mFolder);
                }
                finally
                {
                    helper.Kill();
                    // Waiting for exit before deleting the log keeps the next run in this test
                    // from seeing old lines.
                    helper.WaitForExit();
                    File.Delete(Path.Combine(mFolder, "AppLog.txt"));
                }
            }
        }

        [Fact]
        public void Start_LaunchesMailChatWhoseWindowGetsHeartbeats()
        {
            // an older version installed beside the current one
            Directory.CreateDirectory(Path.Combine(mFolder, "app-0.8.0.0"));
            File.WriteAllText(Path.Combine(mFolder, "app-0.8.0.0", "MailChat.exe"), "");
            Func<string, bool> isHeartbeat = strWindow => HelperFixture.Messages(strWindow).Any(item => (string)item["key"] == "Heartbeat");
            Assert.Contains("远程类型注册成功", RunUntil("", () => Directory.GetFiles(mWindows).Any(isHeartbeat)));
            // Exactly one window file exists, and it is the one that got heartbeats.
            Assert.True(isHeartbeat(Assert.Single(Directory.GetFiles(mWindows))));
        }

        [Fact]
        public void UpdateCheck_LogsWhatTheUpgradeHostOffers()
        {
            int nPort = FreePort();
            using (Process host = Process.Start(new ProcessStartInfo("python3", $"\"{HelperFixture.RepositoryPath("stubs", "upgradehost", "upgradehost.py")}\" {nPort}") { UseShellExecute = false }))
            {
                try
                {
                    HelperFixture.WaitFor(() => CanConnect(nPort) ? "" : null);
                    Assert.Contains("INFO 有新补丁", RunUntil($"updatecheck {nPort} 1.0.0.0", () => Logged("新补丁")));
                    Assert.Contains("INFO 没有新补丁", RunUntil($"updatecheck {nPort} 1.2.0.0", () => Logged("新补丁")));
                }
                finally
                {
                    host.Kill();
                }
            }
            // A fresh free port with nothing listening must make the query fail and be logged.
            Assert.Contains("补丁查询失败", RunUntil($"updatecheck {FreePort()} 1.0.0.0", () => Logged("补丁查询失败")));
        }

        private bool Logged(string strText)
        {
            return HelperFixture.Log(mFolder).Contains(strText);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // port can be given to the stub or left unused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        private static bool CanConnect(int nPort)
        {
            try
            {
                // The connection is closed at once; only whether it could be made matters.
                using (new TcpClient("127.0.0.1", nPort))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
