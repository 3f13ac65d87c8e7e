// Stands in for the host program that retro computers dial into: it loads the plug-in's service
// and plays one caller's line on this console, keys in, text and bytes out at modem speed.
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RetroModemBridge.Plugin.AnsiArt;
using RetroModemBridge.PluginApi;

var settings = args.Length > 0
    ? JsonSerializer.Deserialize<AnsiArtPluginSettings>(
        File.ReadAllText(args[0]),
        new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new AnsiArtPluginSettings()
    : new AnsiArtPluginSettings();
var service = new AnsiArtPlugin(settings).CreateLocalBbsService();
var rawKeys = service as ILocalBbsRawKeyHandler;
var session = new ConsoleSession();
var lines = Channel.CreateUnbounded<string>();
new Thread(ReadKeys) { IsBackground = true }.Start();

await service.StartAsync(session, directConnect: true, CancellationToken.None);
var inMainMenu = false;
await foreach (var line in lines.Reader.ReadAllAsync())
{
    var result = PluginSessionResult.Continue;
    if (!inMainMenu)
    {
        result = await service.HandleInputAsync(line, session, CancellationToken.None);
    }
    else if (line.Trim().Equals("Q", StringComparison.OrdinalIgnoreCase))
    {
        result = PluginSessionResult.Disconnect;
    }
    else
    {
        inMainMenu = false;
        await service.StartAsync(session, directConnect: false, CancellationToken.None);
    }

    if (result == PluginSessionResult.Disconnect)
    {
        session.WriteText("\x1b[0m\r\nNO CARRIER\r\n");
        return;
    }

    if (result == PluginSessionResult.ReturnToMenu)
    {
        inMainMenu = true;
        session.WriteText($"\x1b[0m\r\nMAIN MENU  Enter = {service.DisplayName}  Q = hang up\r\n> ");
    }
}

// One key at a time: raw to the service while it streams, else echoed and gathered into lines.
void ReadKeys()
{
    var line = new StringBuilder();
    var previous = 0;
    var input = Console.IsInputRedirected ? Console.OpenStandardInput() : null;
    while (true)
    {
        var key = input is null ? Console.ReadKey(intercept: true).KeyChar : input.ReadByte();
        if (key < 0)
        {
            break;
        }

        if (rawKeys?.WantsRawKeyInput == true && rawKeys.HandleRawKey((byte)key, session))
        {
            continue;
        }

        if (key is '\r' or '\n')
        {
            if (key == '\r' || previous != '\r')
            {
                session.WriteText("\r\n");
                lines.Writer.TryWrite(line.ToString());
                line.Clear();
            }
        }
        else if (key is '\b' or 0x7F)
        {
            if (line.Length > 0)
            {
                line.Length--;
                session.WriteText("\b \b");
            }
        }
        else if (!char.IsControl((char)key))
        {
            line.Append((char)key);
            session.WriteText(((char)key).ToString());
        }

        previous = key;
    }

    lines.Writer.Complete();
}

/// <summary>
/// The caller's terminal is this console; bytes go out paced like a 2400 bit/s serial line.
/// </summary>
internal sealed class ConsoleSession : ILocalBbsSession
{
    private const int BytesPerSecond = 2400 / 10;
    private const int BytesPerTick = BytesPerSecond / 10;
    private readonly Stream _output = Console.OpenStandardOutput();

    public void WriteText(string text) => Console.Out.Write(text);

    public async Task WriteBytesAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        for (var offset = 0; offset < data.Length; offset += BytesPerTick)
        {
            var tick = data.Slice(offset, Math.Min(BytesPerTick, data.Length - offset));
            await _output.WriteAsync(tick, cancellationToken);
            await _output.FlushAsync(cancellationToken);
            await Task.Delay(tick.Length * 1000 / BytesPerSecond, cancellationToken);
        }
    }

    public void Log(string message) => Console.Error.WriteLine(message);
}
