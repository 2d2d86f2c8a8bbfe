namespace FailoverWatcher;

/// <summary>
/// Represents the result of a health check poll of the active site database.
/// </summary>
/// <param name="ActiveSites">Collection of active sites read from the database.</param>
public record SitePollResult(IReadOnlyList<ActiveSite> ActiveSites)
{
    /// <summary>
    /// Helper property for single site installations to return first active site.
    /// </summary>
    public ActiveSite? ActiveSite => ActiveSites.Count != 1 ? null : ActiveSites[0];
}
