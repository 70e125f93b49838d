using System.Runtime.InteropServices;

namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// One telegram recorded on the bus by the monitor, a request or an answer: its header only,
    /// so that the monitor callback can hand over an array of them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct GdcTelegram
    {
        public int objectNo;
        public int subNo;
        public int controlByte;
        public int dataCount;
    }
}
