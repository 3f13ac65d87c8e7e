/*
 * Checks the online catalog, its cache and its failures against a small site served by the test
 * process. The constructor finds a free port by opening and closing a TcpListener on port 0,
 * starts an HttpListener there, and leaves ServeAsync running. Stopping that listener makes later
 * requests fail, as if the site were down. Each test gets its own temp cache and art folders.
 */
using System.Net;
using System.Net.Sockets;
using RetroModemBridge.PluginApi;

namespace RetroModemBridge.Plugin.AnsiArt.Tests;

/// <summary>
/// Runs the online catalog against a site that the test serves itself on 127.0.0.1.
/// </summary>
public sealed class OnlineLibraryTests : IDisposable
{
    private static readonly byte[] PieceArt = TestArt.Ascii("\x1b[35monline piece\x1b[0m");
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "ansiart-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _site = new();
    private readonly List<string> _requests = [];
    private readonly RecordingSession _session = new();
    private readonly AnsiArtPluginSettings _settings;
    private readonly ILocalBbsService _service;

    public OnlineLibraryTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _site.Prefixes.Add($"http://127.0.0.1:{port}/");
        _site.Start();
        _ = ServeAsync();
        _settings = new AnsiArtPluginSettings
        {
            ArtSceneUrl = $"http://127.0.0.1:{port}/artpacks/",
            CacheFolder = Path.Combine(_temp, "cache"),
            LocalArtFolder = Path.Combine(_temp, "art")
        };
        _service = new AnsiArtPlugin(_settings).CreateLocalBbsService();
    }

    public void Dispose()
    {
        _site.Close();
        if (Directory.Exists(_temp)) Directory.Delete(_temp, true);
    }

    [Fact]
    public async Task BrowsesTheSiteThenDownloadsAndCachesAPack()
    {
        // A local 1995 zip merges into the site's 1995, so only one year is listed.
        TestArt.Write(Path.Combine(_temp, "art", "1995", "local.zip"), TestArt.Zip(("LOCAL.ANS", PieceArt)));
        var years = await StartAsync();
        Assert.Contains("[01] 1995", years);
        Assert.DoesNotContain("[02]", years);
        var packs = await SendAsync("1");
        // Site packs come before local ones, and nothing is cached yet.
        Assert.True(packs.IndexOf("acid pack.ZIP") < packs.IndexOf("local.zip"));
        Assert.DoesNotContain("[cached]", packs);

        var files = await SendAsync("1");
        // Opening the pack downloads it. The cache file keeps the unescaped name, with its space.
        Assert.Contains("Downloading and indexing acid pack.ZIP...", files);
        Assert.Contains("PIECE.ANS", files);
        Assert.DoesNotContain("FILE_ID.DIZ", files);
        Assert.True(File.Exists(Path.Combine(_temp, "cache", "1995", "acid pack.ZIP")));
        await _service.HandleInputAsync("1", _session, CancellationToken.None);
        Assert.Equal(PieceArt, _session.Take().Bytes);

        await SendAsync("B");
        await SendAsync("B");
        await SendAsync("B");
        // Back at the year list, 1995 now marks the pack as cached.
        Assert.Contains("acid pack.ZIP\x1b[32m [cached]", await SendAsync("1"));
    }

    [Fact]
    public async Task SiteDownListsCachedPacks()
    {
        // Only the cache knows 1994. With the site stopped, years and packs come from the cache,
        // and the zip opens without a download.
        TestArt.Write(Path.Combine(_temp, "cache", "1994", "kept.zip"), TestArt.Zip(("KEPT.ANS", PieceArt)));
        _site.Stop();

        Assert.Contains("[01] 1994", await StartAsync());
        Assert.Contains("kept.zip\x1b[32m [cached]", await SendAsync("1"));
        var files = await SendAsync("1");
        Assert.Contains("Opening kept.zip...", files);
        Assert.Contains("KEPT.ANS", files);
    }

    [Fact]
    public async Task FailedPackListLeavesNoPacksOfTheYearBefore()
    {
        // Years are 1994 from disk and 1995 from the site. 1994's pack list is opened, then left.
        TestArt.Write(Path.Combine(_temp, "art", "1994", "old.zip"), TestArt.Zip(("OLD.ANS", PieceArt)));
        await StartAsync();
        await SendAsync("1");
        await SendAsync("B");
        _site.Stop();

        // 1995 has neither cache nor local packs, so the failure surfaces. The next 1 must not
        // reach 1994's old list.
        Assert.Contains("Could not load artpacks for 1995.", await SendAsync("2"));
        Assert.Contains("Enter a listed number", await SendAsync("1"));
    }

    [Fact]
    public async Task FailedDownloadLeavesNoFilesOfThePackBefore()
    {
        TestArt.Write(Path.Combine(_temp, "art", "1995", "local.zip"), TestArt.Zip(("LOCAL.ANS", PieceArt)));
        await StartAsync();
        await SendAsync("1");
        await SendAsync("2");
        await SendAsync("B");
        _site.Stop();

        // The pack list is still shown, but the download fails. The earlier LOCAL.ANS list must
        // not answer the next 1.
        Assert.Contains("Could not open artpack acid pack.ZIP.", await SendAsync("1"));
        Assert.Contains("Enter a listed number", await SendAsync("1"));
    }

    [Fact]
    public async Task SiteDownWithNothingCachedShowsTheError()
    {
        _site.Stop();

        Assert.Contains("Could not load the ARTSCENE/TEXTFILES or local ANSI catalog.", await StartAsync());
    }

    [Fact]
    public async Task OnlineOffMakesNoRequestAndListsNoCache()
    {
        TestArt.Write(Path.Combine(_temp, "cache", "1994", "kept.zip"), TestArt.Zip(("KEPT.ANS", PieceArt)));
        // The cached zip is ignored too, since the cache only stands in for the site.
        _settings.UseOnlineArtSceneLibrary = false;

        Assert.Contains("No live, cached, or local ANSI art is available.", await StartAsync());
        // ServeAsync adds to the list on another thread, hence the lock.
        lock (_requests) Assert.Empty(_requests);
    }

    private async Task ServeAsync()
    {
        // Keys are raw request URLs, so the pack is found only by its escaped name. The index
        // holds one year link and two links that must be dropped.
        var pages = new Dictionary<string, byte[]>
        {
            ["/artpacks/"] = TestArt.Ascii("<a href=\"1995/\">1995/</a> <A HREF='/icons/1996.gif'> <a href=\"README.TXT\">"),
            ["/artpacks/1995/"] = TestArt.Ascii("<a href=\"../\">Up</a> <a href=\"acid%20pack.ZIP\">acid pack</a> <a href=\"notes.txt\">"),
            ["/artpacks/1995/acid%20pack.ZIP"] = TestArt.Zip(("PIECE.ANS", PieceArt), ("FILE_ID.DIZ", TestArt.Ascii("about")))
        };
        while (true)
        {
            HttpListenerContext context;
            try
            {
                // Throws once the listener is stopped or closed, which ends the loop.
                context = await _site.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            lock (_requests) _requests.Add(context.Request.RawUrl!);
            // Anything not in the table gets 404, which the library treats as a failure.
            if (pages.TryGetValue(context.Request.RawUrl!, out var body)) context.Response.OutputStream.Write(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    private async Task<string> StartAsync()
    {
        await _service.StartAsync(_session, true, CancellationToken.None);
        return _session.Take().Text;
    }

    private async Task<string> SendAsync(string line)
    {
        await _service.HandleInputAsync(line, _session, CancellationToken.None);
        return _session.Take().Text;
    }
}
