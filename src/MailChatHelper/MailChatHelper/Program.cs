using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Windows.Forms;
using Tools;

namespace MailChatHelper
{
    internal static class Program
    {
        /// <summary>
        /// Event handle for other processes to know when we started
        /// </summary>
        public static EventWaitHandle ProgramStarted;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
#if !DEBUG
                // 命令行
                CheckCommand(args);
#endif
                bool bIsFirstRun = false;

                // 判断是否已有应用程序在运行
                ProgramStarted = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\1BC1E0BD-5991-4E5D-8174-52C6A05697EF", out bIsFirstRun);
                if (!bIsFirstRun)
                {
                    ProgramStarted.Set();
                    return;
                }

                // Add the event handler for handling UI thread exceptions to the event.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += Application_ThreadException;

                // Set the unhandled exception mode to force all Windows Forms errors to go through
                // our handler.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // 设置公共
                AppConfig.Type = TcpReflection.GetTcpNameFromLocalHost(CommonConvert.GeneratePCHashCode());
                DESHandle.Key = "YOUR_DES_KEY";
                DESHandle.Iv = "YOUR_DES_IV";
                AppConfig.Name = Tools.AppSercet.ProductName;
                AppConfig.Versions = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                AppConfig.Company = Tools.AppSercet.ProductCompany;
                UIThreadHandle.CurrentIsUIThread();
                Application.Run(new MainFrom());
            }
            catch (Exception exp)
            {
                AppLog.Exception("程序主入口发生异常！", exp);
            }
        }

        /// <summary>
        /// Handle the UI exceptions by logging them.
        /// </summary>
        /// <param name="sender">用于处理UI线程异常的“线程异常”事件</param>
        /// <param name="e">The <see cref="System.Threading.ThreadExceptionEventArgs"/> instance containing the event data.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Winforms exception handling.")]
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // All we do here is log the exception.
            AppLog.Exception(e.Exception);
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.UnhandledExceptionEventArgs"/> instance containing the event data.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "可以处理应用程序中的!所有线程中的未处理异常")]
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // All we do here is log the exception.
            var ex = (Exception)e.ExceptionObject;
            AppLog.Exception(ex);
        }

        /// <summary>
        /// 命令行
        /// </summary>
        /// <param name="args"></param>
        private static void CheckCommand(string[] args)
        {
            if (args == null)
            {
                return;
            }

            if (args.Length == 3 && args[0] == "updatecheck")
            {
                AppLog.Info("开启补丁查询！");
                UpgradeManagerCheck check = new UpgradeManagerCheck();
                check.CheckFromUrl(AppConfig.UpgradeDevelopHost + ":" + args[1], args[2], (HttpQueryResult result) =>
                {
                    return check.AcceptCheckResult(result, 0);
                });
            }
        }
    }
}
