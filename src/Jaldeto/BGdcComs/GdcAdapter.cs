/*
 * Wraps the native BasicGDC driver for a single adapter on driver thread index 0 and turns the
 * driver's callbacks into .NET events. Commands call NativeMethods directly. Driver events,
 * monitor batches and acyclic responses arrive on driver threads and are posted to the
 * SynchronizationContext captured at construction or in OpenGdcDrv, so subscribers run on that
 * context. SelectAdapter depends on an earlier GetAdapterInfos, and SendAcyclicRequest depends on
 * the login that a driver event reports. Two single-shot timers turn missing driver events into
 * AdapterMissing or ResponseTimeOut results, and isGdcDrvClosing makes the three driver callbacks
 * return early during shutdown.
 */
using System;
using System.Threading;
using System.Text;
using System.Timers;
using Jaldeto.BasicGDC;

namespace Jaldeto.BGdcComs
{
    public sealed class GdcAdapter
    {
        /// <summary>
        /// Driver thread index passed to every per-adapter native call in this class.
        /// </summary>
        private const int THREAD_I = 0;

        //adapter
        private System.Timers.Timer selectAdapterTimer = new System.Timers.Timer(15000);
        /// <summary>
        /// Replaced by each GetAdapterInfos call; SelectAdapter indexes into it, so a scan must
        /// come first.
        /// </summary>
        private AdapterInfoStruct[] adapterInfoList;
        /// <summary>
        /// Stored on the sync context just before AcyclicRequestCompleted is raised;
        /// ReadAcyclicResponse copies from it.
        /// </summary>
        private AcyclicResponse lastAcyclicResponse;
        private AdapterInfoStruct selectedAdapterInfo;
        private string bGdcVersion;
        private string adapterFirmwareVersion;
        private bool isFirmwareLoaded;
        private bool isGdcConnected;
        private bool acceptsToken;
        private bool isAdapterLoggedIn;
        private bool isUsbConnected;
        private bool isGdcDrvClosing;
        private bool isGdcDrvOpen;
        private int acyclicAttempts;
        /// <summary>
        /// Hex port of the selected adapter; set to -1 when the driver closes.
        /// </summary>
        private int hexSwitch;
        /// <summary>
        /// True from a successful SelectAdapter call until a firmware-ready event, a selection
        /// error event or the selection timer settles it. Each of these checks and clears it first,
        /// so any path that comes later finds it false and reports nothing.
        /// </summary>
        private bool selectingAdapter;
        /// <summary>
        /// Set when a request is sent or when a delayed response re-arms the timer. Whichever of
        /// the response callback and the timeout clears it first decides the reported result.
        /// </summary>
        private bool waitingForAcyclicResponse;
        /// <summary>
        /// Reset by SendAcyclicRequest and set by a response that carries a delay; it is reported
        /// with the next completion.
        /// </summary>
        private bool isDelayedResponse;
        /// <summary>
        /// Every notification is posted here. If it is null at construction, OpenGdcDrv takes the
        /// context of its caller's thread instead.
        /// </summary>
        private SynchronizationContext syncContext;
        /// <summary>
        /// Set when the driver loads with the locking-disabled warning, then passed to
        /// BGDC_SelectAdapter.
        /// </summary>
        private bool adapterLockDisabled;
        private bool isGtsLoggingEnabled;

        //callback

        private CallbackGdcEvent callbackGdcEvent;
        /// <summary>
        /// The delegates are held in fields, so they stay reachable for as long as this object is
        /// while the native driver holds pointers to them.
        /// </summary>
        private CallbackMonitor callbackMonitor;
        private CallbackAcyclic callbackAcyclic;

        //timers

        private System.Timers.Timer acyclicTimoutTimer = new System.Timers.Timer();
        private AutoResetEvent resetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Milliseconds to wait for an acyclic response; a delayed response adds its delay to this
        /// value.
        /// </summary>
        private int acyclicResponseTimeout = 2000;
        /// <summary>
        /// Telegram count passed to the driver's index-based monitoring mode in StartReceive.
        /// </summary>
        private int telegramsReceivedThreshold = 100;

