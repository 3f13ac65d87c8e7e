// Stands in for the host program's plugin API: only what the plug-in and the stand-in host call.
namespace RetroModemBridge.PluginApi;

/// <summary>
/// The caller's line: text and raw bytes go to the caller's terminal, log lines to the host.
/// </summary>
public interface ILocalBbsSession
{
    void WriteText(string text);

    Task WriteBytesAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    void Log(string message);
}
