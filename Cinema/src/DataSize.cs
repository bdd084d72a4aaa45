namespace Cinema
{
    /// <summary>
    /// Byte count of a ParameterInt.
    /// </summary>
    public enum DataSize
    {
        Size2b = 2,
        Size4b = 4
    }
}
