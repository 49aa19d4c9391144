// Stand-in for the outside library's path helpers (Gemstone.IO.FilePath.GetAbsolutePath).

namespace Gemstone.IO;

/// <summary>
/// File path helpers.
/// </summary>
public static class FilePath
{
    /// <summary>
    /// Gets the absolute path of <paramref name="filePath"/>: a relative path is taken as relative to the
    /// program's folder.
    /// </summary>
    public static string GetAbsolutePath(string filePath) => Path.GetFullPath(filePath ?? "", AppContext.BaseDirectory);
}
