/*
 * Holds two helpers. MSLog appends one row per message to the MSLog table through a connection and
 * ignores any failure. To and TryTo convert values with Convert.ChangeType under the invariant
 * culture.
 */
using System;
using System.Globalization;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Common.Utils.MSLog
{
    public class MSLog
    {
        private IUniClientConnection Connection;

        private int AppID;

        private string AppVersion;

        public MSLog(IUniClientConnection connection, int appID, string appVersion)
        {
            this.Connection = connection;
            this.AppID = appID;
            this.AppVersion = appVersion;
        }

        public void Write(string msgType, string msg)
        {
            // Any exception from Execute is swallowed, so a failed log write never reaches the
            // caller, for example SyncManager in the middle of a run.
            try
            {
                this.Connection.Execute("INSERT INTO t..MSLog (AppID, AppVersion, MsgType, Msg, LogTime) VALUES (@p0, @p1, @p2, @p3, @p4)", this.AppID, this.AppVersion, msgType, msg, DateTime.Now);
            }
            catch
            {
            }
        }
    }
}

namespace Fennotor.Common.Utils.ObjectExtensions
{
    public static class ObjectExtensions
    {
        public static T To<T>(this object value)
        {
            // The invariant culture makes a string such as "2026" parse the same under any machine
            // locale. Unconvertible input throws, for example a FormatException for "x".
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static T TryTo<T>(this object value)
        {
            try
            {
                return value.To<T>();
            }
            catch
            {
                // Any conversion failure gives the type's default, so "x" or null as int both give
                // 0.
                return default(T);
            }
        }
    }
}
