/*
 * Implements each sync callback as an empty method, for use where events are required but ignored.
 */
namespace Fennotor.Sync.Client
{
	public class FennotorSyncEventsNull : IFennotorSyncEvents
	{
		public void StateChanged(SyncStateInfo info)
		{
		}

		public void StatusChanged(SyncStatusChange change)
		{
		}

		public void Progress(SyncProgress progress)
		{
		}

		public void Message(string message)
		{
		}
	}
}
