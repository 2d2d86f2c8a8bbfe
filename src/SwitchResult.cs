namespace FailoverWatcher;

/// <summary>
/// Result from role switch processing.
/// </summary>
public enum SwitchResult
{
    /// <summary>
    /// Switch processing completed successfully.
    /// </summary>
    Completed,

    /// <summary>
    /// Switch processing aborted.
    /// </summary>
    Aborted,

    /// <summary>
    /// Switch processing failed while starting host service.
    /// </summary>
    ServiceStartFailed
}