        #region EventHandlers

        public event EventHandler GdcDrvClosed;
        public event EventHandler<AcyclicRequestCompletedEventArgs> AcyclicRequestCompleted;
        public event EventHandler<SelectAdapterCompletedEventArgs> SelectAdapterCompleted;
        public event EventHandler<TelegramsReceivedEventArgs> TelegramsReceived;
        public event EventHandler FirmwareLoading;
        public event EventHandler GdcConnected;
        public event EventHandler GdcDisconnected;
        public event EventHandler AdapterLoggedIn;
        public event EventHandler AdapterLoggedOut;
        public event EventHandler UsbDisconnected;

        #endregion

        #region Properties

        public string AdapterFirmwareVersion
        {
            get { return adapterFirmwareVersion; }
        }

        public bool IsAdapterLoggedIn
        {
            get { return isAdapterLoggedIn; }
        }

        public string BasicGdcVersion
        {
            get { return bGdcVersion; }
        }

        public int HexSwitch
        {
            get { return hexSwitch; }
        }

        public bool IsFirmwareLoaded
        {
            get { return isFirmwareLoaded; }
        }

        // For telegrams received events...

        public int TelegramsReceivedThreshold
        {
            get { return telegramsReceivedThreshold; }
            set { telegramsReceivedThreshold = value; }
        }

        public bool AcceptsToken
        {
            get { return acceptsToken; }
            set
            {
                // Only a change of value reaches the driver. Turning it on while no adapter is
                // selected only stores the flag, and initialiseToken applies it once firmware is
                // ready. Turning it off is sent whenever the driver is not closing.
                if (!acceptsToken && value != false)
                {
                    acceptsToken = true;

                    if ((isUsbConnected && !isGdcDrvClosing))
                        NativeMethods.BGDC_SetToken(THREAD_I, 2, 3);
                }
                else if (acceptsToken && !value)
                {
                    acceptsToken = false;

                    if (!isGdcDrvClosing)
                        NativeMethods.BGDC_SetToken(THREAD_I, 31, 31);
                }
            }
        }

        public int AcyclicAttempts
        {
            get { return acyclicAttempts; }
            set
            {
                // An unchanged value returns before the range check. Otherwise 0 to 10 are
                // accepted, so 10 is stored and 11 throws, and the new value is forwarded to the
                // driver unless it is closing.
                if (acyclicAttempts != value)
                {
                    if (value > 10 || value < 0)
                        throw new ArgumentOutOfRangeException();

                    acyclicAttempts = value;

                    if (!isGdcDrvClosing)
                        NativeMethods.BGDC_SetAcyclicParameter(acyclicAttempts);
                }
            }
        }

        // States

        public bool IsGdcDrvOpen
        {
            get { return isGdcDrvOpen; }
        }

        public bool IsGdcDrvClosing
        {
            get { return isGdcDrvClosing; }
        }

        public bool IsGdcConnected
        {
            get { return isGdcConnected; }
        }

        public bool IsUsbConnected
        {
            get { return isUsbConnected; }
        }

        public int ResponseTimeout
        {
            get { return acyclicResponseTimeout; }
            set
            {
                // Zero or negative values throw. The value is read each time the acyclic timer is
                // started, so a change affects only requests sent later.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("ResponseTimeout cannot be less than or equal to zero.");
                else
                    acyclicResponseTimeout = value;
            }
        }

        public AdapterInfoStruct SelectedAdapterInfo
        {
            get { return selectedAdapterInfo; }
        }

        public bool IsGtsLoggingEnabled
        {
            get { return isGtsLoggingEnabled; }
            set { isGtsLoggingEnabled = value; }
        }
        
        #endregion

