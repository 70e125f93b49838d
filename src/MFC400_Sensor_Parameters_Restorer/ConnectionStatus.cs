namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// State of the connection to MFC400, announced by Coms.ConnectionStatusChanged.
    /// </summary>
    public enum ConnectionStatus
    {
        Unstarted,
        GdcDrvReady,
        GdcDrvIncompatible,
        AdapterNotPresent,
        AdapterUnavailable,
        Loading,
        AdapterSelected,
        WaitLogIn,
        Connecting,
        Connected,
        WarmStarting,
        GdcDisconnected,
        UsbDisconnected,
        GdcDrvClosing,
        GdcDrvClosingFinal,
        GdcDrvClosedFinal,
    }
}
