/*
 * Test helpers. RecordingSession collects what the service writes, and TestArt builds ASCII bytes,
 * zips and SAUCE trailers for fixtures. The session locks its buffers because the service may
 * write from another task while a test reads. It awaits OnChunk after recording each chunk, so a
 * test can hold a stream partway through.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using RetroModemBridge.PluginApi;

namespace RetroModemBridge.Plugin.AnsiArt.Tests;

/// <summary>
/// Records what the service sends; a test may hold each chunk of a streaming piece in OnChunk.
/// </summary>
internal sealed class RecordingSession : ILocalBbsSession
{
    private readonly object _sync = new();
    private readonly StringBuilder _text = new();
    private readonly List<byte> _bytes = [];

    public Func<Task>? OnChunk { get; set; }

    public string Text
    {
        get { lock (_sync) return _text.ToString(); }
    }

    public byte[] Bytes
    {
        get { lock (_sync) return _bytes.ToArray(); }
    }

    /// <summary>
    /// Returns the text and bytes sent since the last call, and forgets them.
    /// </summary>
    public (string Text, byte[] Bytes) Take()
    {
        lock (_sync)
        {
            // Read and cleared under one lock, so no write falls between them.
            var sent = (_text.ToString(), _bytes.ToArray());
            _text.Clear();
            _bytes.Clear();
            return sent;
        }
    }

    public void WriteText(string text)
    {
        lock (_sync) _text.Append(text);
    }

    public async Task WriteBytesAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        lock (_sync) _bytes.AddRange(data.ToArray());
        // Bytes are recorded before OnChunk runs, so a held chunk is already visible to the test.
        if (OnChunk is not null) await OnChunk();
    }

    public void Log(string message)
    {
    }
}

internal static class TestArt
{
    public static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    public static byte[] Join(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

    /// <summary>
    /// A SAUCE record of an 80 x 25 ANSi piece, with its comment block before it where comments are given.
    /// </summary>
    public static byte[] Sauce(string title, string author, string group, string date, params string[] comments)
    {
        var record = new byte[128];
        Ascii("SAUCE00").CopyTo(record, 0);
        Ascii(title.PadRight(35)).CopyTo(record, 7);
        // The author is padded with NULs and the other fields with spaces, so both trims in the
        // reader are exercised. A value longer than its field throws when copied.
        Ascii(author.PadRight(20, '\0')).CopyTo(record, 42);
        Ascii(group.PadRight(20)).CopyTo(record, 62);
        Ascii(date).CopyTo(record, 82);
        record[94] = 1;
        record[95] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(96), 80);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(98), 25);
        record[104] = (byte)comments.Length;
        // Each comment must fit 64 characters, or the block no longer matches the length the
        // reader computes from the count at byte 104.
        var block = comments.Length == 0 ? "" : "COMNT" + string.Concat(comments.Select(line => line.PadRight(64)));
        return Join(Ascii(block), record);
    }

    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive must be disposed before ToArray, so that its central directory is written.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, data) in entries)
            {
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(data);
            }
        }

        return memory.ToArray();
    }

    public static string Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }
}
