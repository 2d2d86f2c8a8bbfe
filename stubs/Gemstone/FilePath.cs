// Stand-in for the maker's Gemstone.IO library, which is not served: only the members this program
// calls, written from its callers.
namespace Gemstone.IO;

/// <summary>
/// File path helpers.
/// </summary>
public static class FilePath
{
    /// <summary>
    /// Gets the absolute path of <paramref name="filePath"/>, resolving a relative one against the program folder.
    /// </summary>
    public static string GetAbsolutePath(string filePath) => Path.GetFullPath(filePath, AppContext.BaseDirectory);

    /// <summary>
    /// Removes any trailing directory separator from <paramref name="filePath"/>.
    /// </summary>
    public static string RemovePathSuffix(string filePath) => Path.TrimEndingDirectorySeparator(filePath);

    /// <summary>
    /// Shortens <paramref name="fileName"/> to at most <paramref name="length"/> characters, keeping its start
    /// and end around "...".
    /// </summary>
    public static string TrimFileName(string fileName, int length)
    {
        if (fileName.Length <= length)
            return fileName;

        int head = (length - 3) / 2;
        return $"{fileName[..head]}...{fileName[^(length - 3 - head)..]}";
    }
}
