/*
 * Adapter selection outcomes raised through SelectAdapterCompleted, coming from driver events,
 * driver return codes or the selection timeout.
 */
namespace Jaldeto.BGdcComs
{
    public enum SelectAdapterResult
    {
        Successful =        0,
        DownloadError =     1,
        UsbError =          2,
        UsbPortError =      3,
        FirmwareMissing =   4,
        IncorrectFirmware = 5,
        NumberOutOfRange = 6,
        AdapterMissing =    7,
        AdapterLocked =     8,
        UsbDriverMissing =  9
    }
}
