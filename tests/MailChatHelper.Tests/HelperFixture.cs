using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace MailChatHelper.Tests
{
    /// <summary>
    /// The helper started in this process as Program.Main starts it, with the user32 and MailChat stand-ins in place.
    /// </summary>
    public class HelperFixture : IDisposable
    {
        /// <summary>
        /// The helper's folder in the tests
        /// </summary>
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The user32 stand-in's window folder
        /// </summary>
        public static readonly string Windows = Path.Combine(BaseDirectory, "windows");

        /// <summary>
        /// The thread that runs Program.Main
        /// </summary>
        public readonly Thread MainThread;

        /// <summary>
        /// The helper's main window
        /// </summary>
        public readonly MainFrom Form;

        /// <summary>
        /// The window file of the MailChat stand-in that the helper started
        /// </summary>
        public readonly string Window;

        public HelperFixture()
        {
            // File.Delete does not throw for a missing file, so a first run with no earlier log,
            // database or rules file also works.
            foreach (string strFile in new[] { "AppLog.txt", "MailChatHelper.db", "netsh.rules" })
            {
                File.Delete(Path.Combine(BaseDirectory, strFile));
            }
            PrepareFolder(BaseDirectory, Windows);
            Environment.SetEnvironmentVariable("USER32_WINDOWS", Windows);
            Environment.SetEnvironmentVariable("NETSH_RULES", Path.Combine(BaseDirectory, "netsh.rules"));
            Environment.SetEnvironmentVariable("PATH", RepositoryPath("stubs", "netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));

            // Main starts only after the files are cleared and the variables set, so the helper
            // starts from an empty state.
            MainThread = RunMain();
            // A window file appears when the helper has started MailChat. If none appears within
            // 10 seconds, WaitFor gives null and the assert fails.
            Window = WaitFor(() => Directory.GetFiles(Windows).FirstOrDefault());
            Assert.NotNull(Window);
            // Construction finishes only after that window has received a Heartbeat; 0 means its
            // messages are searched from the first.
            Assert.NotNull(WaitMessage(Window, 0, "Heartbeat"));
            Form = Application.OpenForms.OfType<MainFrom>().Single();
        }

        /// <summary>
        /// Closes the MailChat stand-ins, which run while their window files exist
        /// </summary>
        public void Dispose()
        {
            // Deleting the whole folder removes every window file at once, not just the one kept
            // in Window.
            Directory.Delete(Windows, true);
        }

        /// <summary>
        /// Runs Program.Main on its own UI thread
        /// </summary>
        public static Thread RunMain()
        {
            // Main is non-public, so it is found by reflection and given an empty args array. A
            // renamed Program or Main gives null here and fails at the call.
            MethodInfo miMain = typeof(MainFrom).Assembly.GetType("MailChatHelper.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return RunUIThread(() => miMain.Invoke(null, new object[] { new string[0] }));
        }

        /// <summary>
        /// Runs a UI thread
        /// </summary>
        public static Thread RunUIThread(ThreadStart start)
        {
            // A background thread does not keep the test process alive after the last test, while
            // Main's message loop still runs.
            Thread thread = new Thread(start) { IsBackground = true };
            // Windows Forms needs STA, and SetApartmentState throws once the thread has started.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Empties the window folder and puts the MailChat stand-in into the helper's app-&lt;version&gt; folder
        /// </summary>
        public static void PrepareFolder(string strHelperFolder, string strWindows)
        {
            // A recursive Directory.Delete throws on a missing folder.
            if (Directory.Exists(strWindows))
            {
                Directory.Delete(strWindows, true);
            }
            Directory.CreateDirectory(strWindows);
            string strAppFolder = Path.Combine(strHelperFolder, "app-" + typeof(MainFrom).Assembly.GetName().Version);
            Directory.CreateDirectory(strAppFolder);
            File.Copy(RepositoryPath("stubs", "MailChat", "MailChat.exe"), Path.Combine(strAppFolder, "MailChat.exe"), true);
        }

        /// <summary>
        /// A path in this repository
        /// </summary>
        public static string RepositoryPath(params string[] arParts)
        {
            string strFolder = BaseDirectory;
            while (!Directory.Exists(Path.Combine(strFolder, "stubs")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName would give back that
                // same folder without TrimEnd. With no "stubs" folder anywhere, this reaches null
                // at the root and Path.Combine then throws.
                strFolder = Path.GetDirectoryName(strFolder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(new[] { strFolder }.Concat(arParts).ToArray());
        }

        /// <summary>
        /// The handle of a window file
        /// </summary>
        public static IntPtr Handle(string strWindow)
        {
            // A file named "w.1234" gives handle 1234. A non-numeric extension throws
            // FormatException.
            return new IntPtr(int.Parse(Path.GetExtension(strWindow).Substring(1)));
        }

        /// <summary>
        /// The whole messages that a window has received
        /// </summary>
        public static List<JObject> Messages(string strWindow)
        {
            string strText = File.ReadAllText(strWindow);
            // Only text up to the last '\n' is parsed, so a line still being written is left out.
            // Text without any '\n' gives an empty list.
            return strText.Substring(0, strText.LastIndexOf('\n') + 1)
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        }

        /// <summary>
        /// The first message of that key that the window received after its first nFrom messages
        /// </summary>
        public static JObject WaitMessage(string strWindow, int nFrom, string strKey)
        {
            return WaitFor(() => Messages(strWindow).Skip(nFrom).FirstOrDefault(item => (string)item["key"] == strKey));
        }

        /// <summary>
        /// Waits up to 10 seconds for a value
        /// </summary>
        public static T WaitFor<T>(Func<T> find) where T : class
        {
            Stopwatch swWait = Stopwatch.StartNew();
            T value;
            // find runs at least once and then every 50 ms. The result is null after 10 seconds
            // without a value.
            while ((value = find()) == null && swWait.ElapsedMilliseconds < 10 * 1000)
            {
                Thread.Sleep(50);
            }
            return value;
        }

        /// <summary>
        /// The helper's log
        /// </summary>
        public static string Log(string strHelperFolder)
        {
            string strLog = Path.Combine(strHelperFolder, "AppLog.txt");
            return File.Exists(strLog) ? File.ReadAllText(strLog) : "";
        }

        /// <summary>
        /// Sends text by WM_COPYDATA to the window's WndProc, from the window that dwData names
        /// </summary>
        public void Send(string strText, IntPtr dwData)
        {
            MainFrom.CopyDataStruct cdsData = new MainFrom.CopyDataStruct();
            cdsData.dwData = dwData;
            cdsData.lpData = strText;
            IntPtr ipData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MainFrom.CopyDataStruct)));
            // cbData stays 0 and wParam is zero.
            Marshal.StructureToPtr(cdsData, ipData, false);
            try
            {
                WndProc(MainFrom.WM_COPYDATA, IntPtr.Zero, ipData);
            }
            finally
            {
                // DestroyStructure frees the string that StructureToPtr allocated for lpData, so
                // it must run before the block itself is freed.
                Marshal.DestroyStructure(ipData, typeof(MainFrom.CopyDataStruct));
                Marshal.FreeHGlobal(ipData);
            }
        }

        /// <summary>
        /// Sends a message object as JSON from MailChat's window
        /// </summary>
        public void Send(object message)
        {
            Send(JsonConvert.SerializeObject(message), Handle(Window));
        }

        /// <summary>
        /// Hands a window message to the window's WndProc on its UI thread
        /// </summary>
        public void WndProc(int nMsg, IntPtr wParam, IntPtr lParam)
        {
            MethodInfo miWndProc = typeof(MainFrom).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            // WndProc is protected and must run on the form's thread. Invoke blocks until it
            // returns and passes its exceptions back to the caller.
            Form.Invoke(new MethodInvoker(() => miWndProc.Invoke(Form, new object[] { Message.Create(Form.Handle, nMsg, wParam, lParam) })));
        }

        /// <summary>
        /// A private field of the window
        /// </summary>
        public T Field<T>(string strName)
        {
            return (T)typeof(MainFrom).GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }
    }

    /// <summary>
    /// The tests that share the helper of this process
    /// </summary>
    [CollectionDefinition("Helper")]
    public class HelperCollection : ICollectionFixture<HelperFixture>
    {
    }

    /// <summary>
    /// Runs a class's tests in the order they are written (the last ones close the helper)
    /// </summary>
    public class DeclarationOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Method metadata tokens rise in the order the methods are declared, so the order in
            // which the tests are written is the order they run.
            return testCases.OrderBy(item => item.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }
}
