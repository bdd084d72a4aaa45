namespace Cinema
{
    /// <summary>
    /// Units of distance and temperature; SI is another name for Metric.
    /// </summary>
    public enum SystemUnits
    {
        Metric,
        SI = Metric,
        Imperial
    }
}
