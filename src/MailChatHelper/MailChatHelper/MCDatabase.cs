/*
 * Keeps one SQLite connection to a database file in the application base directory, creates the
 * info and file tables, and records the running version. InitDatabase must run before
 * SelectFileData17, because every command is built by CreateCommand on mConnection, and that field
 * stays null until InitDatabase opens it. Writes go through GetUpdateSql and GetInsertSql, which
 * turn a column-to-value dictionary into SQL whose values are passed as @-named parameters, so the
 * dictionary keys must be column names. Dispose closes the connection and clears the field, so a
 * later InitDatabase opens a new one on the same singleton.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Tools;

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
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops two threads that both saw null from each creating one.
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
            // The path is fixed for the life of the process; by default SQLite creates the file on
            // first open if it is absent.
            mDatabaseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailChatHelper.db");
        }

        /// <summary>
        /// 释放方法
        /// </summary>
        public void Dispose()
        {
            // Clearing the field lets InitDatabase open a fresh connection afterwards and makes a
            // second Dispose do nothing.
            if (mConnection != null)
            {
                mConnection.Dispose();
                mConnection = null;
            }
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <returns></returns>
        public bool InitDatabase()
        {
            try
            {
                // The connection is opened only once; repeated calls reuse it and just rerun the
                // table creation and the version write, which can be repeated.
                if (mConnection == null)
                {
                    mConnection = new SQLiteConnection("Data Source=" + mDatabaseFilePath);
                    mConnection.Open();
                }

                // IF NOT EXISTS lets this statement run on every start; key is the primary key, so
                // info holds at most one row per key.
                ExecuteNonQuery("CREATE TABLE IF NOT EXISTS info (key TEXT PRIMARY KEY, value TEXT)", null);
                // md5 is not unique here, so several paths can share one md5 and SelectFileData17
                // can return several rows.
                ExecuteNonQuery("CREATE TABLE IF NOT EXISTS file (md5 TEXT NOT NULL, path TEXT)", null);

                // 记录版本
                Dictionary<string, object> dicVersion = new Dictionary<string, object>
                {
                    { "key", MCDBInfoKey.key_Version.ToString() },
                    { "value", AppConfig.Versions?.ToString() }
                };
                // An upsert in two steps: UPDATE first, then INSERT only if no row matched.
                // Example: on the first run the table is empty, the update affects 0 rows and the
                // insert adds the version row; on later runs the update rewrites that row in
                // place, and SET key=@key writes back the same key.
                if (ExecuteNonQuery(GetUpdateSql("info", dicVersion, "key=@key"), dicVersion) <= 0)
                {
                    ExecuteNonQuery(GetInsertSql("info", dicVersion), dicVersion);
                }
                return true;
            }
            catch (Exception exp)
            {
                // Any failure, whether opening or running SQL, is logged and reported as false
                // instead of being thrown; a connection that opened before the failure stays open.
                AppLog.Exception("初始化数据库失败！", exp);
                return false;
            }
        }

        #region 文件表

        /// <summary>
        /// 17版本文件查找
        /// </summary>
        /// <param name="strMD5"></param>
        public DataTable SelectFileData17(string strMD5)
        {
            // Returns every row whose md5 matches exactly.
            DataTable dtFile = new DataTable();
            using (SQLiteCommand command = CreateCommand("SELECT * FROM file WHERE md5=@md5", new Dictionary<string, object> { { "md5", strMD5 } }))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                dtFile.Load(reader);
            }
            return dtFile;
        }

        #endregion 文件表

        #region 基础

        /// <summary>
        /// 获取插入的Sql
        /// </summary>
        /// <returns></returns>
        private string GetInsertSql(string strTableName, Dictionary<string, object> dicKeyValue)
        {
            // Table and column names are spliced into the text, so they must be plain identifiers;
            // only the values travel as parameters. Example: keys {key, value} on info give INSERT
            // into info (key,value) VALUES (@key,@value).
            return $@"INSERT into {strTableName}
                            ({string.Join(",", dicKeyValue.Keys)}) VALUES ({string.Join(",", dicKeyValue.Keys.Select(item => "@" + item))})";
        }

        /// <summary>
        /// 获取更新的Sql
        /// </summary>
        private string GetUpdateSql(string strTableName, Dictionary<string, object> dicKeyValue, string strWhere)
        {
            // Example: keys {key, value} with the where clause key=@key give UPDATE info SET
            // key=@key,value=@value WHERE key=@key. An empty or whitespace where clause leaves out
            // WHERE, so every row is updated.
            return $@"UPDATE {strTableName} SET {string.Join(",", dicKeyValue.Keys.Select(item => $"{item}=@{item}"))} " + (string.IsNullOrWhiteSpace(strWhere) ? "" : $"WHERE {strWhere}");
        }

        /// <summary>
        /// 执行Sql，返回影响的行数
        /// </summary>
        private int ExecuteNonQuery(string strSql, Dictionary<string, object> dicKeyValue)
        {
            // The command is disposed after it runs; the shared connection stays open.
            using (SQLiteCommand command = CreateCommand(strSql, dicKeyValue))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 创建带参数（@键）的命令
        /// </summary>
        private SQLiteCommand CreateCommand(string strSql, Dictionary<string, object> dicKeyValue)
        {
            SQLiteCommand command = new SQLiteCommand(strSql, mConnection);
            // A null dictionary means no parameters, which the fixed CREATE statements use. Each
            // key K becomes parameter @K, matching the @K placeholders that both SQL builders
            // emit.
            foreach (KeyValuePair<string, object> item in dicKeyValue ?? new Dictionary<string, object>())
            {
                command.Parameters.AddWithValue("@" + item.Key, item.Value);
            }
            return command;
        }

        #endregion 基础
    }
}
