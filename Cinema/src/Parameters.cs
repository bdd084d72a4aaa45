namespace Cinema
{
    /// <summary>
    /// Kinds of difference between two devices or channels.
    /// </summary>
    public enum Parameters
    {
        FW, HW, Model, Alias, Channel0, Channel1,
        EQ, GG, IG, PI, DelayM, Name, TypeN, Mute
    }
}
