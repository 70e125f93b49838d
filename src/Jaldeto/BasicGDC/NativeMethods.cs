/*
 * Declares the native driver's entry points for P/Invoke with default marshalling, so bool
 * parameters pass as 4-byte Win32 BOOL values and strings as ANSI. Driver-wide calls take no
 * index, adapter calls take threadIndex, and the callbacks run on the driver's own thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// Declarations of the native driver BasicGDC.dll; threadIndex selects the adapter slot.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The library is loaded on the first call to any method, which throws DllNotFoundException
        /// when it is absent, or EntryPointNotFoundException for a missing export.
        /// </summary>
        private const string DLL = "BasicGDC.dll";

        /// <summary>
        /// The callback is called later from the driver's thread, so the caller must keep a
        /// reference to the delegate until BGDC_DriverUnload, or the garbage collector may free it
        /// while the driver still uses it.
        /// </summary>
        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_DriverLoad(int numberOfThreads, bool logging, string logPath, CallbackGdcEvent callback, IntPtr pt2Object);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_DriverUnload();

        /// <summary>
        /// The driver writes into the StringBuilder's buffer, so its capacity must be large enough
        /// before the call.
        /// </summary>
        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_BasicGDCVersion(StringBuilder version);

        [DllImport(DLL)]
        public static extern int BGDC_ScanUSB();

        /// <summary>
        /// The caller allocates the array; numberOfAdapters should not exceed its length.
        /// </summary>
        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_ScanAdapter(int numberOfAdapters, [Out] AdapterInfo[] adapterInfo);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_SelectAdapter(int threadIndex, AdapterInterface addressType, int address, bool lockingDisabled);

        [DllImport(DLL)]
        public static extern int BGDC_IsAdapterReadyForUse(int threadIndex);

        [DllImport(DLL)]
        public static extern int BGDC_IsAdapterLoggedIn(int threadIndex);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_AdapterFirmwareVersion(int threadIndex, StringBuilder version);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_SetToken(int threadIndex, int tokenFrom, int tokenTo);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_SetAcyclicParameter(int attempts);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_SendAcyclicRequest(int threadIndex, ref AcyclicRequest request, CallbackAcyclic callback, IntPtr pt2Object);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_SetMonitoringCallbackMode(int threadIndex, MonitorCallbackMode mode, int telegramCount);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_StartMonitoring(int threadIndex, ref IntPtr monitorHandle, bool logging, CallbackMonitor callback, IntPtr pt2Object);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_StopMonitoring(int threadIndex);

        [DllImport(DLL)]
        public static extern int BGDC_RecordingStatus(int threadIndex);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_ForceColdstart(int threadIndex);

        [DllImport(DLL)]
        public static extern GdcEventCode BGDC_DriverStatus(int threadIndex, ref DriverStatus status);
    }
}
