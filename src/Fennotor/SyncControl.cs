/*
 * Defines the WCF contract for controlling the sync service, the duplex callback contract the
 * service uses to push events to clients, and the data types exchanged over both.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Fennotor.Sync
{
    /// <summary>
    /// CallbackContract makes this a duplex contract, so a client connecting to it has to supply an
    /// IFennotorSyncEvents implementation to receive the callbacks.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFennotorSyncEvents))]
    public interface IFennotorSyncControl
    {
        [OperationContract]
        void StopTheService();

        [OperationContract]
        void StartSync(string connectionString, int uniUserId, int clientNo, int clientYear);

        [OperationContract]
        void CancelSync();

        [OperationContract]
        SyncStatus GetSyncStatus();

        [OperationContract]
        void SubscribeEvents();

        [OperationContract]
        void UnsubscribeEvents();

        [OperationContract]
        SyncProgress GetSyncProgress();

        [OperationContract]
        string Ping(string data);
    }

    public interface IFennotorSyncEvents
    {
        /// <summary>
        /// One-way operations send no reply, so the service does not wait for the client to handle
        /// a callback; this is also why every callback here must return void.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StateChanged(SyncStateInfo info);

        [OperationContract(IsOneWay = true)]
        void StatusChanged(SyncStatusChange change);

        [OperationContract(IsOneWay = true)]
        void Progress(SyncProgress progress);

        [OperationContract(IsOneWay = true)]
        void Message(string message);
    }

    /// <summary>
    /// Stopped is the first member and therefore the default value, so an unset SyncState reads as
    /// Stopped.
    /// </summary>
    public enum SyncState
    {
        Stopped, Running
    }

    /// <summary>
    /// The data contract serializer sends only the members marked DataMember, and it does not run
    /// this class's constructor when it deserializes.
    /// </summary>
    [DataContract]
    public class SyncStatus
    {
        [DataMember]
        public SyncState State { get; set; }

        [DataMember]
        public int Done { get; set; }

        [DataMember]
        public int Total { get; set; }

        [DataMember]
        public string Text { get; set; }

        public SyncStatus(SyncState state, int done, int total, string text)
        {
            this.State = state;
            this.Done = done;
            this.Total = total;
            this.Text = text;
        }
    }

    [DataContract]
    public class SyncStatusChange
    {
        [DataMember]
        public string Change { get; set; }

        [DataMember]
        public SyncStatus Status { get; set; }

        public SyncStatusChange(string change, SyncStatus status)
        {
            this.Change = change;
            this.Status = status;
        }
    }

    /// <summary>
    /// SyncProgress and SyncStateInfo carry no DataContract, so WCF serializes them by their public
    /// read/write properties, using the implicit parameterless constructor.
    /// </summary>
    public class SyncProgress
    {
        public string Register { get; set; }

        public int Position { get; set; }

        public int Count { get; set; }
    }

    public class SyncStateInfo
    {
        public SyncState State { get; set; }

        public int ClientNo { get; set; }

        public int ClientYear { get; set; }

        public string UserDomainName { get; set; }

        public string UserName { get; set; }

        public string SyncTrayBgImagePath { get; set; }

        public string SyncTrayWinCaption { get; set; }
    }
}
