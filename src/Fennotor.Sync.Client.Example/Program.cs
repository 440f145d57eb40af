/*
 * Builds a user session from the command-line arguments and wraps it in a SQL connection, then
 * asks FennotorSyncClient to start a sync. Any exception is printed rather than thrown, including
 * one from a missing or non-numeric argument.
 */
using System;
using BComHelpLib;
using Fennotor.Interop.UniV3.UserConnections;


namespace Fennotor.Sync.Client.Example
{
	static class Program
	{
		private static void Main(string[] args)
		{
			try
			{
				US us = new UsConn().CreateUS_ByInfo(4, args[0], args[1], args[2], 4, int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), 0);
				IUniClientConnection connection = ConnectionHelper.CreateUniClientConnectionFromUS(us);
				new FennotorSyncClient().StartSync(connection);
				Console.WriteLine("Sync asked for.");
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error: " + ex.Message);
			}
		}
	}
}
