/*
 * Provides the SQL Server access used by the sync code. ConnectionHelper builds a connection
 * string from a dynamic user session. UniClientConnection opens a new SqlConnection for each
 * GetTable, GetList or Execute call. It binds the params values by position as @p0, @p1 and so on,
 * so the SQL text must use those names in that order.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Fennotor.Common.Utils.ObjectExtensions;

namespace Fennotor.Interop.UniV3.UserConnections
{
    public interface IUniClientConnection
    {
        dynamic US { get; }

        IList<T> GetList<T>(string sql, params object[] values);

        DataTable GetTable(string sql, params object[] values);

        int Execute(string sql, params object[] values);
    }

    public static class ConnectionHelper
    {
        /// <summary>
        /// us is dynamic: serverName.db, user.db and pwd.db are looked up at run time, and the
        /// runtime binder throws if the object lacks any of them.
        /// </summary>
        public static IUniClientConnection CreateUniClientConnectionFromUS(dynamic us)
        {
            SqlConnectionStringBuilder sqlBld = new SqlConnectionStringBuilder();
            sqlBld.DataSource = us.serverName.db;
            sqlBld.UserID = us.user.db;
            sqlBld.Password = us.pwd.db;
            // An empty user name switches to Windows authentication, under which SqlClient ignores
            // the user ID and password set above.
            if (sqlBld.UserID.Length < 1)
            {
                sqlBld.IntegratedSecurity = true;
            }
            return new UniClientConnection(us, sqlBld.ToString());
        }
    }

    public class UniClientConnection : IUniClientConnection
    {
        public dynamic US { get; private set; }

        private string ConnectionString;

        public UniClientConnection(object us, string connectionString)
        {
            this.US = us;
            this.ConnectionString = connectionString;
        }

        public IList<T> GetList<T>(string sql, params object[] values)
        {
            // Only the first column of each row is used, converted with To<T>; for example, rows
            // holding "1" and "2" with T as int give [1, 2].
            return this.GetTable(sql, values).Rows.Cast<DataRow>().Select(row => row[0].To<T>()).ToList();
        }

        public DataTable GetTable(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            using (SqlDataAdapter adapter = new SqlDataAdapter(CreateCommand(connection, sql, values)))
            {
                DataTable table = new DataTable();
                // Fill opens a closed connection itself and closes it again afterwards, so no Open
                // call is needed here, unlike in Execute.
                adapter.Fill(table);
                return table;
            }
        }

        public int Execute(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                // ExecuteNonQuery requires the open connection and returns the number of rows
                // affected.
                return CreateCommand(connection, sql, values).ExecuteNonQuery();
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string sql, object[] values)
        {
            SqlCommand command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // AddWithValue infers the SQL type from each .NET value, and the name @p{i} must
                // match the placeholders in sql.
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }
}
