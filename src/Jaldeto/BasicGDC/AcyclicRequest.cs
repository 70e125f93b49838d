/*
 * Sequential layout of an acyclic request passed by reference to the native driver; data is
 * marshalled inline as exactly 128 bytes after the count.
 */
using System.Runtime.InteropServices;

namespace Jaldeto.BasicGDC
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct AcyclicRequest
    {
        public AcyclicRequestType type;
        public int objectNo;
        public int subNo;
        public int controlByte;
        public int dataCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128, ArraySubType = UnmanagedType.U1)]
        public byte[] data;
    }
}
