namespace Cinema
{
    /// <summary>
    /// Side a speaker decoration points to.
    /// </summary>
    public enum Direction
    {
        Left,
        Right,
        Up,
        Down
    }
}
