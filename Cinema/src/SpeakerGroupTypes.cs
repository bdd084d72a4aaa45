namespace Cinema
{
    /// <summary>
    /// Speaker groups of a hall; A and B are the additional side and rear groups.
    /// </summary>
    public enum SpeakerGroupTypes
    {
        L, R, C, LFE, LC, RC,
        LSS, RSS, LSSA, RSSA, LSSB, RSSB,
        LRS, RRS, LRSA, RRSA, LRSB, RRSB,
        User
    }
}
