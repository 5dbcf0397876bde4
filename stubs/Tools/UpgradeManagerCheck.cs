// Replacement for the maker's Tools library (not served by any registry): the patch check against the upgrade host.
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace Tools
{
    /// <summary>
    /// Http查询结果
    /// </summary>
    public class HttpQueryResult
    {
        /// <summary>
        /// 应答内容
        /// </summary>
        private string mContent;

        /// <summary>
        /// 查询失败的异常
        /// </summary>
        private Exception mError;

        /// <summary>
        /// 应答内容
        /// </summary>
        public string Content
        {
            get
            {
                return mContent;
            }
            set
            {
                mContent = value;
            }
        }

        /// <summary>
        /// 查询失败的异常，成功时为null
        /// </summary>
        public Exception Error
        {
            get
            {
                return mError;
            }
            set
            {
                mError = value;
            }
        }
    }

    /// <summary>
    /// 补丁查询
    /// </summary>
    public class UpgradeManagerCheck
    {
        /// <summary>
        /// 向补丁服务器查询该版本，结果交给回调
        /// </summary>
        public bool CheckFromUrl(string strUrl, string strVersion, Func<HttpQueryResult, bool> callback)
        {
            HttpQueryResult result = new HttpQueryResult();
            try
            {
                using (WebClient client = new WebClient())
                {
                    result.Content = client.DownloadString(strUrl + "/?version=" + Uri.EscapeDataString(strVersion));
                }
            }
            catch (Exception exp)
            {
                result.Error = exp;
            }
            return callback(result);
        }

        /// <summary>
        /// 处理查询结果，记录是否有新补丁
        /// </summary>
        /// <param name="result">查询结果</param>
        /// <param name="nPatch">已有的补丁号</param>
        /// <returns>是否有新补丁</returns>
        public bool AcceptCheckResult(HttpQueryResult result, int nPatch)
        {
            if (result.Error != null)
            {
                AppLog.Exception("补丁查询失败！", result.Error);
                return false;
            }

            JObject joResult = result.Content.JsonToJObject();
            bool bNewPatch = (int)joResult["patch"] > nPatch;
            AppLog.Info(bNewPatch ? "有新补丁【{0}】！" : "没有新补丁【{0}】！", result.Content);
            return bNewPatch;
        }
    }
}
