using System.Runtime.InteropServices;

namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// One adapter entry written by BGDC_ScanAdapter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct AdapterInfo
    {
        public int hexPort;
        public int usbNo;
        public AdapterInterface type;
    }
}
