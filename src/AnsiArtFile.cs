/*
 * Holds an entry's names, its plain and compressed sizes, and optional local path.
 */
namespace RetroModemBridge.Plugin.AnsiArt;

internal sealed record AnsiArtFile(string EntryName, string DisplayName, long Length, long CompressedLength, string? LocalPath = null);
