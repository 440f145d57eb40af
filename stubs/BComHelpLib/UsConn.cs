// Stand-in for the Uni program's COM library BComHelpLib (ProgID "BComHelpLib.UsConn"), which these machines lack.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BComHelpLib
{
	[ProgId("BComHelpLib.UsConn")]
	public class UsConn
	{
		public US CreateUS_ByInfo(int connKind, string server, string user, string password, int dbKind, int clientNo, int clientYear, int userId, int flags)
		{
			return new US(server, user, password, new Dictionary<string, object> { { "client_number", clientNo }, { "client_year", clientYear }, { "user_id", userId } });
		}
	}

	public class US
	{
		public UsValue serverName;
		public UsValue user;
		public UsValue pwd;
		private IDictionary<string, object> Props;

		public US(string server, string user, string password, IDictionary<string, object> props)
		{
			this.serverName = new UsValue { db = server };
			this.user = new UsValue { db = user };
			this.pwd = new UsValue { db = password };
			this.Props = props;
		}

		public object GetProp(string key, object defaultValue)
		{
			object value;
			return this.Props.TryGetValue(key, out value) ? value : defaultValue;
		}
	}

	public class UsValue
	{
		public string db;
	}
}
