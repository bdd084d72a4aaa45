namespace Cinema
{
    /// <summary>
    /// Kinds of Ethernet module (MAG-DC, MAG-TDC); each value is the TCP port of its amplifier bus.
    /// </summary>
    public enum AmpTypes
    {
        DC = 8234,
        TDC = 8235
    }
}
