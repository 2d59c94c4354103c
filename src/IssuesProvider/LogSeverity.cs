namespace IssuesProvider
{
    /// <summary>
    /// Log message levels
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>
        /// Just plain info
        /// </summary>
        Info,
        /// <summary>
        /// Warning level - action completed with problems
        /// </summary>
        Warning,
        /// <summary>
        /// Error level - action failed to complete
        /// </summary>
        Error
    }
}
