// Stands in for the host program's plugin API: only what the plug-in and the stand-in host call.
namespace RetroModemBridge.PluginApi;

/// <summary>
/// What the host does after a line: stay in the service, go back to its main menu, or hang up.
/// </summary>
public enum PluginSessionResult
{
    Continue,
    ReturnToMenu,
    Disconnect
}
