/*
 * Drives the service with typed lines against a throwaway art tree, with online use off. It covers
 * listings, viewing, SAUCE info, raw keys and exits. The constructor writes the tree into a fresh
 * temp folder per test, and Dispose deletes it. Each helper sends one line, requires Continue, and
 * takes only what the session recorded since the previous step.
 */
using RetroModemBridge.PluginApi;

namespace RetroModemBridge.Plugin.AnsiArt.Tests;

public sealed class LocalLibraryTests : IDisposable
{
    /// <summary>
    /// 7 + 800 + 4 = 811 bytes, more than two 256-byte stream chunks, which the raw-key test relies
    /// on.
    /// </summary>
    private static readonly byte[] ZetaArt = TestArt.Ascii("\x1b[1;31m" + new string('#', 800) + "\x1b[0m");
    private static readonly byte[] CommentedArt = TestArt.Ascii("\x1b[32mcommented piece\x1b[0m");
    private static readonly byte[] PlainArt = TestArt.Ascii("\x1b[34mplain piece\x1b[0m");
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "ansiart-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingSession _session = new();
    private readonly AnsiArtPluginSettings _settings;
    private readonly ILocalBbsService _service;

    public LocalLibraryTests()
    {
        var art = Path.Combine(_temp, "mine");
        // ZETA.ANS ends with 0x1A and a SAUCE record. readme.txt must not be listed. gfx/alpha.ans
        // must be, despite the subfolder and lower case.
        TestArt.Write(Path.Combine(art, "1996", "zeta.zip"), TestArt.Zip(
            ("ZETA.ANS", TestArt.Join(ZetaArt, [0x1A], TestArt.Sauce("Zeta", "Artist", "Group", "19961231"))),
            ("readme.txt", TestArt.Ascii("not art")),
            ("gfx/alpha.ans", TestArt.Ascii("alpha"))));
        TestArt.Write(Path.Combine(art, "1996", "alpha.zip"), TestArt.Zip(("ONE.ANS", PlainArt)));
        TestArt.Write(Path.Combine(art, "loose.zip"), TestArt.Zip(("LOOSE.ANS", PlainArt)));
        // Two comments put a COMNT block before the record. A.ANS has no 0x1A, so only the trailer
        // cut leaves CommentedArt.
        TestArt.Write(Path.Combine(art, "Collection", "A.ANS"), TestArt.Join(
            CommentedArt,
            TestArt.Sauce("Commented", "Artist", "Group", "20240101", "first comment", "second comment")));
        TestArt.Write(Path.Combine(art, "Collection", "B.ANS"), PlainArt);
        // TOP.ANS makes the root itself a collection named mine. notes holds no art and must not
        // appear.
        TestArt.Write(Path.Combine(art, "TOP.ANS"), PlainArt);
        TestArt.Write(Path.Combine(art, "notes", "readme.txt"), TestArt.Ascii("no art here"));
        _settings = new AnsiArtPluginSettings
        {
            LocalArtFolder = art,
            CacheFolder = Path.Combine(_temp, "cache"),
            UseOnlineArtSceneLibrary = false
        };
        // The service reads this same settings object, so a test can change it after construction.
        _service = new AnsiArtPlugin(_settings).CreateLocalBbsService();
    }

    public void Dispose() => Directory.Delete(_temp, true);

    [Fact]
    public async Task BrowsesYearsPacksAndFilesThenViewsAPiece()
    {
        // LOCAL holds loose.zip and two collections, listed as Collection, loose.zip, mine.
        AssertInOrder(await StartAsync(), "[01] 1996", "[02] LOCAL");
        var local = await SendAsync("2");
        AssertInOrder(local, "Collection", "[local]", "loose.zip", "[local]", "mine", "[local]");
        Assert.DoesNotContain("notes", local);

        await SendAsync("B");
        // B returns to the years. 1996 then lists alpha.zip before zeta.zip, even though zeta.zip
        // was written first.
        AssertInOrder(await SendAsync("1"), "alpha.zip", "zeta.zip");
        var files = await SendAsync("2");
        // The file list keeps archive order and leaves out readme.txt.
        AssertInOrder(files, "ZETA.ANS", "alpha.ans");
        Assert.DoesNotContain("readme.txt", files);

        var (text, bytes) = await ViewAsync("1");
        // The 0x1A byte and the SAUCE record are gone, leaving exactly the art.
        Assert.Equal(ZetaArt, bytes);
        Assert.Contains("1/2  ZETA.ANS", text);
    }

    [Fact]
    public async Task InfoShowsTheSauceFields()
    {
        await OpenZetaAsync();
        await ViewAsync("1");

        var info = await SendAsync("I");

        Assert.Contains("SAUCE 00", info);
        // Ordinal matches ending in "\r\n" prove the title's spaces and the author's NULs were
        // trimmed.
        Assert.Contains("Title : Zeta\r\n", info, StringComparison.Ordinal);
        Assert.Contains("Author: Artist\r\n", info, StringComparison.Ordinal);
        Assert.Contains("Group : Group\r\n", info, StringComparison.Ordinal);
        Assert.Contains("Date  : 19961231\r\n", info);
        Assert.Contains("TInfo : 80 x 25", info);
    }

