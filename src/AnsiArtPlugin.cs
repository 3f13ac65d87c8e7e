using RetroModemBridge.PluginApi;

namespace RetroModemBridge.Plugin.AnsiArt;

/// <summary>
/// The plug-in's entry: the host creates it with its settings and asks it for the local BBS
/// service that a caller opens.
/// </summary>
public sealed class AnsiArtPlugin
{
    private readonly AnsiArtPluginSettings _settings;

    public AnsiArtPlugin(AnsiArtPluginSettings? settings = null)
    {
        _settings = settings ?? new AnsiArtPluginSettings();
    }

    public ILocalBbsService CreateLocalBbsService()
    {
        return new AnsiArtLocalBbsService(new AnsiArtLibraryService(_settings));
    }
}
