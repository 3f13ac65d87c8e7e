/*
 * Holds the plugin's options: where local art and the cache are kept, and which art sources are
 * turned on.
 */
namespace RetroModemBridge.Plugin.AnsiArt;

public sealed class AnsiArtPluginSettings
{
    /// <summary>
    /// Defaults to RetroModemBridge\ANSI Art under the user's Documents folder, resolved when an
    /// instance is created.
    /// </summary>
    public string LocalArtFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "RetroModemBridge",
        "ANSI Art");

    /// <summary>
    /// Defaults to a folder under the user's local application data.
    /// </summary>
    public string CacheFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RetroModemBridge",
        "AnsiArtCache");

    /// <summary>
    /// Both sources are on by default.
    /// </summary>
    public bool UseOnlineArtSceneLibrary { get; set; } = true;

    /// <summary>
    /// The artscene archive's artpacks listing; years are its subfolders.
    /// </summary>
    public string ArtSceneUrl { get; set; } = "http://artscene.textfiles.com/artpacks/";

    public bool UseLocalAnsiPacks { get; set; } = true;
}
