using System;

namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// Driver, adapter and sensor events, called from the driver's own thread.
    /// </summary>
    internal delegate void CallbackGdcEvent(IntPtr pt2Object, ref GdcEvent gdcEvent);

    /// <summary>
    /// Bus telegrams recorded since the last call; the array is sized by telegramArraySize.
    /// </summary>
    internal delegate void CallbackMonitor(
        IntPtr pt2Object,
        int index,
        int telegramArraySize,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 2)]
        GdcTelegram[] telegramArray);

    /// <summary>
    /// The answer to one acyclic request, called from the driver's own thread.
    /// </summary>
    internal delegate void CallbackAcyclic(IntPtr pt2Object, int index, ref AcyclicResponse response);
}
