/*
 * Combinable flags for reading telegrams; each value occupies its own bit.
 */
using System;

namespace Jaldeto.BGdcComs
{
    [Flags]
    public enum ReadMode
    {
        AllTelegrams        = 0x01,
        ValidTelegrams      = 0x02,
        RemoveChecksum      = 0x04
    }
}
