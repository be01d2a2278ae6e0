/*
 * Checks the static connection and logging helpers of BaseLinkerAPI against the fixture's
 * database: Init reconnecting and reporting a failed login, background queries logging their
 * errors, sync records opening and closing, and log rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace blLib.Tests
{
    [Collection("stand-ins")]
    public class DatabaseTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit create it first, so the library is already initialized
        /// when these tests run.
        /// </summary>
        public DatabaseTests(StandIns standIns)
        {
        }

        [Fact]
        public void InitConnectsAndAWrongPasswordFails()
        {
            SqlConnection first = BaseLinkerAPI.conn;
            Assert.True(BaseLinkerAPI.Init(false));
            // The connection it replaces is closed, not left open.
            Assert.Equal(ConnectionState.Closed, first.State);
            BaseLinkerAPI.SqlPassword = "wrong";
            try
            {
                // A wrong password makes Init return false and leaves the server's login error in
                // LastException.
                Assert.False(BaseLinkerAPI.Init(false));
                Assert.Contains("Login failed for user 'bl'", BaseLinkerAPI.LastException);
            }
            finally
            {
                // The fixture's password is restored and Init runs again, so later tests get a
                // working connection.
                BaseLinkerAPI.SqlPassword = "secret";
                Assert.True(BaseLinkerAPI.Init(false));
            }
        }

        [Fact]
        public void BackgroundQueryRunsAndABadOneIsLogged()
        {
            BaseLinkerAPI.makebgQuery("update [dbo].[blErpItems] set Price = Price where Id = 11");
            // A successful background query leaves LastException empty.
            Assert.Equal("", BaseLinkerAPI.LastException);
            BaseLinkerAPI.makebgQuery("update [dbo].[noSuchTable] set x = 1");
            Assert.Contains("noSuchTable", BaseLinkerAPI.LastException);
            // A failing query also writes a MakebgQuery row to blLogs.
            Assert.Equal(1, StandIns.Count("select count(*) from blLogs where Category = 'MakebgQuery' and Description like '%noSuchTable%'"));
        }

        [Fact]
        public void SyncRecordStartsAndStops()
        {
            int first = BaseLinkerAPI.StartSync("orders"), second = BaseLinkerAPI.StartSync("invoices");
            Assert.True(first > 0);
            // Sync ids are consecutive. The stopped record gets a Stop time and Status 2, while
            // the running one keeps Status 1 and no Stop.
            Assert.Equal(first + 1, second);
            BaseLinkerAPI.StopSycn(first);
            Assert.Equal("orders 2", StandIns.Scalar("select Type || ' ' || Status from blSync where Stop is not null and Id = " + first));
            Assert.Equal(1, StandIns.Scalar("select Status from blSync where Stop is null and Id = " + second));
        }

        [Fact]
        public void AddLogWritesARow()
        {
            BaseLinkerAPI.AddLog("Test", "log text");
            Assert.Equal(1, StandIns.Count("select count(*) from blLogs where Category = 'Test' and Description = 'log text' and TS is not null"));
        }
    }
}
