/*
 * Checks the two services that the helper in this process starts besides its window: the .NET
 * remoting server on an IPC channel and the SQLite database behind MCDatabase. The database test
 * writes a row through its own connection, then checks that MCDatabase finds it, fails after
 * Dispose and finds it again after InitDatabase.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.Remoting;
using Tools;
using Xunit;

namespace MailChatHelper.Tests
{
    /// <summary>
    /// The remoting service and the database that the helper of this process started
    /// </summary>
    [Collection("Helper")]
    public class ServiceTests
    {
        /// <summary>
        /// The unused fixture parameter ensures the helper has been started before these tests run.
        /// </summary>
        public ServiceTests(HelperFixture helper)
        {
        }

        [Fact]
        public void Remoting_ServesRemotingServerOnTheConfiguredIpcChannel()
        {
            IMailChatHelperRemotingService service = (IMailChatHelperRemotingService)Activator.GetObject(
                typeof(IMailChatHelperRemotingService), "ipc://MailChatHelperTests/RemotingServer");
            Assert.Equal("RemotingServer", service.GetName());

            IMailChatHelperRemotingService missing = (IMailChatHelperRemotingService)Activator.GetObject(
                typeof(IMailChatHelperRemotingService), "ipc://MailChatHelperTests/NoSuchService");
            // GetObject only builds a proxy, so an unknown URI fails at the first call rather than
            // when the proxy is created.
            Assert.Throws<RemotingException>(() => missing.GetName());
        }

        [Fact]
        public void Database_KeepsItsRowsAndFindsFilesByMd5()
        {
            string strDatabase = Path.Combine(HelperFixture.BaseDirectory, "MailChatHelper.db");
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + strDatabase))
            {
                connection.Open();
                // Inserted through a separate connection; the file table must already exist.
                new SQLiteCommand("INSERT INTO file (md5, path) VALUES ('abc123', 'cache1/abc123')", connection).ExecuteNonQuery();
            }

            Assert.True(MCDatabase.Instance.InitDatabase());
            DataTable dtFile = MCDatabase.Instance.SelectFileData17("abc123");
            Assert.Equal("cache1/abc123", ((DataRow)Assert.Single(dtFile.Rows))["path"]);
            Assert.Empty(MCDatabase.Instance.SelectFileData17("unknown").Rows);

            MCDatabase.Instance.Dispose();
            // After Dispose, queries throw until InitDatabase opens the database again.
            Assert.ThrowsAny<Exception>(() => MCDatabase.Instance.SelectFileData17("abc123"));
            Assert.True(MCDatabase.Instance.InitDatabase());
            // The row survives Dispose and a second InitDatabase.
            Assert.Single(MCDatabase.Instance.SelectFileData17("abc123").Rows);

            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + strDatabase))
            {
                connection.Open();
                // SQLite returns COUNT(*) as a 64-bit integer, hence 1L.
                Assert.Equal(1L, new SQLiteCommand("SELECT COUNT(*) FROM info WHERE key='key_Version' AND value='1.0.0.0'", connection).ExecuteScalar());
            }
        }
    }
}
