using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace RetroModemBridge.Plugin.AnsiArt;

/// <summary>
/// The catalog behind the browser: year folders and zips of the local art folder, plus the
/// collections of .ANS files beside them under the year LOCAL.
/// </summary>
internal sealed class AnsiArtLibraryService
{
    private const string LocalYear = "LOCAL";
    private const int SauceRecordLength = 128;
    private const int SauceCommentLineLength = 64;
    private static readonly EnumerationOptions AnyCase = new() { MatchCasing = MatchCasing.CaseInsensitive };
    private readonly AnsiArtPluginSettings _settings;

    public AnsiArtLibraryService(AnsiArtPluginSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public Task<IReadOnlyList<string>> GetYearsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<string> years = GetLocalPacks()
            .Select(pack => pack.Year)
            .Distinct()
            .Order(StringComparer.Ordinal)
            .ToList();
        return Task.FromResult(years);
    }

    public Task<IReadOnlyList<AnsiArtPack>> GetPacksAsync(string year, CancellationToken cancellationToken)
    {
        IReadOnlyList<AnsiArtPack> packs = GetLocalPacks().Where(pack => pack.Year == year).ToList();
        return Task.FromResult(packs);
    }

    public Task<IReadOnlyList<AnsiArtFile>> GetFilesAsync(AnsiArtPack pack, CancellationToken cancellationToken)
    {
        if (pack.Kind == AnsiArtPackKind.LocalCollection)
        {
            IReadOnlyList<AnsiArtFile> files = AnsiFiles(pack.LocalPath!)
                .Select(path => new FileInfo(path))
                .Select(info => new AnsiArtFile(info.Name, info.Name, info.Length, info.Length, info.FullName))
                .ToList();
            return Task.FromResult(files);
        }

        using var archive = ZipFile.OpenRead(pack.LocalPath!);
        IReadOnlyList<AnsiArtFile> entries = archive.Entries
            .Where(entry => entry.Name.EndsWith(".ANS", StringComparison.OrdinalIgnoreCase))
            .Select(entry => new AnsiArtFile(entry.FullName, entry.Name, entry.Length, entry.CompressedLength))
            .ToList();
        return Task.FromResult(entries);
    }

    public async Task<AnsiArtDocument> GetDocumentAsync(
        AnsiArtPack pack,
        AnsiArtFile file,
        CancellationToken cancellationToken)
    {
        if (file.LocalPath is not null)
        {
            return ReadDocument(await File.ReadAllBytesAsync(file.LocalPath, cancellationToken).ConfigureAwait(false));
        }

        using var archive = ZipFile.OpenRead(pack.LocalPath!);
        var entry = archive.GetEntry(file.EntryName)
            ?? throw new FileNotFoundException($"{file.EntryName} is not in {pack.FileName}.");
        using var memory = new MemoryStream();
        await using (var stream = entry.Open())
        {
            await stream.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        }

        return ReadDocument(memory.ToArray());
    }

    /// <summary>
    /// The local packs of every year, each year's in file-name order.
    /// </summary>
    private List<AnsiArtPack> GetLocalPacks()
    {
        var root = _settings.LocalArtFolder;
        if (!_settings.UseLocalAnsiPacks || !Directory.Exists(root))
        {
            return [];
        }

        var packs = Zips(root).Select(path => AnsiArtPack.LocalZip(LocalYear, path)).ToList();
        foreach (var folder in Directory.GetDirectories(root).Prepend(root))
        {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
            if (folder != root && IsYear(name))
            {
                packs.AddRange(Zips(folder).Select(path => AnsiArtPack.LocalZip(name, path)));
            }
            else if (AnsiFiles(folder).Any())
            {
                packs.Add(AnsiArtPack.LocalCollection(name, folder));
            }
        }

        return packs.OrderBy(pack => pack.FileName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsYear(string name) => name.Length == 4 && name.All(char.IsAsciiDigit);

    private static string[] Zips(string folder) => Directory.GetFiles(folder, "*.zip", AnyCase);

    private static IEnumerable<string> AnsiFiles(string folder)
        => Directory.GetFiles(folder, "*.ANS", AnyCase).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits off a trailing SAUCE record, and the comment block before it, and cuts the art at the
    /// first end-of-file mark.
    /// </summary>
    internal static AnsiArtDocument ReadDocument(byte[] bytes)
    {
        var end = bytes.Length;
        SauceMetadata? sauce = null;
        if (end >= SauceRecordLength && bytes.AsSpan(end - SauceRecordLength, 5).SequenceEqual("SAUCE"u8))
        {
            var record = bytes.AsSpan(end - SauceRecordLength);
            sauce = new SauceMetadata(
                Text(record.Slice(5, 2)),
                Text(record.Slice(7, 35)),
                Text(record.Slice(42, 20)),
                Text(record.Slice(62, 20)),
                Text(record.Slice(82, 8)),
                BinaryPrimitives.ReadUInt32LittleEndian(record[90..]),
                record[94],
                record[95],
                BinaryPrimitives.ReadUInt16LittleEndian(record[96..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[98..]),
                record[104],
                record[105]);
            end -= SauceRecordLength;
            var commentBlock = 5 + SauceCommentLineLength * sauce.Comments;
            if (sauce.Comments > 0 && end >= commentBlock && bytes.AsSpan(end - commentBlock, 5).SequenceEqual("COMNT"u8))
            {
                end -= commentBlock;
            }
        }

        var endOfFile = Array.IndexOf(bytes, (byte)0x1A, 0, end);
        return new AnsiArtDocument(bytes[..(endOfFile >= 0 ? endOfFile : end)], sauce, bytes.Length);
    }

    private static string Text(ReadOnlySpan<byte> field) => Encoding.Latin1.GetString(field).TrimEnd(' ', '\0');
}
