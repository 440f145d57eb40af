/*
 * Loads a sync setting and runs one stored procedure per register, reporting through events.
 * SyncSettingProvider.CreateManager reads the setting row by ID and turns its comma-separated
 * register list into a SyncManager. If the read fails or the row is missing, it wraps that in
 * ErrorCreatingManagerException instead. SyncEverything walks the registers in order. It raises
 * Progress before each call and StatusChanged after it, plus Message and an optional MSLog entry
 * when a call fails, and a failure does not stop the registers that follow. State is set to
 * Running before the loop and back to Stopped after it, and each change raises StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync
{
    public interface ISyncSettingProvider
    {
        ISyncManager CreateManager();
    }

    public interface ISyncManager
    {
        SyncState State { get; }

        int ClientNo { get; }

        int ClientYear { get; }

        string SyncTrayBgImagePath { get; }

        string SyncTrayWinCaption { get; }

        IUniClientConnection Connection { get; }

        MSLog MSLog { get; set; }

        event EventHandler StateChanged;

        event EventHandler<SyncStatusEventArgs> StatusChanged;

        event EventHandler<SyncProgressEventArgs> Progress;

        event EventHandler<SyncMessageEventArgs> Message;

        SyncResult SyncEverything();
    }

    /// <summary>
    /// The inner exception holds the query error when the read failed, and is null when the row was
    /// simply not found.
    /// </summary>
    public class ErrorCreatingManagerException : Exception
    {
        public ErrorCreatingManagerException(int id, Exception inner)
            : base(string.Format("Cannot create a sync manager for sync setting {0}.", id), inner)
        {
        }
    }

    public class SyncStatusEventArgs : EventArgs
    {
        public string Change { get; private set; }

        public SyncStatus SyncStatus { get; private set; }

        public SyncStatusEventArgs(string change, SyncStatus syncStatus)
        {
            this.Change = change;
            this.SyncStatus = syncStatus;
        }
    }

    public class SyncProgressEventArgs : EventArgs
    {
        public SyncProgress Progress { get; private set; }

        public SyncProgressEventArgs(SyncProgress progress)
        {
            this.Progress = progress;
        }
    }

    public class SyncMessageEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public SyncMessageEventArgs(string message)
        {
            this.Message = message;
        }
    }

    public enum SyncHandlerStatus
    {
        Succeeded, Failed
    }

    public class SyncHandlerResult
    {
        public SyncHandlerStatus Status { get; set; }
    }

    public class SyncResult
    {
        public IDictionary<string, SyncHandlerResult> RegisterResults { get; private set; }

        public SyncResult()
        {
            this.RegisterResults = new Dictionary<string, SyncHandlerResult>();
        }
    }

    public class SyncSettingProvider : ISyncSettingProvider
    {
        private int ID;

        private IUniClientConnection Connection;

        public SyncSettingProvider(int id, IUniClientConnection connection)
        {
            this.ID = id;
            this.Connection = connection;
        }

        public ISyncManager CreateManager()
        {
            DataTable table;
            try
            {
                // The ID is bound as @p0 by the connection, not pasted into the SQL text.
                table = this.Connection.GetTable("SELECT Registers, TrayBgImagePath, TrayWinCaption FROM t..SyncSettings WHERE ID = @p0", this.ID);
            }
            catch (Exception e)
            {
                throw new ErrorCreatingManagerException(this.ID, e);
            }
            // No row means no such setting; if several rows come back, only the first is used.
            if (table.Rows.Count < 1)
            {
                throw new ErrorCreatingManagerException(this.ID, null);
            }
            DataRow row = table.Rows[0];
            // ToString on a DBNull column gives an empty string, so a null Registers value yields
            // a manager with no registers, whose SyncEverything only toggles the state.
            return new SyncManager(this.Connection, row["Registers"].ToString(), row["TrayBgImagePath"].ToString(), row["TrayWinCaption"].ToString());
        }
    }

    public class SyncManager : ISyncManager
    {
        public SyncState State { get; private set; }

        public int ClientNo { get; private set; }

        public int ClientYear { get; private set; }

        public string SyncTrayBgImagePath { get; private set; }

        public string SyncTrayWinCaption { get; private set; }

        public IUniClientConnection Connection { get; private set; }

        public MSLog MSLog { get; set; }

        public event EventHandler StateChanged;

        public event EventHandler<SyncStatusEventArgs> StatusChanged;

        public event EventHandler<SyncProgressEventArgs> Progress;

        public event EventHandler<SyncMessageEventArgs> Message;

        private string[] Registers;

        public SyncManager(IUniClientConnection connection, string registers, string syncTrayBgImagePath, string syncTrayWinCaption)
        {
            // US is dynamic, so GetProp is resolved at run time and the session object must offer
            // GetProp(string, object).
            dynamic u = connection.US;
            this.Connection = connection;
            // Empty entries are dropped but spaces are kept: "Customers, Orders,Stock" gives
            // "Customers", " Orders", "Stock". Each name is trimmed only when SyncEverything uses
            // it.
            this.Registers = registers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            this.SyncTrayBgImagePath = syncTrayBgImagePath;
            this.SyncTrayWinCaption = syncTrayWinCaption;
            // The value falls back to -1 when the property is absent. To<int> converts it, so a
            // session returning the string "2026" gives 2026.
            this.ClientNo = ((object)u.GetProp("client_number", -1)).To<int>();
            this.ClientYear = ((object)u.GetProp("client_year", -1)).To<int>();
            this.State = SyncState.Stopped;
        }

        public SyncResult SyncEverything()
        {
            SyncResult result = new SyncResult();
            this.SetState(SyncState.Running);
            for (int i = 0; i < this.Registers.Length; i++)
            {
                string register = this.Registers[i].Trim();
                // Position is 1-based, so the second of three registers reports 2 of 3.
                this.Progress?.Invoke(this, new SyncProgressEventArgs(new SyncProgress { Register = register, Position = i + 1, Count = this.Registers.Length }));
                SyncHandlerStatus status = SyncHandlerStatus.Succeeded;
                try
                {
                    // The register name goes inside brackets with any "]" doubled, and the client
                    // number and year are bound as @p0 and @p1.
                    this.Connection.Execute("EXEC t..[" + register.Replace("]", "]]") + "] @p0, @p1", this.ClientNo, this.ClientYear);
                }
                catch (Exception e)
                {
                    // Any exception marks only this register as Failed and the loop goes on.
                    // Message is raised before the log write, and a null MSLog skips the logging.
                    status = SyncHandlerStatus.Failed;
                    string line = string.Format("Register {0} failed: {1}", register, e.Message);
                    this.Message?.Invoke(this, new SyncMessageEventArgs(line));
                    this.MSLog?.Write("ERROR", line);
                }
                // Results are keyed by the trimmed name, so a register listed twice keeps only its
                // last result.
                result.RegisterResults[register] = new SyncHandlerResult { Status = status };
                // State is still Running here. Text is the enum name, "Succeeded" or "Failed", and
                // Done counts registers attempted, not registers that succeeded.
                this.StatusChanged?.Invoke(this, new SyncStatusEventArgs(register, new SyncStatus(this.State, i + 1, this.Registers.Length, status.ToString())));
            }
            this.SetState(SyncState.Stopped);
            return result;
        }

        /// <summary>
        /// The state is assigned before the event is raised, so handlers that read State see the
        /// new value.
        /// </summary>
        private void SetState(SyncState state)
        {
            this.State = state;
            this.StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
