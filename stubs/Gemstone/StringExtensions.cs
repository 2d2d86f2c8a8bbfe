// Stand-in for the maker's Gemstone string extensions, which are not served: only the members this
// program calls, written from its callers.
namespace Gemstone.StringExtensions;

/// <summary>
/// String helpers.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Gets the text of <paramref name="value"/>, or <paramref name="nonNullValue"/> when it is null.
    /// </summary>
    public static string ToNonNullString(this object? value, string nonNullValue) => value?.ToString() ?? nonNullValue;
}
