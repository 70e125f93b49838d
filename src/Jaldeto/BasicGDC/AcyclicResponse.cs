using System.Runtime.InteropServices;

namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// Sequential layout matching the native response; a delay above zero announces that the
    /// final answer follows after that many milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct AcyclicResponse
    {
        public int objectNo;
        public int subNo;
        public int controlByte;
        public int dataCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128, ArraySubType = UnmanagedType.U1)]
        public byte[] data;
        public GdcEventCode error;
        public int delay;
    }
}
