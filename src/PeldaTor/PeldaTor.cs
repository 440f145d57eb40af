/*
 * Runs a Windows service, or a console process when started interactively, that works through a
 * queue of sync jobs and exposes IFennotorSyncControl over a WCF named pipe. Pipe clients call
 * StartSync to queue one job per enabled sync setting. The loop in Run dequeues each job, creates
 * an ISyncManager from it and calls SyncEverything, putting the job back at the tail if any
 * register failed. The current manager's events are kept as the last status and progress and
 * forwarded to subscribed clients. Main chooses install, uninstall, console or service mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Fennotor.Sync;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Mono.Options;
using System.Data.OleDb;
using System.IO.Pipes;
using System.Text;
using System.Diagnostics.Eventing;

namespace PeldaTor
{
    /// <summary>
    /// InstanceContextMode.Single is what lets Run hand this object to ServiceHost as the
    /// singleton, so every pipe client shares one queue and one set of events; Reentrant lets the
    /// service call back to clients during an operation.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public class PeldaTor : ServiceBase, IFennotorSyncControl
    {
        public const string SERVICENAME = "FennotorMobileWorkerService";
        public const string DISPLAYNAME = "Fennotor Mobile Worker Service";

        /// <summary>
        /// Subscriber lists for the four event kinds; SubscribeEvents adds a client's callback
        /// methods to all four and the On* transmitters fire them.
        /// </summary>
        private event Action<SyncStateInfo> StateChangedEvent;

        private event Action<SyncStatusChange> StatusChangedEvent;

        private event Action<SyncProgress> ProgressEvent;

        private event Action<String> MessageEvent;

        /// <summary>
        /// Created in the constructor and started only by OnStart; in console mode Main calls Run
        /// directly on its own thread instead.
        /// </summary>
        private Thread WorkerThread;

        /// <summary>
        /// Guards Run against a second concurrent start: set on entry and cleared only when the
        /// loop exits.
        /// </summary>
        private bool Running;

        /// <summary>
        /// Set by OnStop and read at the top of each pass of the loop in Run, so stopping waits for
        /// the current sleep or sync to finish.
        /// </summary>
        private bool Stopping;

        private bool Paused;

        /// <summary>
        /// Pending jobs, filled by StartSync on pipe threads and drained by Run; every Enqueue and
        /// Dequeue locks this object.
        /// </summary>
        private Queue<QueuedSync> SyncQueue;

        /// <summary>
        /// Manager of the job now running or last run; replaced per job and read by OnStateChanged
        /// to build the state sent to clients.
        /// </summary>
        private ISyncManager SyncManager;

        /// <summary>
        /// Returned as-is by GetSyncStatus and GetSyncProgress; the constructor gives a Stopped
        /// status with zero counts and an empty progress so callers get a value before any sync
        /// runs.
        /// </summary>
        private SyncStatus LastStatus;
        
        private SyncProgress LastProgress;

        private System.ComponentModel.IContainer components;

        public PeldaTor()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which sets the name to Service1; this line
            // overwrites it with the installed service name.
            this.ServiceName = PeldaTor.SERVICENAME;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;
            this.Running = false;
            this.Stopping = false;
            this.Paused = false;
            this.SyncQueue = new Queue<QueuedSync>();
            this.LastStatus = new SyncStatus(SyncState.Stopped, 0, 0, "");
            this.LastProgress = new SyncProgress();
            this.WorkerThread = new Thread(this.Run);
        }

        /// <summary>
        /// Keeps the latest progress for GetSyncProgress before forwarding it to subscribers.
        /// </summary>
        void SyncManager_Progress(object sender, SyncProgressEventArgs e)
        {
            SyncProgress p = e.Progress;
            LastProgress = p;
            OnProgress(p);
        }

        void SyncManager_StatusChanged(object sender, SyncStatusEventArgs e)
        {
            OnStatusChanged(new SyncStatusChange(e.Change, e.SyncStatus));
        }

        void SyncManager_StateChanged(object sender, EventArgs e)
        {
            OnStateChanged();
        }


        // Service control methods

        protected override void OnStart(string[] args)
        {
            WorkerThread.Start();
        }

        protected override void OnStop()
        {
            this.Stopping = true;
        }

        protected override void OnPause()
        {
            // Pauses only between jobs: a sync already inside SyncEverything runs on, and the loop
            // checks this flag before each dequeue.
            this.Paused = true;
        }

        protected override void OnContinue()
        {
            this.Paused = false;
        }


        // Event transmitters

        private void OnStateChanged()
        {
            if (this.StateChangedEvent != null)
            {
                // GetInvocationList returns a copy, so removing a handler inside the loop does not
                // disturb the iteration.
                var invList = this.StateChangedEvent.GetInvocationList().Cast<Action<SyncStateInfo>>();
                foreach (var handler in invList)
                {
                    try
                    {
                        handler(new SyncStateInfo
                        {
                            State = this.SyncManager.State,
                            ClientNo = this.SyncManager.ClientNo,
                            ClientYear = this.SyncManager.ClientYear,
                            UserDomainName = Environment.UserDomainName,
                            UserName = Environment.UserName,
                            SyncTrayBgImagePath = this.SyncManager.SyncTrayBgImagePath,
                            SyncTrayWinCaption = this.SyncManager.SyncTrayWinCaption
                        });
                    }
                    catch
                    {
                        // A handler that throws, for example the callback of a client whose pipe
                        // has closed, is unsubscribed so later events skip it; the remaining
                        // handlers still run.
                        this.StateChangedEvent -= handler;
                    }
                }
            }
        }

        private void OnStatusChanged(SyncStatusChange statusChange)
        {
            // Recorded before any handler runs, so GetSyncStatus reflects the change even when
            // nobody is subscribed.
            this.LastStatus = statusChange.Status;
            if (this.StatusChangedEvent != null)
            {
                var invList = this.StatusChangedEvent.GetInvocationList().Cast<Action<SyncStatusChange>>();
                foreach (var handler in invList)
                {
                    try
                    {
                        handler(statusChange);
                    }
                    catch
                    {
                        this.StatusChangedEvent -= handler;
                    }
                }
            }
        }

        private void OnProgress(SyncProgress progress)
        {
            if (this.ProgressEvent != null)
            {
                var invList = this.ProgressEvent.GetInvocationList().Cast<Action<SyncProgress>>();
                foreach (var handler in invList)
                {
                    try
                    {
                        handler(progress);
                    }
                    catch
                    {
                        this.ProgressEvent -= handler;
                    }
                }
            }
        }

        private void OnMessage(String message)
        {
            if (this.MessageEvent != null)
            {
                var invList = this.MessageEvent.GetInvocationList().Cast<Action<String>>();
                foreach (var handler in invList)
                {
                    try
                    {
                        handler(message);
                    }
                    catch
                    {
                        this.MessageEvent -= handler;
                    }
                }
            }
        }

        public void Run()
        {
            if (Running)
            {
                return;
            }
            this.Running = true;
            // Flags are reset on entry, so a stop or pause requested before the loop started is
            // discarded.
            this.Stopping = false;
            this.Paused = false;
            String address;
            if (Environment.UserInteractive)
            {
                // You can only create named pipes on the current user session for IPC
                // so generate a unique name based on the username and session id
                address = String.Format("net.pipe://localhost/FennotorSyncControl_{0}_{1}", Environment.UserName, Process.GetCurrentProcess().SessionId);
            }
            else
            {
                address = "net.pipe://localhost/FennotorSyncControl";
            }
            ServiceHost host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IFennotorSyncControl), new NetNamedPipeBinding(), address);
            // The pipe is open before the loop starts, so clients can queue jobs and subscribe
            // while the worker is idle.
            host.Open();
            try
            {
                // Any failure writing to the event log is ignored so it cannot stop the worker.
                EventLog.WriteEntry("Started.");
            }
            catch
            {
            }
            while (!this.Stopping)
            {
                // The Count check runs without the lock; since only this loop dequeues, a nonzero
                // count still holds when the lock is taken below.
                if (this.Paused || this.SyncQueue.Count < 1)
                {
                    //sleeps 2 seconds while paused or if there are no sync tasks
                    Thread.Sleep(2000);
                    continue;
                }
                // pulls one sync task from SyncQueue
                QueuedSync qItem;
                lock (this.SyncQueue)
                {
                    qItem = this.SyncQueue.Dequeue();
                }
                ISyncSettingProvider sp = qItem.SyncSettingProvider;
                ISyncManager sm;
                try
                {
                    // Only ErrorCreatingManagerException is caught here; the job is dropped, not
                    // requeued, and a message goes to subscribers.
                    sm = sp.CreateManager();
                }
                catch (ErrorCreatingManagerException e)
                {
                    this.OnMessage(string.Format("Error creating manager instance: {0}\nSkipping job.", e));
                    continue;
                }
                sm.MSLog = new MSLog(sm.Connection, 1000, "1.0");

                try
                {
                    if (sm != null)
                    {
                        this.SyncManager = sm;
                        // The service's handlers are attached to each new manager, so events from
                        // the running job reach subscribers through the On* methods.
                        this.SyncManager.StateChanged += new EventHandler(SyncManager_StateChanged);
                        this.SyncManager.StatusChanged += new EventHandler<SyncStatusEventArgs>(SyncManager_StatusChanged);
                        this.SyncManager.Progress += new EventHandler<SyncProgressEventArgs>(SyncManager_Progress);
                        this.SyncManager.Message += new EventHandler<SyncMessageEventArgs>(SyncManager_Message);
                        SyncResult r = this.SyncManager.SyncEverything();
                        bool syncFailed = false;
                        // A job is requeued at the tail when any register result reports Failed,
                        // while a null result or null RegisterResults counts as done; with three
                        // registers of which one failed, the job runs again after the other queued
                        // jobs.
                        if (r != null && r.RegisterResults != null)
                        {
                            foreach (var kvp in r.RegisterResults)
                            {
                                if (kvp.Value.Status == SyncHandlerStatus.Failed)
                                {
                                    syncFailed = true;
                                }
                            }
                            if (syncFailed)
                            {
                                lock (this.SyncQueue)
                                {
                                    this.SyncQueue.Enqueue(qItem);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other error during the sync is reported to subscribers and the job is
                    // not requeued; the loop moves on.
                    this.OnMessage(string.Format("Sync attempt generated an error: {0}", ex));
                }
            }
            // Reached only after Stopping is set; the pipe closes, then the flags are cleared so
            // Run can be entered again.
            host.Close();
            try
            {
                EventLog.WriteEntry("Stopped.");
            }
            catch
            {
            }
            this.Running = false;
            this.Stopping = false;
            this.Paused = false;
        }

        void SyncManager_Message(object sender, SyncMessageEventArgs e)
        {
            OnMessage(e.Message);
        }


        // Control centre service implementation below:

        void IFennotorSyncControl.StopTheService()
        {
            // ServiceBase.Stop runs OnStop, which only sets Stopping; the worker loop then ends on
            // its next check.
            this.Stop();
        }

        void IFennotorSyncControl.StartSync(string connectionString, int uniUserId, int clientNo, int clientYear)
        {
            // Only the data source, User ID and Password are taken from the OLE DB connection
            // string; if reading either key throws, an empty string is used instead.
            OleDbConnectionStringBuilder oleConnBuilder = new OleDbConnectionStringBuilder(connectionString);
            // The COM class is created late-bound from its ProgID, so its members are called
            // through dynamic.
            dynamic con = Activator.CreateInstance(Type.GetTypeFromProgID("BComHelpLib.UsConn"));
            String user;
            String pass;
            try
            {
                user = oleConnBuilder["User ID"].ToString();
            } catch
            {
                user = "";
            }
            try
            {
                pass = oleConnBuilder["Password"].ToString();
            } catch
            {
                pass = "";
            }

            dynamic userContext = con.CreateUS_ByInfo(4, oleConnBuilder.DataSource, user, pass, 4, clientNo, clientYear, uniUserId, 0);
            IUniClientConnection ucc = ConnectionHelper.CreateUniClientConnectionFromUS(userContext);

            // Each enabled sync setting becomes its own job; with three enabled rows, three
            // QueuedSync items are added, all sharing the connection ucc.
            IList<int> syncSettingIDList = ucc.GetList<int>("SELECT ID FROM t..SyncSettings WHERE Enable <> 0");
            foreach (int ID in syncSettingIDList)
            {
                QueuedSync qs = new QueuedSync(new SyncSettingProvider(ID, ucc));
                // Locked per item because the worker loop may dequeue while this method is still
                // adding.
                lock (this.SyncQueue)
                {
                    this.SyncQueue.Enqueue(qs);
                }
            }
        }
        void IFennotorSyncControl.CancelSync()
        {
        }
        SyncStatus IFennotorSyncControl.GetSyncStatus()
        {
            return this.LastStatus;
        }

        void IFennotorSyncControl.SubscribeEvents()
        {
            // The callback channel belongs to the calling client, so each subscribing client adds
            // its own four methods, and calling twice adds them twice.
            var cb = OperationContext.Current.GetCallbackChannel<IFennotorSyncEvents>();
            this.StateChangedEvent += cb.StateChanged;
            this.StatusChangedEvent += cb.StatusChanged;
            this.ProgressEvent += cb.Progress;
            this.MessageEvent += cb.Message;
        }

        void IFennotorSyncControl.UnsubscribeEvents()
        {
            var cb = OperationContext.Current.GetCallbackChannel<IFennotorSyncEvents>();
            this.StateChangedEvent -= cb.StateChanged;
            this.StatusChangedEvent -= cb.StatusChanged;
            this.ProgressEvent -= cb.Progress;
            this.MessageEvent -= cb.Message;
        }

        SyncProgress IFennotorSyncControl.GetSyncProgress()
        {
            return LastProgress;
        }

        string IFennotorSyncControl.Ping(string data)
        {
            return data;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
    static class Program
    {
        internal enum RunMode
        {
            Normal, Install, Uninstall
        }
        private static void Main()
        {
            // Each switch's action overwrites mode, so if both appear the one parsed last wins;
            // with neither, the process runs normally.
            var mode = RunMode.Normal;
            var p = new OptionSet() {
                { "install",   (string x) => mode = RunMode.Install },
                { "uninstall", (string x) => mode = RunMode.Uninstall },
            };
            p.Parse(Environment.GetCommandLineArgs());

            if (mode != RunMode.Normal)
            {
                // The installer context gets the running executable's path so the registered
                // service points at this file.
                String assemblyPath = "/assemblypath="+Assembly.GetEntryAssembly().Location;
                switch (mode)
                {
                    default:
                        return;
                    case RunMode.Install:
                        using (var ti = new TransactedInstaller())
                        {
                            ti.Installers.Add(new PeldaTorInstaller());
                            ti.Context = new InstallContext(null, new String[] { assemblyPath });
                            ti.Install(new System.Collections.Hashtable());
                        }
                        break;
                    case RunMode.Uninstall:
                        using (var ti = new TransactedInstaller())
                        {
                            ti.Installers.Add(new PeldaTorInstaller());
                            ti.Context = new InstallContext(null, new String[] {assemblyPath});
                            ti.Uninstall(null);
                        }
                        break;
                }
                return;
            }

            if (Environment.UserInteractive)
            {
                // Running as console app (for testing purposes)
                Process[] processes = Process.GetProcessesByName("PeldaTor");
                // Another process named PeldaTor in the same session blocks this one, while
                // processes in other sessions do not; the current process is in the list itself,
                // so a count of one means no rival.
                bool instanceAllowed = true;
                int currentSessionId = Process.GetCurrentProcess().SessionId;
                if (processes.Length > 1)
                {
                    foreach (Process process in processes)
                    {
                        if (currentSessionId == process.SessionId && Process.GetCurrentProcess().Id != process.Id)
                            instanceAllowed = false;
                    }
                }
                if (instanceAllowed)
                {
                    PeldaTor svc = new PeldaTor();
                    try
                    {
                        svc.Run();
                    }
                    catch (Exception ex)
                    {
                        SysDebugLog("ERROR","PeldaTor start interrupted. Failed line: svc.Run();. Error details: " + ex.ToString());
                    }
                }
            }
            else
            {
                ServiceBase[] servicesToRun = new ServiceBase[] { new PeldaTor() };
                ServiceBase.Run(servicesToRun);
            }

        }

        private static void SysDebugLog(string MsgType, string Msg)
        {
            try
            {
                DateTime dt = DateTime.Now;
                DateTimeFormatInfo timeFormat = new DateTimeFormatInfo();
                DateTimeFormatInfo fileDateFormat = new DateTimeFormatInfo();
                // The "m" format specifier uses MonthDayPattern, so replacing that pattern makes
                // dt.ToString("m", ...) print a full date and time, or the date alone for the file
                // name.
                timeFormat.MonthDayPattern = "yyyy.MM.dd HH:mm:ss";
                fileDateFormat.MonthDayPattern = "yyyy_MM_dd";
                String strPAth = @"C:\Log";
                String LogFileName = strPAth+@"\" + "PeldaTor_" + dt.ToString("m", fileDateFormat) + ".log";
                
                // Nothing is written unless the C:\Log folder already exists; any error is
                // swallowed so logging never throws.
                if (Directory.Exists(strPAth))
                {
                    // Opening in Append mode creates the file when missing; it is closed at once
                    // and the StreamWriter then appends the line in ASCII.
                    FileStream aFile = new FileStream(LogFileName, FileMode.Append, FileAccess.Write, FileShare.Write);
                    aFile.Close();
                    StreamWriter sw = new StreamWriter(LogFileName, true, Encoding.ASCII);
                    string MsgToLog = dt.ToString("m", timeFormat) + " " + MsgType + " " + Msg + "\n";
                    sw.Write(MsgToLog);
                    sw.Close();
                }
            }
            catch
            {
            }
        }

    }

    /// <summary>
    /// Queue item holding the provider Run uses to create a manager; a job requeued after a failure
    /// is the same object, so it keeps its provider.
    /// </summary>
    public class QueuedSync
    {
        public ISyncSettingProvider SyncSettingProvider { get; protected set; }

        public QueuedSync(SyncSettingProvider settingProvider)
        {
            this.SyncSettingProvider = settingProvider;
        }

    }
}
