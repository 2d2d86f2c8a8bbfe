// Stand-in for the maker's Gemstone.Threading library, which is not served: only the members this
// program calls, written from its callers.
using System.Security.Cryptography;
using System.Text;

namespace Gemstone.Threading;

/// <summary>
/// Creates locks shared between processes.
/// </summary>
public static class InterprocessLock
{
    /// <summary>
    /// Gets a named mutex for any text, such as a path: its OS name is a hash of the text, since path
    /// characters like '/' are not valid in mutex names on every platform.
    /// </summary>
    public static Mutex GetNamedMutex(string name, bool global)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
        return new Mutex(false, $"{(global ? "Global" : "Local")}\\{hash}");
    }
}
