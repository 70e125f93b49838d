using System.Runtime.InteropServices;

namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// The driver's state for one thread index, filled by BGDC_DriverStatus.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DriverStatus
    {
        public int usbConnected;
        public int adapterLoggedIn;
        public int recordingStatus;
    }
}
