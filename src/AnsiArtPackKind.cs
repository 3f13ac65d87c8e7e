/*
 * Names three kinds of artpack source; no behavior is attached here.
 */
namespace RetroModemBridge.Plugin.AnsiArt;

internal enum AnsiArtPackKind
{
    ArtSceneZip,
    LocalZip,
    LocalCollection
}
