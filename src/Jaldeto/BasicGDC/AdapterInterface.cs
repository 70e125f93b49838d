namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// The driver's adapter interface; Jaldeto.BGdcComs.AdapterInterface is cast to it, so the
    /// values are the same.
    /// </summary>
    public enum AdapterInterface
    {
        HEX =   0,
        EzUSB = 1,
        CyUSB = 2,
    }
}
