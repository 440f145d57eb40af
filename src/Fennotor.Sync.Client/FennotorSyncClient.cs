/*
 * Starts a sync by sending a request over named pipes to a sync control endpoint. It tries a pipe
 * named for the current user and session first, and falls back to a shared pipe when that endpoint
 * is not found. StartSync builds a SQL connection string and client values from a connection's
 * settings, while StartSyncEx takes them directly; both pass them to InvokeSync. Both channel
 * factories share one callback context.
 */
using System;
using System.Diagnostics;
using System.Data.SqlClient;
using System.ServiceModel;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Interop.UniV3.UserConnections;


namespace Fennotor.Sync.Client
{
	public class FennotorSyncClient
	{
		private DuplexChannelFactory<IFennotorSyncControl> ChannelFactory;
		private DuplexChannelFactory<IFennotorSyncControl> ChannelFactoryService;
		
		public FennotorSyncClient()
		{
			InstanceContext instanceContext = new InstanceContext(new FennotorSyncEventsNull());
			// The pipe address ends with the user name and the session id, so user "ann" in
			// session 2 reaches "FennotorSyncControl_ann_2".
			ChannelFactory = new DuplexChannelFactory<IFennotorSyncControl>(instanceContext, new NetNamedPipeBinding(), "net.pipe://localhost/FennotorSyncControl_" + Environment.UserName + "_" + Process.GetCurrentProcess().SessionId);
			ChannelFactoryService = new DuplexChannelFactory<IFennotorSyncControl>(instanceContext, new NetNamedPipeBinding(), "net.pipe://localhost/FennotorSyncControl");
		}
		
		public void StartSync(IUniClientConnection connection)
		{
			dynamic u = connection.US;
			SqlConnectionStringBuilder sqlBld = new SqlConnectionStringBuilder();
			sqlBld.DataSource = u.serverName.db;
			sqlBld.UserID = u.user.db;
			sqlBld.Password = u.pwd.db;
			// An empty user id switches the connection to Windows integrated security instead of a
			// SQL login.
			if (sqlBld.UserID.Length < 1)
			{
				sqlBld.IntegratedSecurity = true;
			}

			const string PROP_KEY_CLIENT_NUMBER = "client_number";
			const string PROP_KEY_CLIENT_YEAR = "client_year";

			// -1 is passed to GetProp as the fallback for both client number and year.
			var clientNo = ((object)u.GetProp(PROP_KEY_CLIENT_NUMBER, -1)).To<int>();
			var clientYear = ((object)u.GetProp(PROP_KEY_CLIENT_YEAR, -1)).To<int>();
			object uniUserId = u.GetProp("user_id", 0);

			InvokeSync(sqlBld.ToString(), uniUserId.TryTo<int>(), clientNo, clientYear);
		}

		/// <summary>This variant takes the connection data directly instead of a connection. The guts of StartSync is just broken out to a separate private method
		///  for sharing. </summary>
		public void StartSyncEx(string connectionString, int uniUserId, int clientNo, int clientYear)
		{
			InvokeSync(connectionString, uniUserId, clientNo, clientYear);
		}

		private void InvokeSync(string connectionString, int uniUserId, int clientNo, int clientYear)
		{
			IFennotorSyncControl channel = null;
			try	{
				channel = ChannelFactory.CreateChannel();
				channel.StartSync(connectionString, uniUserId, clientNo, clientYear);
				((IClientChannel)channel).Close();
			}
			catch (EndpointNotFoundException) {
				((IClientChannel)channel).Abort();
				// Only a missing endpoint leads to this retry on the shared pipe; any other
				// exception propagates. The failed channel is aborted before the retry.
				channel = ChannelFactoryService.CreateChannel();
				channel.StartSync(connectionString, uniUserId, clientNo, clientYear);
				((IClientChannel)channel).Close();
			}
		}
	
	
	}

}
