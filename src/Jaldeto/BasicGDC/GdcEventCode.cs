/*
 * Codes the native driver returns from its calls and reports in GdcEvent and
 * AcyclicResponse.error, in ranges: 0 for success, 1 to 4 for warnings, 10 to 25 for errors and 30
 * to 36 for system events. The numbers must match the driver's own, as NativeMethods returns this
 * enum directly and GdcEvent carries the code as a plain int.
 */
namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// Return and event codes of the native driver; the stand-in under stubs/BasicGDC uses the
    /// same values.
    /// </summary>
    public enum GdcEventCode
    {
        GDC_OK =                                    0,

        /// <summary>
        /// Warnings are codes above GDC_OK, so a check against GDC_OK alone counts them as
        /// failures.
        /// </summary>
        GDC_WARNING_ADAPTER_LOCKING_DISABLED =      1,
        GDC_WARNING_ADAPTER_LOCKED =                2,
        GDC_WARNING_ERROR_CODE_IN_RESPONSE =        3,
        GDC_WARNING_ERROR_CODE_IN_DELAYED_RESPONSE = 4,

        GDC_ERROR_UNKNOWN_HEX_ADDRESS =             10,
        GDC_ERROR_UNKNOWN_USB_ADDRESS =             11,
        GDC_ERROR_AMBIGUOUS_HEX_ADDRESS =           12,
        GDC_ERROR_ADAPTER_ALREADY_IN_USE =          13,
        GDC_ERROR_ADAPTER_BLOCKED_BY_RECORD =       14,
        GDC_ERROR_ADAPTER_BLOCKED_BY_DOWNLOAD =     15,
        GDC_ERROR_INVALID_THREAD_INDEX =            16,
        GDC_ERROR_OUT_OF_RANGE =                    17,
        GDC_ERROR_ADAPTER_FIRMWARE =                18,
        GDC_ERROR_INVALID_USB_HANDLE =              19,
        GDC_ERROR_CYPRESS_DRIVER_MISSING =          20,
        GDC_ERROR_ADAPTER_NOT_READY =               21,
        GDC_ERROR_INVALID_ADAPTER_FIRMWARE =        22,
        GDC_ERROR_INVALID_ADAPTER_PLUS_FIRMWARE =   23,
        GDC_ERROR_ACYCLIC_OPERATION =               24,
        GDC_ERROR_ACYCLIC_DELAYED_OPERATION =       25,

        /// <summary>
        /// Event codes rather than results; they arrive through the event callback.
        /// </summary>
        GDC_SYSTEM_GDC_CONNECT =                    30,
        GDC_SYSTEM_GDC_DISCONNECT =                 31,
        GDC_SYSTEM_ADAPTER_FIRMWARE_LOADING =       32,
        GDC_SYSTEM_ADAPTER_FIRMWARE_READY =         33,
        GDC_SYSTEM_ADAPTER_LOGIN =                  34,
        GDC_SYSTEM_ADAPTER_LOGOUT =                 35,
        GDC_SYSTEM_USB_DISCONNECT =                 36,
    }
}
