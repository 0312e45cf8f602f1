namespace QuadaRio.Utils
{
    /// <summary>
    /// Saved by name; the values are the steps of the alarm level sliders.
    /// </summary>
    public enum AlarmLevel
    {
        Invalid = -1,
        Inactive = 0,
        PartialAlarm = 1,
        FullAlarm = 2,
    }
}
