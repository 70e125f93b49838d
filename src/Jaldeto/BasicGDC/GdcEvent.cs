using System.Runtime.InteropServices;

namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// One driver event; gdcEventCode holds a GdcEventCode value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct GdcEvent
    {
        public int gdcEventCode;
    }
}
