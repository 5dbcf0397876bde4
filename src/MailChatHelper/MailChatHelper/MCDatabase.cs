using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace MailChatHelper
{
    /// <summary>
    /// 数据库类
    /// </summary>
    public class MCDatabase : IDisposable
    {
        /// <summary>
        /// 数据库文件
        /// </summary>
        private readonly string mDatabaseFilePath;

        /// <summary>
        /// 连接对象
        /// </summary>
        private SQLiteConnection mConnection;

        /// <summary>
        /// 实例
        /// </summary>
        private static MCDatabase instance = null;

        /// <summary>
        /// 锁定对象
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// 数据库管理器对象
        /// </summary>
        public static MCDatabase Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new MCDatabase();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// 构造
        /// </summary>
        private MCDatabase()
        {
        }

        /// <summary>
        /// 释放方法
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <returns></returns>
        public bool InitDatabase()
        {
            return true;
        }

        #region 文件表

        /// <summary>
        /// 17版本文件查找
        /// </summary>
        /// <param name="strMD5"></param>
        public DataTable SelectFileData17(string strMD5)
        {
            return null;
        }

        #endregion 文件表

        #region 基础

        /// <summary>
        /// 获取插入的Sql
        /// </summary>
        /// <returns></returns>
        private string GetInsertSql(string strTableName, Dictionary<string, object> dicKeyValue)
        {
            return $@"INSERT into {strTableName}
                            ({string.Join(",", dicKeyValue.Keys)}) VALUES ({string.Join(",", dicKeyValue.Keys.Select(item => "@" + item))})";
        }

        /// <summary>
        /// 获取更新的ISql
        /// </summary>
        private string GetUpdateSql(string strTableName, Dictionary<string, object> dicKeyValue, string strWhere)
        {
            return $@"UPDATE {strTableName} SET {string.Join(",", dicKeyValue.Keys.Select(item => $"{item}=@{item}"))} " + (string.IsNullOrWhiteSpace(strWhere) ? "" : $"WHERE {strWhere}");
        }

        #endregion 基础
    }
}
