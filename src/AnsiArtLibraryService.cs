/*
 * Builds a three-level catalog of ANSI art (years, packs, and the .ANS files in each pack) and
 * reads one file into its art bytes plus any SAUCE metadata. Each listing goes through
 * ListOnlineThenLocalAsync: it scrapes the artscene pages for href links when online use is on,
 * falls back to the cache folder when that fails, and always appends the local art folder last.
 * GetFilesAsync downloads an online pack into the cache, and GetDocumentAsync then reads that
 * cached zip, so files must be listed before a document is read. Settings are read on every call,
 * so changes to the shared settings object apply at once.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace RetroModemBridge.Plugin.AnsiArt;

/// <summary>
/// The catalog behind the browser: the artscene archive's years and packs, downloaded into the
/// cache when opened (and listed from the cache when the site can't be reached), then the year
/// folders and zips of the local art folder, plus the collections of .ANS files beside them under
/// the year LOCAL.
/// </summary>
internal sealed partial class AnsiArtLibraryService
{
    /// <summary>
    /// Year for zips in the local root and for loose-file collections. It is not four digits, so
    /// IsYear never matches it, and ordinal order sorts it after every digit year.
    /// </summary>
    private const string LocalYear = "LOCAL";
    private const int SauceRecordLength = 128;
    private const int SauceCommentLineLength = 64;
    /// <summary>
    /// Lets the *.zip and *.ANS patterns match any letter case, even on case-sensitive file
    /// systems.
    /// </summary>
    private static readonly EnumerationOptions AnyCase = new() { MatchCasing = MatchCasing.CaseInsensitive };
    private static readonly HttpClient Http = new();
    private readonly AnsiArtPluginSettings _settings;

    public AnsiArtLibraryService(AnsiArtPluginSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public async Task<IReadOnlyList<string>> GetYearsAsync(CancellationToken cancellationToken)
    {
        // Index links look like "1995/", so the slash is trimmed before IsYear checks for exactly
        // four digits. A link such as "/icons/1996.gif" is dropped.
        var years = await ListOnlineThenLocalAsync(
            async () => (await GetLinksAsync(_settings.ArtSceneUrl, cancellationToken).ConfigureAwait(false))
                .Select(link => link.TrimEnd('/'))
                .Where(IsYear),
            () => Directory.Exists(_settings.CacheFolder)
                ? Directory.GetDirectories(_settings.CacheFolder).Select(folder => Path.GetFileName(folder)).Where(IsYear)
                : [],
            GetLocalPacks().Select(pack => pack.Year),
            cancellationToken).ConfigureAwait(false);
        // One year can come from the site, the cache and the local folder at once, so duplicates
        // are removed.
        return years.Distinct().Order(StringComparer.Ordinal).ToList();
    }

    public async Task<IReadOnlyList<AnsiArtPack>> GetPacksAsync(string year, CancellationToken cancellationToken)
    {
        var local = GetLocalPacks().Where(pack => pack.Year == year);
        if (year == LocalYear)
        {
            return local.ToList();
        }

        var page = new Uri(_settings.ArtSceneUrl + year + "/");
        // "acid%20pack.ZIP" resolves to ".../1995/acid%20pack.ZIP". A cached "acid pack.ZIP" is
        // re-escaped, so it maps back to the same URI the site gives.
        return await ListOnlineThenLocalAsync(
            async () => (await GetLinksAsync(page.AbsoluteUri, cancellationToken).ConfigureAwait(false))
                .Where(link => link.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .Select(link => OnlinePack(year, new Uri(page, link))),
            () => Zips(Path.Combine(_settings.CacheFolder, year))
                .Select(path => OnlinePack(year, new Uri(page, Uri.EscapeDataString(Path.GetFileName(path))))),
            local,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AnsiArtFile>> GetFilesAsync(AnsiArtPack pack, CancellationToken cancellationToken)
    {
        // Loose files carry their full path, so GetDocumentAsync reads them straight from disk.
        // The file size fills both length figures.
        if (pack.Kind == AnsiArtPackKind.LocalCollection)
        {
            return AnsiFiles(pack.LocalPath!)
                .Select(path => new FileInfo(path))
                .Select(info => new AnsiArtFile(info.Name, info.Name, info.Length, info.Length, info.FullName))
                .ToList();
        }

        if (pack.Kind == AnsiArtPackKind.ArtSceneZip)
        {
            await DownloadAsync(pack, cancellationToken).ConfigureAwait(false);
        }

        using var archive = ZipFile.OpenRead(ZipPath(pack));
        // Entries stay in archive order. They are matched on the last name part, so
        // "gfx/alpha.ans" counts, and the full name is kept for GetEntry.
        return archive.Entries
            .Where(entry => entry.Name.EndsWith(".ANS", StringComparison.OrdinalIgnoreCase))
            .Select(entry => new AnsiArtFile(entry.FullName, entry.Name, entry.Length, entry.CompressedLength))
            .ToList();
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

        // For an online pack this is the cache path, so GetFilesAsync must already have downloaded
        // it.
        using var archive = ZipFile.OpenRead(ZipPath(pack));
        var entry = archive.GetEntry(file.EntryName)
            ?? throw new FileNotFoundException($"{file.EntryName} is not in {pack.FileName}.");
        // The whole entry is copied because ReadDocument finds the SAUCE record from the end of
        // the data.
        using var memory = new MemoryStream();
        await using (var stream = entry.Open())
        {
            await stream.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        }

        return ReadDocument(memory.ToArray());
    }

    /// <summary>
    /// Lists the site, then the local art. When the site can't be reached, the cache stands in
    /// for it, and the failure is thrown only when nothing at all is left to list.
    /// </summary>
    private async Task<List<T>> ListOnlineThenLocalAsync<T>(
        Func<Task<IEnumerable<T>>> online,
        Func<IEnumerable<T>> cached,
        IEnumerable<T> local,
        CancellationToken cancellationToken)
    {
        var items = new List<T>();
        var localItems = local.ToList();
        // With online use off, neither the site nor the cache is consulted.
        if (_settings.UseOnlineArtSceneLibrary)
        {
            try
            {
                items.AddRange(await online().ConfigureAwait(false));
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancelled call skips this handler, and its exception propagates. Any other
                // failure falls back to the cache. It is rethrown only when the cache and the
                // local list are both empty, e.g. the site is down and no pack of that year exists
                // on disk.
                items.AddRange(cached());
                if (items.Count == 0 && localItems.Count == 0)
                {
                    throw;
                }
            }
        }

        // Local items always follow the online or cached ones.
        items.AddRange(localItems);
        return items;
    }

    private static async Task<IEnumerable<string>> GetLinksAsync(string url, CancellationToken cancellationToken)
    {
        // GetStringAsync throws on a non-success status, which triggers the caller's cache
        // fallback.
        var page = await Http.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
        return HrefPattern().Matches(page).Select(match => match.Groups[1].Value);
    }

    private AnsiArtPack OnlinePack(string year, Uri downloadUri)
    {
        // "acid%20pack.ZIP" is unescaped to "acid pack.ZIP" for display and the cache. The last
        // argument is whether that cache file exists when the list is built.
        var fileName = Uri.UnescapeDataString(downloadUri.Segments[^1]);
        return new AnsiArtPack(year, fileName, downloadUri, File.Exists(CachePath(year, fileName)));
    }

    private string CachePath(string year, string fileName) => Path.Combine(_settings.CacheFolder, year, fileName);

    private string ZipPath(AnsiArtPack pack)
        => pack.Kind == AnsiArtPackKind.ArtSceneZip ? CachePath(pack.Year, pack.FileName) : pack.LocalPath!;

    /// <summary>
    /// Downloads a pack that is not cached yet under a temporary name, and moves it into place only
    /// once it is complete.
    /// </summary>
    private async Task DownloadAsync(AnsiArtPack pack, CancellationToken cancellationToken)
    {
        var path = ZipPath(pack);
        if (File.Exists(path))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var partial = path + ".part";
        using (var response = await Http.GetAsync(pack.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(partial);
            await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }

        // The part file was closed when the block above ended, so it can be moved. Until now the
        // cache path does not exist, so an interrupted download is retried next time, and
        // File.Create truncates any leftover part file.
        File.Move(partial, path, true);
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
        // The root first, then each direct subfolder; nothing deeper is searched.
        foreach (var folder in Directory.GetDirectories(root).Prepend(root))
        {
            // Trimming the separator after GetFullPath gives a root passed as "art/" its own name
            // instead of an empty string.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
            // A four-digit subfolder adds only its zips under that year. Any other folder, the
            // root included, becomes one collection if it holds .ANS files, so a folder of text
            // files is left out.
            if (folder != root && IsYear(name))
            {
                packs.AddRange(Zips(folder).Select(path => AnsiArtPack.LocalZip(name, path)));
            }
            else if (AnsiFiles(folder).Any())
            {
                packs.Add(AnsiArtPack.LocalCollection(name, folder));
            }
        }

        // One sort over all years. Callers filter by year, which leaves each year in
        // case-insensitive name order.
        return packs.OrderBy(pack => pack.FileName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsYear(string name) => name.Length == 4 && name.All(char.IsAsciiDigit);

    private static IEnumerable<string> Zips(string folder) => Directory.Exists(folder)
        ? Directory.GetFiles(folder, "*.zip", AnyCase).Order(StringComparer.OrdinalIgnoreCase)
        : [];

    private static IEnumerable<string> AnsiFiles(string folder)
        => Directory.GetFiles(folder, "*.ANS", AnyCase).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits off a trailing SAUCE record, and the comment block before it, and cuts the art at the
    /// first end-of-file mark.
    /// </summary>
    private static AnsiArtDocument ReadDocument(byte[] bytes)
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
            // The block is "COMNT" plus 64 bytes per line, directly before the record. Two
            // comments give 5 + 128 = 133 bytes.
            var commentBlock = 5 + SauceCommentLineLength * sauce.Comments;
            // The block is cut only when its marker sits where the count puts it. Otherwise only
            // the record is removed.
            if (sauce.Comments > 0 && end >= commentBlock && bytes.AsSpan(end - commentBlock, 5).SequenceEqual("COMNT"u8))
            {
                end -= commentBlock;
            }
        }

        // Art stops at the first 0x1A before end, so art, 0x1A, SAUCE yields just the art.
        var endOfFile = Array.IndexOf(bytes, (byte)0x1A, 0, end);
        return new AnsiArtDocument(bytes[..(endOfFile >= 0 ? endOfFile : end)], sauce, bytes.Length);
    }

    [GeneratedRegex("""href\s*=\s*["']([^"']*)["']""", RegexOptions.IgnoreCase)]
    private static partial Regex HrefPattern();

    /// <summary>
    /// Latin-1 maps each byte to one character. Space or NUL padding is trimmed from the right.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> field) => Encoding.Latin1.GetString(field).TrimEnd(' ', '\0');
}
