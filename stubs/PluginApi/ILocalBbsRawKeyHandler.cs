// Stands in for the host program's plugin API: only what the plug-in and the stand-in host call.
namespace RetroModemBridge.PluginApi;

/// <summary>
/// A service that takes single keys, unechoed, while WantsRawKeyInput is true.
/// </summary>
public interface ILocalBbsRawKeyHandler
{
    bool WantsRawKeyInput { get; }

    bool HandleRawKey(byte value, ILocalBbsSession session);
}
