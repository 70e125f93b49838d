/*
 * Request kinds written into AcyclicRequest.type: a standard request, or a broadcast as sent by
 * WarmStart.
 */
namespace Jaldeto.BasicGDC
{
    public enum AcyclicRequestType
    {
        STANDARD_REQUEST = 0x05,
        BROADCAST = 0x07,
    }
}
