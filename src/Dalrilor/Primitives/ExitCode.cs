namespace Dalrilor.Primitives
{
    /// <summary>
    /// The exit codes of a command's work.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// The command completed successfully.
        /// </summary>
        Success = 0,

        /// <summary>
        /// The command could not resolve what it needs to do its work.
        /// </summary>
        Failure = 1,
    }
}
