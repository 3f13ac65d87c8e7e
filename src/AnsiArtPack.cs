/*
 * Describes one artpack the browser can open, whether a downloadable zip by default or a local zip
 * or folder, with factories that resolve local paths to absolute form.
 */
namespace RetroModemBridge.Plugin.AnsiArt;

internal sealed record AnsiArtPack(
    string Year,
    string FileName,
    Uri DownloadUri,
    bool IsCached,
    AnsiArtPackKind Kind = AnsiArtPackKind.ArtSceneZip,
    string? LocalPath = null)
{
    /// <summary>
    /// A folder collection keeps its given name, while a zip drops its extension, so "pack.zip"
    /// becomes "pack".
    /// </summary>
    public string DisplayName => Kind switch
    {
        AnsiArtPackKind.LocalCollection => FileName,
        _ => Path.GetFileNameWithoutExtension(FileName)
    };

    public bool IsLocal => Kind is AnsiArtPackKind.LocalZip or AnsiArtPackKind.LocalCollection;

    /// <summary>
    /// Local zips count as cached, and their name comes from the resolved path.
    /// </summary>
    public static AnsiArtPack LocalZip(string year, string path)
    {
        var fullPath = Path.GetFullPath(path);
        return new AnsiArtPack(
            year,
            Path.GetFileName(fullPath),
            new Uri(fullPath),
            true,
            AnsiArtPackKind.LocalZip,
            fullPath);
    }

    public static AnsiArtPack LocalCollection(string name, string path)
    {
        var fullPath = Path.GetFullPath(path);
        return new AnsiArtPack(
            "LOCAL",
            name,
            new Uri(fullPath.EndsWith(Path.DirectorySeparatorChar)
                ? fullPath
                : fullPath + Path.DirectorySeparatorChar),
            true,
            AnsiArtPackKind.LocalCollection,
            fullPath);
    }
}
