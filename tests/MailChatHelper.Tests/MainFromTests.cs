/*
 * Drives MainFrom of the helper in this process the way MailChat and Windows would. The tests send
 * JSON commands, post WM_HOTKEY messages, or call ProcessCommand on the form's thread, then read
 * what reaches the window files. Every check takes the current message count first and then waits
 * for a key among the newer messages only, so earlier traffic cannot satisfy it. A custom
 * test-case orderer is set because the tests share state: one closes the helper, and the last
 * starts new MainFrom instances against the same folder.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Tools;
using Xunit;

namespace MailChatHelper.Tests
{
    /// <summary>
    /// What MainFrom does, through the helper of this process: what reaches MailChat's windows
    /// </summary>
    [Collection("Helper")]
    [TestCaseOrderer("MailChatHelper.Tests.DeclarationOrderer", "MailChatHelper.Tests")]
    public class MainFromTests
    {
        private readonly HelperFixture mHelper;

        public MainFromTests(HelperFixture helper)
        {
            mHelper = helper;
        }

        private int Count()
        {
            return HelperFixture.Messages(mHelper.Window).Count;
        }

        private JObject Wait(int nFrom, string strKey)
        {
            return HelperFixture.WaitMessage(mHelper.Window, nFrom, strKey);
        }

        private static int Exceptions()
        {
            // Counts log lines containing " EXCEPTION ", so a rise of exactly one shows that
            // exactly one exception was logged.
            return HelperFixture.Log(HelperFixture.BaseDirectory).Split('\n').Count(item => item.Contains(" EXCEPTION "));
        }

        [Fact]
        public void Heartbeat_KeepsReachingMailChat()
        {
            int nFrom = Count();
            Assert.NotNull(Wait(nFrom, "Heartbeat"));
            // Restarting from the current count requires a second heartbeat rather than the first
            // one found again.
            Assert.NotNull(Wait(Count(), "Heartbeat"));
        }

        [Fact]
        public void SecondStart_ReturnsAndOpensMailChat()
        {
            int nFrom = Count();
            // A second Main must return within 5 s instead of running, and it tells the running
            // MailChat window to open.
            Assert.True(HelperFixture.RunMain().Join(5000));
            Assert.NotNull(Wait(nFrom, "OpenMailChat"));
        }

        [Fact]
        public void ClientInfo_AskedOnceThenCachedReply()
        {
            int nFrom = Count();
            mHelper.Send(new { key = "GetClientInfo" });
            JObject joAsk = Wait(nFrom, "AskClientInfo");
            // The request carries this computer's hash ID and the current user name.
            Assert.Equal(AppConfig.CurrentComputerHashID.ToString(), (string)joAsk["value"]["computerGUID"]);
            Assert.Equal(Environment.UserName, (string)joAsk["value"]["userName"]);

            nFrom = Count();
            // The reply is forwarded to MailChat as SetClientInfo and is kept for later requests.
            mHelper.Send(new { key = "ReplyClientInfo", value = new[] { new { name = "pc-1" } } });
            Assert.Equal("pc-1", (string)Wait(nFrom, "SetClientInfo")["value"][0]["name"]);

            nFrom = Count();
            mHelper.Send(new { key = "GetClientInfo" });
            Assert.Equal("pc-1", (string)Wait(nFrom, "SetClientInfo")["value"][0]["name"]);
            // The second GetClientInfo is answered from the kept reply, so no new AskClientInfo
            // may appear after nFrom.
            Assert.DoesNotContain(HelperFixture.Messages(mHelper.Window).Skip(nFrom), item => (string)item["key"] == "AskClientInfo");
        }

        [Fact]
        public void HotKeys_RequestScreenshotOpenAndSwitch()
        {
            int nFrom = Count();
            // Hotkey IDs are read from the form's private fields and passed as wParam, which is
            // where WM_HOTKEY carries the ID.
            mHelper.WndProc(ComponentFactory.NativeMethods.WM_HOTKEY, new IntPtr(mHelper.Field<int>("mScreenshotHotKeyId")), IntPtr.Zero);
            Assert.NotNull(Wait(nFrom, "RequestScreenshott"));
            mHelper.WndProc(ComponentFactory.NativeMethods.WM_HOTKEY, new IntPtr(mHelper.Field<int>("mShowHotKeyId")), IntPtr.Zero);
            // nFrom is not refreshed, which is safe because each hotkey waits for a different key.
            Assert.NotNull(Wait(nFrom, "OpenMailChat"));
            mHelper.WndProc(ComponentFactory.NativeMethods.WM_HOTKEY, new IntPtr(mHelper.Field<int>("mSwitchMailChatHotKeyId")), IntPtr.Zero);
            Assert.NotNull(Wait(nFrom, "RequestSwitchMailChat"));
        }

        [Fact]
        public void HandleSwitchMailChat_SwitchesTheAskingWindowOnce()
        {
            // A file in the windows folder stands for a second MailChat window; Handle gives the
            // handle used to address it.
            string strOther = Path.Combine(HelperFixture.Windows, "MailChatHotkeyWindowClass.999999");
            File.WriteAllText(strOther, "");
            try
            {
                int nFrom = Count();
                // Sent with the other window as sender, so that window becomes the one asking to
                // switch and receives SwitchMailChat.
                mHelper.Send("{\"key\":\"HandleSwitchMailChat\"}", HelperFixture.Handle(strOther));
                Assert.NotNull(HelperFixture.WaitMessage(strOther, 0, "SwitchMailChat"));

                mHelper.WndProc(ComponentFactory.NativeMethods.WM_HOTKEY, new IntPtr(mHelper.Field<int>("mSwitchMailChatHotKeyId")), IntPtr.Zero);
                Assert.NotNull(HelperFixture.WaitMessage(strOther, 0, "RequestSwitchMailChat"));
                Assert.NotNull(Wait(nFrom, "RequestSwitchMailChat"));
                // After the switch hotkey both windows get RequestSwitchMailChat, but
                // SwitchMailChat reaches only the asking window, and only once.
                Assert.Single(HelperFixture.Messages(strOther), item => (string)item["key"] == "SwitchMailChat");
                Assert.DoesNotContain(HelperFixture.Messages(mHelper.Window).Skip(nFrom), item => (string)item["key"] == "SwitchMailChat");
            }
            finally
            {
                // Removed even on failure so later tests see just the fixture's window.
                File.Delete(strOther);
            }
        }

        [Fact]
        public void CanHotKey_FreeKeyGetsIdTakenKeyZero_RegisterHotKeyTakesItAgain()
        {
            int nFrom = Count();
            mHelper.Send(new { key = "CanHotKey", value = new { key = "Ctrl+Alt+Q" } });
            // A free key combination gets a positive hotkey ID.
            Assert.True((int)Wait(nFrom, "CanHotKey")["value"] > 0);

            nFrom = Count();
            mHelper.Send(new { key = "RegisterHotKey" });
            Assert.NotNull(Wait(nFrom, "RegisterHotKey"));
            mHelper.Send(new { key = "CanHotKey", value = new { key = "Ctrl+Alt+A" } });
            // After RegisterHotKey, Ctrl+Alt+A is taken, so CanHotKey answers 0; the test expects
            // it to be one of the keys RegisterHotKey registers.
            Assert.Equal(0, (int)Wait(nFrom, "CanHotKey")["value"]);
        }

        [Fact]
        public void OpenChat_AsksMailChatToOpenTheChat()
        {
            int nFrom = Count();
            // Snake-case fields go in, and camel-case fields come out in OpenChatToEmailMe.
            mHelper.Send(new { key = "OpenChat", value = new { open_email = "li@example.com", from = "mail-7" } });
            JObject joOpen = Wait(nFrom, "OpenChatToEmailMe");
            Assert.Equal("li@example.com", (string)joOpen["value"]["openEmail"]);
            Assert.Equal("mail-7", (string)joOpen["value"]["from"]);
        }

        [Fact]
        public void Mistakes_AreLoggedOrIgnoredAndTheHelperGoesOn()
        {
            int nFrom = Count();
            int nExceptions = Exceptions();
            // Text that is not JSON, with a zero sender handle, must produce exactly one logged
            // exception.
            mHelper.Send("this is not json", IntPtr.Zero);
            Assert.Equal(nExceptions + 1, Exceptions());
            mHelper.Send(new { key = "NoSuchKey" });
            mHelper.Form.Invoke(new MethodInvoker(() => mHelper.Form.ProcessCommand("")));
            // An unknown key and an empty command are ignored without logging an exception;
            // ProcessCommand is called through Invoke so it runs on the form's thread.
            Assert.Equal(nExceptions + 1, Exceptions());

            // OpenChat without a from field is still forwarded, which shows the helper kept
            // working after the errors.
            mHelper.Form.Invoke(new MethodInvoker(() => mHelper.Form.ProcessCommand("{\"key\":\"OpenChat\",\"value\":{\"open_email\":\"a@example.com\"}}")));
            Assert.Equal("a@example.com", (string)Wait(nFrom, "OpenChatToEmailMe")["value"]["openEmail"]);
        }

        [Fact]
        public void ClientClose_ClosesTheHelper()
        {
            mHelper.Send(new { key = "ClientClose" });
            // The helper's main thread must end within 10 s of ClientClose.
            Assert.True(mHelper.MainThread.Join(10 * 1000));
            Assert.Contains("收到客户端关闭消息", HelperFixture.Log(HelperFixture.BaseDirectory));
        }

        [Fact]
        public void Start_MailChatRunning_RestartsItOrClosesForNewerVersion()
        {
            // Creating the named auto-reset event "MailChat" makes MailChat look as if it is
            // running; until something waits on it, a signal from the helper goes unanswered.
            using (EventWaitHandle ewhMailChat = new EventWaitHandle(false, EventResetMode.AutoReset, "MailChat"))
            {
                // MailChat runs but does not answer in time
                int nFrom = Count();
                int nWindows = Directory.GetFiles(HelperFixture.Windows).Length;

                Thread thCurrent = HelperFixture.RunUIThread(() => Application.Run(new MainFrom()));
                // The new MainFrom reports ClosedHelper with the "found" reason, a new window file
                // appears, and OpenMailChat follows, while its thread keeps running.
                Assert.Equal(TcpMessageIdentity.ClosedHelperReasonIsFinded, (string)Wait(nFrom, "ClosedHelper")["value"]);
                Assert.NotNull(HelperFixture.WaitFor(() => Directory.GetFiles(HelperFixture.Windows).Length > nWindows ? "" : null));
                Assert.NotNull(Wait(nFrom, "OpenMailChat"));
                Assert.True(thCurrent.IsAlive);

                // MailChat goes on when told
                ThreadPool.RegisterWaitForSingleObject(ewhMailChat, (state, timedOut) => { }, null, -1, false);
                // An app folder with a higher version in the base directory is what this part
                // expects both instances to react to.
                string strNewer = Path.Combine(HelperFixture.BaseDirectory, "app-99.0.0.0");
                Directory.CreateDirectory(strNewer);
                try
                {
                    Thread thOlder = HelperFixture.RunUIThread(() => Application.Run(new MainFrom()));
                    // The instance started now and the one started before must both exit within 10
                    // s.
                    Assert.True(thOlder.Join(10 * 1000));
                    Assert.True(thCurrent.Join(10 * 1000));
                }
                finally
                {
                    Directory.Delete(strNewer);
                }
            }
        }
    }
}
