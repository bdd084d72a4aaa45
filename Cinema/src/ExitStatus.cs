namespace Cinema
{
    /// <summary>
    /// How a long operation (Progress.HandleDelegate) ended.
    /// </summary>
    public enum ExitStatus
    {
        Ok,
        AppExit,
        CancelByUser,
        ConnectionError,
        DifferentFW,
        DifferentLevel,
        DifferentModel,
        NothingToDo,
        ParametersError,
        ReadError,
        WriteError
    }
}
