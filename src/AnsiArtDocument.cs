/*
 * Carries display bytes, optional SAUCE metadata and the source's length.
 */
namespace RetroModemBridge.Plugin.AnsiArt;

internal sealed record AnsiArtDocument(byte[] DisplayBytes, SauceMetadata? Sauce, long SourceLength);
