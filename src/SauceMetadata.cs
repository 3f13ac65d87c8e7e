/*
 * Holds the fields of a SAUCE record, the metadata block that art files can append after their
 * content.
 */
namespace RetroModemBridge.Plugin.AnsiArt;

internal sealed record SauceMetadata(
    string Version,
    string Title,
    string Author,
    string Group,
    string Date,
    uint FileSize,
    byte DataType,
    byte FileType,
    ushort TInfo1,
    ushort TInfo2,
    byte Comments,
    byte Flags);