        public GdcAdapter()
        {
            // Null on threads that have no context; OpenGdcDrv retries the capture.
            syncContext = SynchronizationContext.Current;

            //callbacks

            callbackGdcEvent = new CallbackGdcEvent(onGdcEvent);
            callbackMonitor = new CallbackMonitor(onMonitor);
            callbackAcyclic = new CallbackAcyclic(onAcyclicResponse);

            //timers

            acyclicTimoutTimer.AutoReset = false;
            acyclicTimoutTimer.Elapsed += new ElapsedEventHandler(acyclicTimoutTimer_Elapsed);
            selectAdapterTimer.AutoReset = false;
            selectAdapterTimer.Elapsed += new ElapsedEventHandler(selectAdapterTimer_Elapsed);
        }

        

        //Timers------------------------------------------------------------------------

        private void selectAdapterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, while the check runs on the sync context. If a
            // firmware-ready or error event has already cleared selectingAdapter, this
            // AdapterMissing report is suppressed.
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                if (selectingAdapter)
                {
                    selectingAdapter = false;

                    notifySelectAdapterCompleted(SelectAdapterResult.AdapterMissing);
                }
            }), null);
        }

        private void acyclicTimoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                // If the response callback cleared the flag first, the timeout is dropped.
                // Otherwise ResponseTimeOut is reported with isDelayedResponse false.
                if (waitingForAcyclicResponse)
                {
                    waitingForAcyclicResponse = false;

                    notifyAcyclicRequestCompleted(AcyclicRequestResult.ResponseTimeOut, false);
                }
            }), null);
        }

        //Notifications-----------------------------------------------------------------

        private void notifyFirmwareLoading()
        {
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                if (FirmwareLoading != null)
                    FirmwareLoading(this, EventArgs.Empty);
            }), null);
        }

        private void notifySelectAdapterCompleted(SelectAdapterResult result)
        {
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                if (SelectAdapterCompleted != null)
                    SelectAdapterCompleted(this, new SelectAdapterCompletedEventArgs(result));
            }), null);
        }

        private void notifyUsbDisconnected()
        {
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                // isUsbConnected is cleared here on the context, and the event fires only on the
                // change from true to false, so repeated disconnect reports raise UsbDisconnected
                // once.
                if (isUsbConnected)
                {
                    isUsbConnected = false;

                    if (UsbDisconnected != null)
                        UsbDisconnected(this, EventArgs.Empty);
                }
                else
                    return;
            }), null);
        }

        private void notifyGdcConnected(bool connected)
        {
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                // The state is updated on the sync context, and an event fires only when the value
                // changes, so a repeated connect or disconnect raises nothing.
                if (isGdcConnected != connected)
                {
                    isGdcConnected = connected;

                    if (connected)
                    {
                        if (GdcConnected != null)
                            GdcConnected(this, EventArgs.Empty);
                    }
                    else
                    {
                        if (GdcDisconnected != null)
                            GdcDisconnected(this, EventArgs.Empty);
                    }
                }
            }), null);
        }

        private void notifyAdapterLoggedIn(bool loggedIn)
        {
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                // As with the connection state, only a change of login state raises
                // AdapterLoggedIn or AdapterLoggedOut.
                if (isAdapterLoggedIn != loggedIn)
                {
                    isAdapterLoggedIn = loggedIn;

                    if (loggedIn)
                    {
                        if (AdapterLoggedIn != null)
                            AdapterLoggedIn(this, EventArgs.Empty);
                    }
                    else
                    {
                        if (AdapterLoggedOut != null)
                            AdapterLoggedOut(this, EventArgs.Empty);
                    }
                }
            }), null);
        }

        private void notifyAcyclicRequestCompleted(AcyclicRequestResult result, bool isDelayedResponse)
        {
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                if (AcyclicRequestCompleted != null)
                    AcyclicRequestCompleted(this, new AcyclicRequestCompletedEventArgs(result, isDelayedResponse));
            }), null);
        }

        //Commands----------------------------------------------------------------------

        /// <summary>
        /// Loads the BasicGDC.dll along with required drivers.
        /// </summary>
        public void OpenGdcDrv()
        {
            // Notifications post to this context, so a context that was missing at construction is
            // taken from this call's thread.
            if (syncContext == null)
                syncContext = SynchronizationContext.Current;

            if (isGdcDrvClosing)
                throw new UnauthorizedAccessException("The underlying GDC driver is closing");

            try
            {
                GdcEventCode retcode;

                // Loads the driver with callbackGdcEvent as its event sink. A missing DLL or
                // export becomes IncompatibleGdcDrvException, and any code other than OK or the
                // locking-disabled warning throws before the open flags are set.
                retcode = NativeMethods.BGDC_DriverLoad(1, false, "", callbackGdcEvent, IntPtr.Zero);
                switch (retcode)
                {
                    case GdcEventCode.GDC_OK:
                        break;
                    case GdcEventCode.GDC_WARNING_ADAPTER_LOCKING_DISABLED:
                        adapterLockDisabled = true;
                        break;
                    default:
                        throw new ArgumentException("Failed to load GDC driver.");
                }
            }
            catch (DllNotFoundException)
            {
                throw new IncompatibleGdcDrvException();
            }
            catch (EntryPointNotFoundException)
            {
                throw new IncompatibleGdcDrvException();
            }

            isGdcDrvOpen = true;
            isGdcDrvClosing = false;

            // Pre-filled with seven characters, which sizes the buffer the native call writes the
            // version into.
            StringBuilder version = new StringBuilder("1234567"); // 7 bytes
            GdcEventCode gdcResult = NativeMethods.BGDC_BasicGDCVersion(version);

            if (gdcResult != GdcEventCode.GDC_OK)
                throw new ArgumentException("Failed to read GDC version. " + gdcResult.ToString());
            else
                bGdcVersion = version.ToString();
        }

        public AdapterInfoStruct[] GetAdapterInfos()
        {
            // With a count of zero, an empty array is stored and returned without calling
            // BGDC_ScanAdapter. Otherwise the driver fills one native AdapterInfo per adapter, and
            // each is copied field by field, with type converted by value.
            int numberOfAdapters = NativeMethods.BGDC_ScanUSB();
            AdapterInfo[] info = new AdapterInfo[numberOfAdapters];

            adapterInfoList = new AdapterInfoStruct[numberOfAdapters];

            if (numberOfAdapters > 0)
            {
                GdcEventCode retCode = NativeMethods.BGDC_ScanAdapter(numberOfAdapters, info);

                if (retCode != GdcEventCode.GDC_OK)
                    throw new ArgumentException("Failed to call ScanAdapter. Check arguments.");

                for (int i = 0; i < adapterInfoList.Length; i++)
                {
                    adapterInfoList[i].hexPort = info[i].hexPort;
                    adapterInfoList[i].type = (AdapterInterface)info[i].type;
                    adapterInfoList[i].usbNo = info[i].usbNo;
                }
            }

            return adapterInfoList;
        }

        public void CloseGdcDrv()
        {
            // A second call before the posted shutdown runs throws, because isGdcDrvClosing stays
            // true until then.
            if (isGdcDrvClosing)
                throw new UnauthorizedAccessException("The underlying GdcDriverClass object is closing");

            // Set first, so the driver callbacks, which check it, ignore anything arriving during
            // shutdown. The pending selection and request waits are dropped and their timers
            // stopped, so neither reports a result.
            isGdcDrvClosing = true;
            waitingForAcyclicResponse = false;
            selectingAdapter = false;
            acyclicTimoutTimer.Stop();
            selectAdapterTimer.Stop();

            // Monitoring is stopped only when the recording status has the bit with value 2 set,
            // and the token is released only if it was taken; both happen only while an adapter is
            // selected.
            if (isUsbConnected)
            {
                int recordingStatus = NativeMethods.BGDC_RecordingStatus(THREAD_I);

                if ((recordingStatus & 2) != 0)
                    NativeMethods.BGDC_StopMonitoring(THREAD_I);

                if (acceptsToken)
                    NativeMethods.BGDC_SetToken(THREAD_I, 31, 31);
            }

            // The unload and state reset run later on the sync context. isGdcDrvClosing is cleared
            // before GdcDrvClosed is raised, so a handler can call OpenGdcDrv again.
            syncContext.Post(new SendOrPostCallback(delegate(object state)
            {
                isGdcDrvOpen = false;

                NativeMethods.BGDC_DriverUnload();

                //gdc
                isUsbConnected = false;
                isFirmwareLoaded = false;
                isGdcConnected = false;
                isAdapterLoggedIn = false;
                bGdcVersion = String.Empty;
                adapterFirmwareVersion = String.Empty;
                hexSwitch = -1;

                isGdcDrvClosing = false;

                if (GdcDrvClosed != null)
                    GdcDrvClosed(this, EventArgs.Empty);

            }), null);
        }

        public void SelectAdapter(int index, AdapterInterface addressType, int adapterAddress)
        {
            // index is one-based into the array from the last GetAdapterInfos call, so 1 selects
            // adapterInfoList[0]. The driver itself is addressed by addressType and
            // adapterAddress.
            index--;

            GdcEventCode result = NativeMethods.BGDC_SelectAdapter(
                THREAD_I,
                (Jaldeto.BasicGDC.AdapterInterface)addressType,
                adapterAddress,
                adapterLockDisabled);

            // The listed errors report AdapterMissing and the locked warning reports
            // AdapterLocked; both are posted at once and store nothing. OK and any unlisted code
            // go on to mark the adapter selected.
            switch (result)
            {
                case GdcEventCode.GDC_OK: break;
                case GdcEventCode.GDC_ERROR_UNKNOWN_HEX_ADDRESS:
                case GdcEventCode.GDC_ERROR_UNKNOWN_USB_ADDRESS:
                case GdcEventCode.GDC_ERROR_ADAPTER_ALREADY_IN_USE:
                case GdcEventCode.GDC_ERROR_AMBIGUOUS_HEX_ADDRESS:
                case GdcEventCode.GDC_ERROR_ADAPTER_BLOCKED_BY_RECORD:
                case GdcEventCode.GDC_ERROR_ADAPTER_BLOCKED_BY_DOWNLOAD:
                case GdcEventCode.GDC_ERROR_INVALID_THREAD_INDEX:
                case GdcEventCode.GDC_ERROR_OUT_OF_RANGE: notifySelectAdapterCompleted(SelectAdapterResult.AdapterMissing); return;
                case GdcEventCode.GDC_WARNING_ADAPTER_LOCKED: notifySelectAdapterCompleted(SelectAdapterResult.AdapterLocked); return;
            }

            isUsbConnected = true;
            selectedAdapterInfo = adapterInfoList[index];
            hexSwitch = adapterInfoList[index].hexPort;
            // Completion is asynchronous: onGdcEvent reports firmware ready or an error, or the
            // 15-second selectAdapterTimer reports AdapterMissing.
            selectingAdapter = true;
            selectAdapterTimer.Start();
        }

        public void Debug_PrintAdapterInfo()
        {
            DriverStatus status = new DriverStatus();

            NativeMethods.BGDC_DriverStatus(THREAD_I, ref status);
        }

        public void StartReceive()
        {
            // The threshold and isGtsLoggingEnabled are read at this point, so later changes to
            // either take effect only on the next StartReceive. Batches of telegrams arrive
            // through onMonitor.
            NativeMethods.BGDC_SetMonitoringCallbackMode(
                THREAD_I,
                MonitorCallbackMode.INDEX_BASED,
                telegramsReceivedThreshold);

            IntPtr monitorHandle = IntPtr.Zero;

            NativeMethods.BGDC_StartMonitoring(
                THREAD_I,
                ref monitorHandle,
                isGtsLoggingEnabled,
                callbackMonitor,
                IntPtr.Zero);
        }

        public void StopReceive()
        {
            NativeMethods.BGDC_StopMonitoring(THREAD_I);
        }

        public void ColdStart()
        {
            NativeMethods.BGDC_ForceColdstart(THREAD_I);
        }

        public void WarmStart()
        {
            // Sends a broadcast without setting waitingForAcyclicResponse or starting the timeout,
            // so onAcyclicResponse ignores any reply and no AcyclicRequestCompleted event follows.
            AcyclicRequest request = new AcyclicRequest();

            request.controlByte = 3;
            request.objectNo = 1;
            request.subNo = 0;
            request.type = AcyclicRequestType.BROADCAST;

            NativeMethods.BGDC_SendAcyclicRequest(THREAD_I, ref request, callbackAcyclic, IntPtr.Zero);
        }

        public void SendAcyclicRequest(AcyclicTelegram at)
        {
            // The login state is set on the sync context by the AdapterLoggedIn notification.
            if (!isAdapterLoggedIn)
                throw new InvalidOperationException("Adapter not logged in.");

            AcyclicRequest request = new AcyclicRequest();

            request.controlByte = at.ControlByte;
            request.objectNo = at.ObjectNumber;
            request.subNo = at.SubNumber;
            request.type = AcyclicRequestType.STANDARD_REQUEST;

            // Data goes into a fixed 128-byte buffer that matches the marshalled size. For
            // example, 5 bytes are copied to positions 0 to 4, the rest stay zero, and dataCount
            // is 5; 129 or more bytes throw.
            if (at.Data != null)
            {
                if (at.Data.Length > 128)
                    throw new ArgumentOutOfRangeException(
                        String.Format("Object {0}.{1} has too much data.", at.ObjectNumber, at.SubNumber));

                request.data = new byte[128];
                Array.Copy(at.Data, request.data, at.Data.Length);
                request.dataCount = at.Data.Length;
            }

            // If the driver does not report the adapter ready, the method returns without sending
            // or arming the timeout, so no completion event is raised.
            if (NativeMethods.BGDC_IsAdapterReadyForUse(THREAD_I) != 1)
                return;

            GdcEventCode evt = NativeMethods.BGDC_SendAcyclicRequest(THREAD_I, ref request, callbackAcyclic, IntPtr.Zero);

            // A failing return code throws with its name as the message. Only after a successful
            // send is the wait armed, isDelayedResponse reset and the timeout started from
            // ResponseTimeout.
            if (evt != GdcEventCode.GDC_OK)
                throw new InvalidOperationException(evt.ToString());

            waitingForAcyclicResponse = true;
            isDelayedResponse = false;
            acyclicTimoutTimer.Interval = acyclicResponseTimeout;
            acyclicTimoutTimer.Start();
        }

        public void ReadAcyclicResponse(AcyclicTelegram at)
        {
            // Reads the response stored just before AcyclicRequestCompleted was raised, so it
            // belongs in that event's handler or after it. Object and sub numbers are narrowed to
            // ushort and byte. Data is a new array of dataCount bytes, which is empty when
            // dataCount is 0.
            at.ObjectNumber = (ushort)lastAcyclicResponse.objectNo;
            at.SubNumber = (byte)lastAcyclicResponse.subNo;
            at.ControlByte = (byte)lastAcyclicResponse.controlByte;
            at.Data = new byte[lastAcyclicResponse.dataCount];

            if (lastAcyclicResponse.dataCount > 0)
                Array.Copy(lastAcyclicResponse.data, at.Data, at.Data.Length);
        }
        
        //Callbacks---------------------------------------------------------------------

        private void onGdcEvent(IntPtr pt2Object, ref GdcEvent gdcEvent)
        {
            // Runs on a driver thread. The selection cases clear selectingAdapter and stop the
            // timer directly here, while the events themselves are posted to the sync context.
            if (IsGdcDrvClosing)
                return;

            GdcEventCode evt = (GdcEventCode)gdcEvent.gdcEventCode;

            switch (evt)
            {
                case GdcEventCode.GDC_ERROR_ADAPTER_FIRMWARE:
                    if (selectingAdapter)
                    {
                        selectingAdapter = false;
                        selectAdapterTimer.Stop();

                        notifySelectAdapterCompleted(SelectAdapterResult.FirmwareMissing);
                    }
                    break;

                case GdcEventCode.GDC_ERROR_INVALID_USB_HANDLE:
                    if (selectingAdapter)
                    {
                        selectingAdapter = false;
                        selectAdapterTimer.Stop();

                        notifySelectAdapterCompleted(SelectAdapterResult.UsbPortError);
                    }
                    break;

                // Outside a selection, this case and the ones below it are treated as a lost USB
                // connection.
                case GdcEventCode.GDC_ERROR_CYPRESS_DRIVER_MISSING:
                    if (selectingAdapter)
                    {
                        selectingAdapter = false;
                        selectAdapterTimer.Stop();

                        notifySelectAdapterCompleted(SelectAdapterResult.UsbDriverMissing);
                    }
                    else
                        notifyUsbDisconnected();
                    break;

                case GdcEventCode.GDC_ERROR_ADAPTER_ALREADY_IN_USE:
                case GdcEventCode.GDC_ERROR_ADAPTER_NOT_READY:  // not ready for operation
                    if (selectingAdapter)
                    {
                        selectingAdapter = false;
                        selectAdapterTimer.Stop();

                        notifySelectAdapterCompleted(SelectAdapterResult.AdapterMissing);
                    }
                    else
                        notifyUsbDisconnected();

                    break;

                case GdcEventCode.GDC_ERROR_INVALID_ADAPTER_FIRMWARE:
                case GdcEventCode.GDC_ERROR_INVALID_ADAPTER_PLUS_FIRMWARE:
                    if (selectingAdapter)
                    {
                        selectingAdapter = false;
                        selectAdapterTimer.Stop();

                        notifySelectAdapterCompleted(SelectAdapterResult.IncorrectFirmware);
                    }
                    break;

                case GdcEventCode.GDC_SYSTEM_GDC_CONNECT:
                    notifyGdcConnected(true);
                    break;

                case GdcEventCode.GDC_SYSTEM_GDC_DISCONNECT:
                    notifyGdcConnected(false);
                    break;

                case GdcEventCode.GDC_SYSTEM_ADAPTER_FIRMWARE_LOADING:
                    notifyFirmwareLoading();
                    break;

                // Firmware-ready completes a pending selection as Successful, but it also arrives
                // outside one. In both cases firmware is marked loaded, the token state is
                // reapplied and the firmware version is read into a seven-character buffer.
                case GdcEventCode.GDC_SYSTEM_ADAPTER_FIRMWARE_READY:
                    if (selectingAdapter)
                    {
                        selectingAdapter = false;
                        selectAdapterTimer.Stop();

                        notifySelectAdapterCompleted(SelectAdapterResult.Successful);
                    }

                    isFirmwareLoaded = true;
                    initialiseToken();
                    StringBuilder version = new StringBuilder("1234567"); // 7 bytes
                    NativeMethods.BGDC_AdapterFirmwareVersion(THREAD_I, version);
                    adapterFirmwareVersion = version.ToString();
                    break;

                case GdcEventCode.GDC_SYSTEM_ADAPTER_LOGIN:
                    notifyAdapterLoggedIn(true);
                    break;

                case GdcEventCode.GDC_SYSTEM_ADAPTER_LOGOUT:
                    notifyAdapterLoggedIn(false);
                    break;

                case GdcEventCode.GDC_SYSTEM_USB_DISCONNECT:
                    // The connection flags are cleared at once on this thread, while
                    // isUsbConnected is cleared by the posted notifyUsbDisconnected; this check
                    // makes any repeat event after that do nothing.
                    if (!isGdcDrvClosing && isUsbConnected)
                    {
                        isGdcConnected = false;
                        isAdapterLoggedIn = false;
                        isFirmwareLoaded = false;

                        notifyUsbDisconnected();
                    }
                    break;
            }
        }

        private void onMonitor(IntPtr pt2Object, int index, int telegramArraySize, GdcTelegram[] telegramArray)
        {
            if (isGdcDrvClosing)
                return;

            // Empty batches are dropped. Otherwise a copy of the array goes to the posted handler,
            // so subscribers get an array separate from the one the callback received.
            if (telegramArraySize == 0)
                return;

            GdcTelegram[] telegrams = (GdcTelegram[])telegramArray.Clone();

            syncContext.Post(
                new SendOrPostCallback(
                    delegate(object state)
                    {
                        if (TelegramsReceived != null)
                            TelegramsReceived(this, new TelegramsReceivedEventArgs(telegrams));
                    }
                ),
                null);
        }

        private void onAcyclicResponse(IntPtr pt2Object, int index, ref AcyclicResponse response)
        {
            if (isGdcDrvClosing)
                return;

            // Responses that arrive with no request waiting, such as replies to WarmStart or
            // replies after a timeout, are ignored. Clearing the flag and stopping the timer here,
            // on the driver thread, means a timeout already in flight finds the flag false and
            // reports nothing.
            if (!waitingForAcyclicResponse)
                return;

            waitingForAcyclicResponse = false;
            acyclicTimoutTimer.Stop();

            // The struct behind the ref parameter is copied into a local and passed as the post
            // state, so the posted code works on its own value after the callback returns.
            AcyclicResponse ar = response;

            syncContext.Post(
                new SendOrPostCallback(
                    delegate(object state)
                    {
                        lastAcyclicResponse = (AcyclicResponse)state;
                        AcyclicRequestResult arResult;

                        // Known driver codes map to ResponseOK or ResponseError. Any other code is
                        // judged from the control byte.
                        switch (lastAcyclicResponse.error)
                        {
                            case GdcEventCode.GDC_OK: arResult = AcyclicRequestResult.ResponseOK; break;
                            case GdcEventCode.GDC_ERROR_ACYCLIC_OPERATION:
                            case GdcEventCode.GDC_ERROR_ACYCLIC_DELAYED_OPERATION:
                            case GdcEventCode.GDC_WARNING_ERROR_CODE_IN_RESPONSE:
                            case GdcEventCode.GDC_WARNING_ERROR_CODE_IN_DELAYED_RESPONSE: arResult = AcyclicRequestResult.ResponseError; break;
                            default:
                                {
                                    // Example: for 0x85, 0x85 & 0xC0 is 0x80 and 0x85 & 0x3F is 5,
                                    // giving ControlByteError. For 0x80, the low six bits are 0,
                                    // giving ResponseError.
                                    if ((lastAcyclicResponse.controlByte & 0xC0) == 0x80 && (lastAcyclicResponse.controlByte & 0x3F) != 0)
                                        arResult = AcyclicRequestResult.ControlByteError;
                                    else
                                        arResult = AcyclicRequestResult.ResponseError;
                                    break;
                                }
                        }

                        // A positive delay means the final response is still to come. The wait is
                        // re-armed for ResponseTimeout plus the delay, for example 2000 + 500 =
                        // 2500 ms, and the result just computed is not reported. The next response
                        // is then reported with isDelayedResponse true.
                        if (lastAcyclicResponse.delay > 0)
                        {
                            waitingForAcyclicResponse = true;
                            isDelayedResponse = true;
                            acyclicTimoutTimer.Interval = (acyclicResponseTimeout + lastAcyclicResponse.delay);
                            acyclicTimoutTimer.Start();
                        }
                        else
                            notifyAcyclicRequestCompleted(arResult, isDelayedResponse);
                    }
                ),
                ar);
        }
        
        private void initialiseToken()
        {
            // Matches the driver's token setting to AcceptsToken using the current login state.
            // The token is requested only if wanted and not logged in, and released only if
            // unwanted and logged in; a matching state sends nothing.
            bool isLogedIn = NativeMethods.BGDC_IsAdapterLoggedIn(THREAD_I) == 1;

            if (acceptsToken && !isLogedIn)
                NativeMethods.BGDC_SetToken(
                    THREAD_I,
                    2,
                    3);

            else if (!acceptsToken)
                if (isLogedIn)
                    NativeMethods.BGDC_SetToken(THREAD_I, 31, 31);
        }
    }
}
