/*
 * Wraps one GdcAdapter as a process-wide singleton and turns its events into a single
 * ConnectionStatus value, raising ConnectionStatusChanged with null args after each change so
 * observers read the ConnectionStatus property. The expected sequence is OpenGdcDrv, then
 * SelectAdapter, whose result arrives through OnSelectAdapterCompleted, then Connect. Connect
 * either waits for the adapter to log in or reads two identifying strings through two chained
 * acyclic requests, first the CG request and then the serial-number request, and only the second
 * one sets Connected. Timer callbacks run on thread-pool threads and are posted back to the
 * SynchronizationContext captured at construction. CloseGdcDrv ends in Unstarted, while CloseFinal
 * ends in GdcDrvClosedFinal and raises CloseFinalCompleted.
 */
using System;
using System.Text;
using System.Threading;
using System.Timers;
using Jaldeto.BGdcComs;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Used for the connection of the PC to MFC400 via the GdcAdapter
    /// </summary>
    public class Coms : IDisposable
    {
        /// <summary>
        /// Raised only from GdcDrvClosed, and only when the status was GdcDrvClosingFinal, so it is
        /// the sole signal that CloseFinal has finished.
        /// </summary>
        public event EventHandler CloseFinalCompleted;
        public event EventHandler ConnectionStatusChanged;
        /// <summary>
        /// Subscriptions go straight to the adapter's own event, so external handlers also see the
        /// completions of the internal CG and serial-number requests.
        /// </summary>
        public event EventHandler<Jaldeto.BGdcComs.AcyclicRequestCompletedEventArgs> AcyclicRequestCompleted
        {
            add => gdcAdapter.AcyclicRequestCompleted += value;
            remove => gdcAdapter.AcyclicRequestCompleted -= value;
        }

        /// <summary>
        /// Created on the first call to Instance and then shared by every caller.
        /// </summary>
        private static Coms singleton;
        private Jaldeto.BGdcComs.GdcAdapter gdcAdapter;
        private ConnectionStatus connectionStatus;
        /// <summary>
        /// Taken from the thread that first calls Instance, so that call should come from the
        /// thread that is meant to receive the timeout status changes.
        /// </summary>
        private SynchronizationContext syncContext;
        /// <summary>
        /// Both timers have AutoReset false, so each Start arms exactly one Elapsed callback.
        /// </summary>
        private System.Timers.Timer timerLogIn;
        private System.Timers.Timer timerWarmStart;
        /// <summary>
        /// These are assigned only on a ResponseOK reply, so after a failed connect they still hold
        /// the values of the last successful read, or null if none succeeded.
        /// </summary>
        private string cgNumber;
        private string sensorSerialNo;

        public ConnectionStatus ConnectionStatus { get { return connectionStatus; } }
        public string CgNumber { get { return cgNumber; } }
        public string SensorSerialNo { get { return sensorSerialNo; } }
        public int AcyclicAttempts
        {
            get { return gdcAdapter.AcyclicAttempts; }
            set { gdcAdapter.AcyclicAttempts = value; }
        }
        public bool AcceptsToken
        {
            get { return gdcAdapter.AcceptsToken; }
            set { gdcAdapter.AcceptsToken = value; }
        }
        public Jaldeto.BGdcComs.GdcAdapter GdcAdapter { get => gdcAdapter; }

        /// <summary>
        /// Private so that instances are only created through Instance. Every adapter event is
        /// wired here once, for the lifetime of the object.
        /// </summary>
        private Coms()
        {
            gdcAdapter = new Jaldeto.BGdcComs.GdcAdapter();
            gdcAdapter.SelectAdapterCompleted += OnSelectAdapterCompleted;
            gdcAdapter.AdapterLoggedIn += OnAdapterLoggedIn;
            gdcAdapter.AdapterLoggedOut += OnAdapterLoggedOut;
            gdcAdapter.GdcDisconnected += OnGdcDisconnected;
            gdcAdapter.UsbDisconnected += OnUsbDisconnected;
            gdcAdapter.FirmwareLoading += OnFirmwareLoading;
            gdcAdapter.GdcDrvClosed += GdcDrvClosed;
            gdcAdapter.AcceptsToken = true;
            timerLogIn = new System.Timers.Timer();
            timerLogIn.AutoReset = false;
            timerLogIn.Elapsed += OnLogInTimeout;
            timerWarmStart = new System.Timers.Timer();
            timerWarmStart.AutoReset = false;
            timerWarmStart.Elapsed += OnWarmStartTimeout;
            // Captured last. The Post calls in the timeout handlers depend on this context.
            syncContext = System.Threading.SynchronizationContext.Current;
        }
        /// <summary>
        /// Dispose(false) does nothing, because all cleanup sits under the disposing branch.
        /// </summary>
        ~Coms() =>
            Dispose(false);

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (gdcAdapter != null)
                    gdcAdapter.CloseGdcDrv();
                if (timerWarmStart != null)
                    timerWarmStart.Close();
                if (timerLogIn != null)
                    timerLogIn.Close();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released the driver and the timers, so the finalizer is
            // not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Return a pointer to the singleton Coms object
        /// </summary>
        /// <returns></returns>
        public static Coms Instance()
        {
            // Later calls return the same object and do not construct it again.
            if (singleton == null)
            {
                singleton = new Coms();
            }
            return singleton;
        }
        /// <summary>
        /// Open GdcDrv, if open was successful notify observers
        /// </summary>
        public void OpenGdcDrv()
        {
            // Each of the three outcomes sets a status and notifies observers. Any other exception
            // leaves the method without a notification.
            try
            {
                gdcAdapter.OpenGdcDrv();
                connectionStatus = ConnectionStatus.GdcDrvReady;
            }
            catch (System.UnauthorizedAccessException)
            {
                connectionStatus = ConnectionStatus.AdapterUnavailable;
            }
            catch (Jaldeto.BGdcComs.IncompatibleGdcDrvException)
            {
                connectionStatus = ConnectionStatus.GdcDrvIncompatible;
            }
            if (ConnectionStatusChanged != null)
                ConnectionStatusChanged(this, null);
        }
        /// <summary>
        /// Select the adapter used for the connection to MFC400, if selection was successful notify observers
        /// </summary>
        public void SelectAdapter()
        {
            Jaldeto.BGdcComs.AdapterInfoStruct[] infos = gdcAdapter.GetAdapterInfos();
            // With at least one adapter listed, the first one is used, and the outcome arrives
            // later through SelectAdapterCompleted. With an empty list, observers are told
            // AdapterNotPresent at once.
            if (infos.Length > 0)
            {
                gdcAdapter.SelectAdapter(1, infos[0].type, infos[0].usbNo);
            }
            else
            {
                connectionStatus = ConnectionStatus.AdapterNotPresent;
                if (ConnectionStatusChanged != null)
                {
                    ConnectionStatusChanged(this, null);
                }
            }
        }
        /// <summary>
        /// Connect to MFC400
        /// </summary>
        public void Connect()
        {
            // If the adapter is not yet logged in, the method only arms the timer, and
            // OnAdapterLoggedIn continues the connect when login arrives.
            if (!gdcAdapter.IsAdapterLoggedIn)
            {
                connectionStatus = ConnectionStatus.WaitLogIn;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
                // 6000 ms gives the login 6 seconds. If the timer fires while the status is still
                // WaitLogIn, the status becomes GdcDisconnected.
                timerLogIn.Interval = 6000;
                timerLogIn.Start();
            }
            else
            {
                connectionStatus = ConnectionStatus.Connecting;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
                SendCgRequest();
            }
        }
        /// <summary>
        /// First step of identification. Its reply handler stores cgNumber and then starts
        /// SendSerialNoRequest.
        /// </summary>
        private void SendCgRequest()
        {
            Jaldeto.BGdcComs.AcyclicTelegram request = new Jaldeto.BGdcComs.AcyclicTelegram();
            request.ControlByte = 0xC0;
            request.SubNumber = 0x1D;
            request.ObjectNumber = 0x7F06;
            // This is written to the shared adapter, so it also overrides any value set through
            // the AcyclicAttempts property for later requests.
            gdcAdapter.AcyclicAttempts = 3;
            // Removed again in the completion handler, which only acts while the state is
            // Connecting; handlers left by a connect that ended in another state go first.
            gdcAdapter.AcyclicRequestCompleted -= OnSerialNoRequestCompleted;
            gdcAdapter.AcyclicRequestCompleted -= OnCgRequestCompleted;
            // Removing before adding means that repeated connects leave a single CG handler and no
            // stale serial handler behind.
            gdcAdapter.AcyclicRequestCompleted += OnCgRequestCompleted;
            gdcAdapter.SendAcyclicRequest(request);
        }
        private void SendSerialNoRequest()
        {
            Jaldeto.BGdcComs.AcyclicTelegram request = new Jaldeto.BGdcComs.AcyclicTelegram();
            request.ControlByte = 0xC0;
            request.SubNumber = 0x21;
            request.ObjectNumber = 0x7F02;
            gdcAdapter.AcyclicAttempts = 3;
            // Added without first removing an old copy. Leftover serial handlers are cleared by
            // the next SendCgRequest.
            gdcAdapter.AcyclicRequestCompleted += OnSerialNoRequestCompleted;
            gdcAdapter.SendAcyclicRequest(request);
        }
        /// <summary>
        /// Close GdcDrv, when close is finished he check the status to check if close was normal or final.
        /// When the close is forced already gdcAdapter is closed so no additional close needed.
        /// </summary>
        public void CloseGdcDrv()
        {
            // Set before closing so that GdcDrvClosed, whenever it fires, finds GdcDrvClosing and
            // moves the status to Unstarted.
            connectionStatus = ConnectionStatus.GdcDrvClosing;
            gdcAdapter.CloseGdcDrv();
            if (ConnectionStatusChanged != null)
                ConnectionStatusChanged(this, null);
        }
        /// <summary>
        /// Forced close GdcDrv, without notifing observers
        /// </summary>
        public void CloseFinal()
        {
            // Mute observers for status change
            ConnectionStatusChanged = null;
            // If a normal close is already pending, changing the status is enough to turn its
            // GdcDrvClosed into the final one. Otherwise this method starts the close itself.
            if (this.connectionStatus == ConnectionStatus.GdcDrvClosing)
                connectionStatus = ConnectionStatus.GdcDrvClosingFinal;
            else
            {
                connectionStatus = ConnectionStatus.GdcDrvClosingFinal;
                gdcAdapter.CloseGdcDrv();
            }
        }
        public void StopRec()
        {
            gdcAdapter.StopReceive();
        }
        /// <summary>
        /// Warm Start the MFC400, start timer used to check warmstart result
        /// </summary>
        /// <param name="timeoutMs"></param>
        public void WarmStart(double timeoutMs)
        {
            // The status is set and the timer armed before the command goes out, so a login that
            // arrives during the restart completes the wait early.
            connectionStatus = ConnectionStatus.WarmStarting;
            timerWarmStart.Interval = timeoutMs;
            timerWarmStart.Start();
            gdcAdapter.WarmStart();
        }
        /// <summary>
        /// Awaiting warm start after manual power reset
        /// </summary>
        /// <param name="waitTime"></param>
        public void WaitForWarmStart(double waitTime)
        {
            // Sends no command. It only waits for a login, or for the timeout, which then checks
            // whether the adapter is logged in.
            connectionStatus = ConnectionStatus.WarmStarting;
            timerWarmStart.Interval = waitTime;
            timerWarmStart.Start();
        }
        /// <summary>
        /// Send an acyclic request to the MFC400
        /// </summary>
        /// <param name="request"></param>
        public void SendAcyclicRequest(Jaldeto.BGdcComs.AcyclicTelegram request)
        {
            // Uses whatever AcyclicAttempts value is current. The reply is delivered through
            // AcyclicRequestCompleted.
            gdcAdapter.SendAcyclicRequest(request);
        }
        /// <summary>
        /// Report warm start completion, communication with MFC400 was re-established
        /// </summary>
        private void NotifyWarmStartCompleted()
        {
            // Stopping the timer keeps a later timeout from firing. Such a timeout would be
            // ignored anyway, because the status has left WarmStarting.
            timerWarmStart.Stop();
            connectionStatus = ConnectionStatus.Connected;
            if (ConnectionStatusChanged != null)
                ConnectionStatusChanged(this, null);
        }
        /// <summary>
        /// Timeout when the login wait limit is exceeded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLogInTimeout(object sender, ElapsedEventArgs e)
        {
            object[] args = { sender, e };
            // Posting moves the status change and the event onto the captured context.
            // OnLogInTimeoutSync does not read args.
            syncContext.Post(OnLogInTimeoutSync, args);
        }
        private void OnLogInTimeoutSync(object args)
        {
            // This does nothing if a login already moved the status to Connecting before the timer
            // fired.
            if (connectionStatus == ConnectionStatus.WaitLogIn)
            {
                connectionStatus = ConnectionStatus.GdcDisconnected;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
            }
        }
        private void OnWarmStartTimeout(object sender, ElapsedEventArgs e)
        {
            syncContext.Post(OnWarmStartTimeoutSync, null);
        }
        private void OnWarmStartTimeoutSync(object args)
        {
            // At the end of the wait, a logged-in adapter counts as a successful warm start, and
            // any other state counts as a disconnect.
            if (connectionStatus == ConnectionStatus.WarmStarting)
            {
                // Warm start from tool
                if (gdcAdapter.IsAdapterLoggedIn)
                    NotifyWarmStartCompleted();
                // Warm start manual by user, wait limit exceeded
                else
                {
                    connectionStatus = ConnectionStatus.GdcDisconnected;
                    if (ConnectionStatusChanged != null)
                        ConnectionStatusChanged(this, null);
                }
            }
        }
        private void OnAdapterLoggedIn(object sender, EventArgs e)
        {
            // Login is the normal way both WarmStart and the login wait of Connect end before
            // their timers expire.
            if (connectionStatus == ConnectionStatus.WarmStarting)
            {
                NotifyWarmStartCompleted();
            }
            else if (connectionStatus == ConnectionStatus.WaitLogIn)
            {
                connectionStatus = ConnectionStatus.Connecting;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
                SendCgRequest();
            }
        }
        private void OnAdapterLoggedOut(object sender, EventArgs e)
        {
            // A logout during a warm start is ignored so that the restart does not end the wait.
            // Repeating GdcDisconnected is also skipped, to avoid duplicate notifications.
            if (connectionStatus != ConnectionStatus.WarmStarting && this.ConnectionStatus != ConnectionStatus.GdcDisconnected)
            {
                connectionStatus = ConnectionStatus.GdcDisconnected;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
            }
        }
        private void OnGdcDisconnected(object sender, EventArgs e)
        {
            // This also skips WaitLogIn, leaving the login timer to decide the outcome.
            if (connectionStatus != ConnectionStatus.WaitLogIn && connectionStatus != ConnectionStatus.WarmStarting && this.ConnectionStatus != ConnectionStatus.GdcDisconnected)
            {
                connectionStatus = ConnectionStatus.GdcDisconnected;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
            }
        }
        private void OnUsbDisconnected(object sender, EventArgs e)
        {
            // Notifies only on entering UsbDisconnected, so repeated events are silent.
            if (this.ConnectionStatus != ConnectionStatus.UsbDisconnected)
            {
                connectionStatus = ConnectionStatus.UsbDisconnected;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
            }
        }
        private void OnFirmwareLoading(object sender, EventArgs e)
        {
            // Same deduplication as above, for Loading.
            if (this.ConnectionStatus != ConnectionStatus.Loading)
            {
                connectionStatus = ConnectionStatus.Loading;
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
            }
        }
        private void OnSelectAdapterCompleted(object sender, SelectAdapterCompletedEventArgs e)
        {
            switch (e.Result)
            {
                case SelectAdapterResult.Successful:
                    {
                        connectionStatus = ConnectionStatus.AdapterSelected;
                        if (ConnectionStatusChanged != null)
                            ConnectionStatusChanged(this, null);
                        break;
                    }
                case SelectAdapterResult.AdapterLocked:
                    {
                        connectionStatus = ConnectionStatus.AdapterUnavailable;
                        if (ConnectionStatusChanged != null)
                            ConnectionStatusChanged(this, null);
                        break;
                    }
                // Every result other than Successful or AdapterLocked is reported as
                // UsbDisconnected.
                default:
                    {
                        connectionStatus = ConnectionStatus.UsbDisconnected;
                        if (ConnectionStatusChanged != null)
                            ConnectionStatusChanged(this, null);
                        break;
                    }
            }
        }
        public void GdcDrvClosed(object sender, EventArgs e)
        {   
            // A close event in any other state, such as one not started through this class,
            // changes nothing.
            switch (this.ConnectionStatus)
            {
                case ConnectionStatus.GdcDrvClosing:
                    connectionStatus = ConnectionStatus.Unstarted;
                    if (ConnectionStatusChanged != null)
                        ConnectionStatusChanged(this, null);
                    break;
                case ConnectionStatus.GdcDrvClosingFinal:
                    connectionStatus = ConnectionStatus.GdcDrvClosedFinal;
                    if (CloseFinalCompleted != null)
                        CloseFinalCompleted(this, null);
                    break;
                default:
                    break;
            }
        }
        private void OnCgRequestCompleted(object sender, Jaldeto.BGdcComs.AcyclicRequestCompletedEventArgs e)
        {
            // Responses arriving in any other state are ignored and the handler stays subscribed
            // until the next connect removes it.
            if (connectionStatus == ConnectionStatus.Connecting)
            {
                gdcAdapter.AcyclicRequestCompleted -= OnCgRequestCompleted;

                // On success the status stays Connecting while the serial request runs, so
                // observers get a second Connecting notification.
                if (e.Result == AcyclicRequestResult.ResponseOK)
                {
                    Jaldeto.BGdcComs.AcyclicTelegram response = new AcyclicTelegram();
                    gdcAdapter.ReadAcyclicResponse(response);
                    // NUL padding becomes spaces, as in the serial number.
                    cgNumber = Encoding.ASCII.GetString(response.Data).Replace('\0', ' ');
                    SendSerialNoRequest();
                }
                else
                {
                    // A failed CG read ends the connect here, and no serial request is sent.
                    connectionStatus = ConnectionStatus.GdcDisconnected;
                }
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
            }
        }
        private void OnSerialNoRequestCompleted(object sender, Jaldeto.BGdcComs.AcyclicRequestCompletedEventArgs e)
        {
            if (connectionStatus == ConnectionStatus.Connecting)
            {
                gdcAdapter.AcyclicRequestCompleted -= OnSerialNoRequestCompleted;

                if (e.Result == AcyclicRequestResult.ResponseOK)
                {
                    Jaldeto.BGdcComs.AcyclicTelegram response = new AcyclicTelegram();
                    gdcAdapter.ReadAcyclicResponse(response);
                    sensorSerialNo = Encoding.ASCII.GetString(response.Data).Replace('\0', ' ');
                    // Connected is reached only after both reads have succeeded in turn.
                    connectionStatus = ConnectionStatus.Connected;
                }
                else
                {
                    connectionStatus = ConnectionStatus.GdcDisconnected;
                }
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, null);
            }
        }
    }
}
