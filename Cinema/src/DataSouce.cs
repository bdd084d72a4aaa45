namespace Cinema
{
    /// <summary>
    /// Where a ParameterBool keeps its value: an EEPROM byte, or the 4-byte DSP copy at 70 + 4·address.
    /// </summary>
    public enum DataSouce
    {
        None,
        Byte,
        PinkBytes
    }
}
