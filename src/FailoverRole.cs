namespace FailoverWatcher;

/// <summary>
/// Defines the role of the server.
/// </summary>
public enum FailoverRole
{
    /// <summary>
    /// Indicates that the server has not yet determined its role.
    /// </summary>
    Unknown,

    /// <summary>
    /// Indicates that the server is a field server.
    /// </summary>
    Field,

    /// <summary>
    /// Indicates that the server is a peer server.
    /// </summary>
    Peer
}
