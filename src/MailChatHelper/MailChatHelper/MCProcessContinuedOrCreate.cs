/*
 * Decides whether to start the program or to wake a copy already running, using a named system
 * event handle. If no such handle can be opened, the callback is told to create at once on the
 * caller's thread. Otherwise a pool thread signals the handle and polls every 100 ms until the
 * running copy clears it or about 3 s pass.
 */
using System;
using System.Threading;

namespace MailChatHelper
{
    /// <summary>
    /// 通知运行中的程序继续，或由调用者创建
    /// </summary>
    public class MCProcessContinuedOrCreate
    {
        /// <summary>
        /// 等待运行中的程序响应的时间（毫秒）
        /// </summary>
        private const int AnswerTimeout = 3 * 1000;

        /// <summary>
        /// 程序未运行（没有它的命名通知句柄）时回调Create，由调用者启动；
        /// 已运行时通知它继续（设置该句柄），它取走通知即为响应，回调New，未及时响应时timedOut为true
        /// </summary>
        /// <param name="strName">程序通知句柄的名称</param>
        /// <param name="callback">回调（结果，是否超时）</param>
        public void ProcessContinuedOrCreate(string strName, Action<ProcessResult, bool> callback)
        {
            EventWaitHandle ewhProcess;
            if (!EventWaitHandle.TryOpenExisting(strName, out ewhProcess))
            {
                callback(ProcessResult.Create, false);
                return;
            }

            ThreadPool.QueueUserWorkItem(new WaitCallback((state) =>
            {
                using (ewhProcess)
                {
                    ewhProcess.Set();
                    for (int nWait = 0; nWait < AnswerTimeout; nWait += 100)
                    {
                        Thread.Sleep(100);
                        // WaitOne(0) only checks the signal without waiting. On an auto-reset
                        // handle, a true result also clears the signal, which is why it is set
                        // again below. The loop makes 30 passes of 100 ms.
                        if (!ewhProcess.WaitOne(0))
                        {
                            callback(ProcessResult.New, false);
                            return;
                        }

                        // 还没有取走，重新通知
                        ewhProcess.Set();
                    }
                }
                callback(ProcessResult.New, true);
            }));
        }
    }
}
