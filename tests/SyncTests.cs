/*
 * Tests SyncSettingProvider, SyncManager, MSLog and the conversion helpers against
 * UniClientConnectionDouble, an in-memory IUniClientConnection that records every Execute call and
 * its values. The double serves setting 1 as three registers, an empty table for other IDs and a
 * read error for ID 13. It fails any SQL that mentions Orders and any MSLog insert whose message
 * type is BROKEN. UserSession supplies the dynamic session, giving client number 7 and the year as
 * the string "2026", so the tests also cover SyncManager's int conversion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Xunit;

namespace PeldaTor.Tests
{
    public class UserSession
    {
        public object GetProp(string key, object defaultValue)
        {
            // The year comes back as a string, so SyncManager has to convert it; the sync test
            // expects the int 2026.
            return key == "client_number" ? 7 : key == "client_year" ? (object)"2026" : defaultValue;
        }
    }

    public class UniClientConnectionDouble : IUniClientConnection
    {
        public dynamic US { get; } = new UserSession();

        /// <summary>
        /// SQL text is recorded before the failure check, so failed statements appear here too.
        /// </summary>
        public List<string> Executed = new List<string>();

        public List<object[]> Values = new List<object[]>();

        public IList<T> GetList<T>(string sql, params object[] values)
        {
            throw new NotSupportedException();
        }

        public DataTable GetTable(string sql, params object[] values)
        {
            // values[0] is the setting ID.
            if ((int)values[0] == 13)
            {
                throw new InvalidOperationException("read failed");
            }
            DataTable table = new DataTable();
            table.Columns.Add("Registers");
            table.Columns.Add("TrayBgImagePath");
            table.Columns.Add("TrayWinCaption");
            if ((int)values[0] == 1)
            {
                // The space before Orders checks that register names are trimmed.
                table.Rows.Add("Customers, Orders,Stock", "tray.png", "Syncing");
            }
            return table;
        }

        public int Execute(string sql, params object[] values)
        {
            this.Executed.Add(sql);
            this.Values.Add(values);
            // && binds tighter than ||, so this fails either SQL that mentions Orders or an MSLog
            // insert whose third value, the message type, is BROKEN.
            if (sql.Contains("Orders") || sql.Contains("MSLog") && values[2].Equals("BROKEN"))
            {
                throw new InvalidOperationException("deadlock");
            }
            return 1;
        }
    }

    public class SyncTests
    {
        [Fact]
        public void SyncEverythingRunsEachRegisterAndReportsTheFailedOne()
        {
            UniClientConnectionDouble connection = new UniClientConnectionDouble();
            ISyncManager sm = new SyncSettingProvider(1, connection).CreateManager();
            sm.MSLog = new MSLog(sm.Connection, 1000, "1.0");
            List<string> events = new List<string>();
            sm.StateChanged += (s, e) => events.Add("state " + sm.State);
            sm.Progress += (s, e) => events.Add(string.Format("progress {0} {1}/{2}", e.Progress.Register, e.Progress.Position, e.Progress.Count));
            sm.StatusChanged += (s, e) => events.Add(string.Format("status {0} {1}/{2} {3}", e.Change, e.SyncStatus.Done, e.SyncStatus.Total, e.SyncStatus.Text));
            sm.Message += (s, e) => events.Add("message " + e.Message);

            SyncResult result = sm.SyncEverything();

            // The keys are trimmed names, so " Orders" with its leading space appears as Orders.
            Assert.Equal(new[] { "Customers", "Orders", "Stock" }, result.RegisterResults.Keys);
            Assert.Equal(new[] { "Succeeded", "Failed", "Succeeded" }, result.RegisterResults.Values.Select(r => r.Status.ToString()));
            // The expected order has Progress before each call and StatusChanged after it, with
            // Message coming before StatusChanged on the failed register. Both state events
            // bracket the whole run.
            Assert.Equal(new[]
            {
                "state Running",
                "progress Customers 1/3", "status Customers 1/3 Succeeded",
                "progress Orders 2/3", "message Register Orders failed: deadlock", "status Orders 2/3 Failed",
                "progress Stock 3/3", "status Stock 3/3 Succeeded",
                "state Stopped"
            }, events);
            Assert.Equal(SyncState.Stopped, sm.State);
            Assert.Equal("tray.png", sm.SyncTrayBgImagePath);
            // Values[0] belongs to the Customers call: client number 7 and the year converted from
            // "2026" to 2026.
            Assert.Equal(new object[] { 7, 2026 }, connection.Values[0]);
            Assert.Contains("t..[Customers]", connection.Executed[0]);
            // Index 2 is the MSLog insert, because the failed Orders call at index 1 was recorded
            // before it threw; Stock follows at index 3.
            Assert.Contains("t..MSLog", connection.Executed[2]);
            // Take(4) leaves out LogTime, which is DateTime.Now and cannot be predicted.
            Assert.Equal(new object[] { 1000, "1.0", "ERROR", "Register Orders failed: deadlock" }, connection.Values[2].Take(4));
        }

        [Fact]
        public void MSLogSwallowsAFailingWrite()
        {
            // There is no assertion; the test passes as long as Write does not throw, although the
            // double throws for BROKEN.
            new MSLog(new UniClientConnectionDouble(), 1000, "1.0").Write("BROKEN", "line");
        }

        [Theory]
        [InlineData(2)]
        [InlineData(13)]
        public void CreateManagerThrowsForAnUnknownOrUnreadableSetting(int id)
        {
            // ID 2 gets an empty table and so a null inner exception, while ID 13 gets a wrapped
            // read error; both messages name the ID.
            ErrorCreatingManagerException e = Assert.Throws<ErrorCreatingManagerException>(() => new SyncSettingProvider(id, new UniClientConnectionDouble()).CreateManager());
            Assert.Contains(id.ToString(), e.Message);
        }

        [Fact]
        public void ToConvertsOrThrowsAndTryToFallsBackToDefault()
        {
            Assert.Equal(2026, "2026".To<int>());
            Assert.Throws<FormatException>(() => "x".To<int>());
            Assert.Equal(0, "x".TryTo<int>());
            // Converting null to int throws inside To, and TryTo catches that and returns 0.
            Assert.Equal(0, ((object)null).TryTo<int>());
        }
    }
}
