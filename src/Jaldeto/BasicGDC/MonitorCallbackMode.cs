namespace Jaldeto.BasicGDC
{
    /// <summary>
    /// How the monitor hands over telegrams: INDEX_BASED calls back each time the count is reached.
    /// </summary>
    public enum MonitorCallbackMode
    {
        INDEX_BASED = 0,
    }
}
