/*
 * Result codes reported with each completed acyclic request, from success to timeout and
 * control-byte errors.
 */
namespace Jaldeto.BGdcComs
{
    public enum AcyclicRequestResult
    {
        ResponseOK =            0x00,
        UsbWriteError =         0x01,
        ResponseTimeOut =       0x02,
        ResponseError =         0x03,
        ChecksumError =         0x04,
        ControlByteError =      0x05,
    }
}
