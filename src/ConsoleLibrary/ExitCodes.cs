namespace ConsoleLibrary
{
    /// <summary>
    /// The process exit codes every tool ends with.
    /// </summary>
    public enum ExitCodes
    {
        Success = 0,
        NothingSucceeded = 1,
        UnrecognizedCommand = 2
    }
}
