// Stands in for the host program's plugin API: only what the plug-in and the stand-in host call.
namespace RetroModemBridge.PluginApi;

/// <summary>
/// A service that the host opens for a caller and hands each typed line to.
/// </summary>
public interface ILocalBbsService
{
    string DisplayName { get; }

    Task StartAsync(ILocalBbsSession session, bool directConnect, CancellationToken cancellationToken);

    Task<PluginSessionResult> HandleInputAsync(string input, ILocalBbsSession session, CancellationToken cancellationToken);
}