    [Fact]
    public async Task DisplayBytesLeaveOutTheCommentBlockAndSauceRecord()
    {
        await StartAsync();
        await SendAsync("2");
        await SendAsync("1");

        Assert.Equal(CommentedArt, (await ViewAsync("1")).Bytes);
        Assert.Contains("Title : Commented\r\n", await SendAsync("I"));
        // N moves to B.ANS, which has no trailer, so info finds no SAUCE.
        Assert.Equal(PlainArt, (await ViewAsync("N")).Bytes);
        Assert.Contains("No SAUCE metadata found.", await SendAsync("I"));
    }

    [Fact]
    public async Task ViewerWrapsRepeatsAndGoesBackToTheFileList()
    {
        await OpenZetaAsync();
        Assert.Contains("2/2  alpha.ans", (await ViewAsync("2")).Text);

        // N past the last file wraps to the first, and P wraps back. R resends the same piece.
        Assert.Contains("1/2  ZETA.ANS", (await ViewAsync("N")).Text);
        Assert.Contains("2/2  alpha.ans", (await ViewAsync("P")).Text);
        var replay = await ViewAsync("R");
        Assert.Contains("2/2  alpha.ans", replay.Text);
        Assert.Equal(TestArt.Ascii("alpha"), replay.Bytes);

        AssertInOrder(await SendAsync("B"), "[01] ", "ZETA.ANS", "[02] ", "alpha.ans");
    }

    [Fact]
    public async Task RawKeysPauseResumeAndStopAPieceMidStream()
    {
        await OpenZetaAsync();
        var keys = (ILocalBbsRawKeyHandler)_service;
        var written = new SemaphoreSlim(0);
        var release = new SemaphoreSlim(0);
        // Each chunk waits here until the test releases it, so keys land at known points of the
        // stream.
        _session.OnChunk = async () =>
        {
            written.Release();
            await release.WaitAsync();
        };

        var viewing = _service.HandleInputAsync("1", _session, CancellationToken.None);
        Assert.True(await written.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(keys.WantsRawKeyInput);
        // p arrives while the first chunk is held, so once it is released the stream pauses after
        // 256 bytes.
        Assert.True(keys.HandleRawKey((byte)'p', _session));
        release.Release();
        await WaitUntilAsync(() => _session.Text.Contains("PAUSED"));
        Assert.Equal(256, _session.Bytes.Length);

        // Upper-case P resumes. s then stops during the second chunk, leaving 512 of the 811
        // bytes.
        Assert.True(keys.HandleRawKey((byte)'P', _session));
        Assert.True(await written.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(keys.HandleRawKey((byte)'s', _session));
        release.Release();

        // Stopping keeps the caller in the service and ends raw key input.
        Assert.Equal(PluginSessionResult.Continue, await viewing);
        Assert.Equal(ZetaArt[..512], _session.Bytes);
        Assert.Contains("STOPPED  1/2  ZETA.ANS", _session.Text);
        Assert.False(keys.WantsRawKeyInput);
    }

    [Fact]
    public async Task EmptyLineAndUnlistedNumberGiveTheErrorLine()
    {
        await StartAsync();

        // At the year list, a blank line and a number past the two years give different messages.
        Assert.Contains("Enter a listed number or command.", await SendAsync("  "));
        Assert.Contains("Enter a listed number, N/P, B back, M menu, or Q quit.", await SendAsync("3"));
    }

    [Fact]
    public async Task MenuAndQuitLeaveTheService()
    {
        await StartAsync();

        Assert.Equal(PluginSessionResult.ReturnToMenu, await _service.HandleInputAsync("m", _session, CancellationToken.None));
        Assert.Equal(PluginSessionResult.Disconnect, await _service.HandleInputAsync("Q", _session, CancellationToken.None));
    }

    [Fact]
    public async Task LocalArtOffListsNothing()
    {
        // With online use also off, no source is left, so an empty catalog is reported rather than
        // an error.
        _settings.UseLocalAnsiPacks = false;

        Assert.Contains("No live, cached, or local ANSI art is available.", await StartAsync());
    }

    private async Task<string> StartAsync()
    {
        await _service.StartAsync(_session, true, CancellationToken.None);
        return _session.Take().Text;
    }

    private async Task OpenZetaAsync()
    {
        await StartAsync();
        await SendAsync("1");
        await SendAsync("2");
    }

    private async Task<string> SendAsync(string line) => (await ViewAsync(line)).Text;

    private async Task<(string Text, byte[] Bytes)> ViewAsync(string line)
    {
        Assert.Equal(PluginSessionResult.Continue, await _service.HandleInputAsync(line, _session, CancellationToken.None));
        return _session.Take();
    }

    private static void AssertInOrder(string text, params string[] parts)
    {
        // Each part is searched from where the previous one ended, so the parts must appear in
        // order without overlapping.
        var position = 0;
        foreach (var part in parts)
        {
            position = text.IndexOf(part, position, StringComparison.Ordinal);
            Assert.True(position >= 0, $"'{part}' missing or out of order in: {text}");
            position += part.Length;
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 10 ms and fails after about 10 seconds.
        for (var waited = 0; !condition(); waited += 10)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(10);
        }
    }
}
