namespace FailoverWatcher;

/// <summary>
/// Represents an active site as returned from the database.
/// </summary>
/// <param name="Name">Name of active site.</param>
/// <param name="StatusUpdatedAt">UTC time site status was updated.</param>
/// <param name="StatusUpdatedBy">Identity of source that updated site status.</param>
public record ActiveSite(string Name, DateTime? StatusUpdatedAt, string StatusUpdatedBy);
