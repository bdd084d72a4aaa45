namespace Cinema
{
    /// <summary>
    /// Audio system designs of a hall.
    /// </summary>
    public enum ASystems
    {
        None,
        AS51,
        AS71
    }
}
