/*
 * Lets a caller browse an ANSI art library by year, then artpack, then file, and plays the chosen
 * art in chunks. Typed lines arrive through HandleInputAsync, and BrowserMode decides whether a
 * number picks a year, a pack or a file. StartAsync resets the state and loads the years, so it
 * must run before any input is handled. While ViewFileAsync streams a document, HandleRawKey can
 * pause or stop it. The loop and the key handler share only the flags under _playbackSync, and
 * they hand off through a one-shot TaskCompletionSource.
 */
using RetroModemBridge.PluginApi;

namespace RetroModemBridge.Plugin.AnsiArt;

internal sealed class AnsiArtLocalBbsService : ILocalBbsService, ILocalBbsRawKeyHandler
{
    /// <summary>
    /// Picks which list a numbered choice indexes. In Viewing, N and P step between files and B
    /// returns to the file list.
    /// </summary>
    private enum BrowserMode
    {
        Years,
        Packs,
        Files,
        Viewing
    }

    private enum PlaybackState
    {
        Playing,
        Stopped
    }

    /// <summary>
    /// Entries per list page; a typed number is 1-based within the current page.
    /// </summary>
    private const int PageSize = 15;
    /// <summary>
    /// Bytes written between pause and stop checks, so a P or S takes effect within 256 more bytes;
    /// a 1000-byte document goes out as 256, 256, 256 and 232.
    /// </summary>
    private const int PlaybackChunkSize = 256;
    private const int PlaybackHintMilliseconds = 400;
    /// <summary>
    /// Guards _isPlaying, _isPaused, _stopRequested and _playbackStateChanged, which HandleRawKey
    /// changes while ViewFileAsync is streaming.
    /// </summary>
    private readonly object _playbackSync = new();
    private readonly AnsiArtLibraryService _library;
    /// <summary>
    /// One-shot wake-up for a paused playback loop. It is created only when the loop finds playback
    /// paused, and it is completed and cleared on resume, stop or end, so each pause waits on a
    /// fresh one.
    /// </summary>
    private TaskCompletionSource<bool>? _playbackStateChanged;
    private bool _isPlaying;
    private bool _isPaused;
    private bool _stopRequested;
    private List<string> _years = [];
    private List<AnsiArtPack> _packs = [];
    private List<AnsiArtFile> _files = [];
    private AnsiArtPack? _selectedPack;
    private AnsiArtDocument? _selectedDocument;
    private string _selectedYear = string.Empty;
    /// <summary>
    /// Zero-based page of the current list; every change of level resets it to 0.
    /// </summary>
    private int _page;
    /// <summary>
    /// Index into _files of the file last opened, or -1 before any; R, N and P in the viewer start
    /// from it.
    /// </summary>
    private int _currentFileIndex = -1;
    private BrowserMode _mode = BrowserMode.Years;

    public IReadOnlyList<string> Aliases { get; } = ["ANSI", "ART", "ANSILIB"];

    public AnsiArtLocalBbsService(AnsiArtLibraryService library)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
    }

    public string DisplayName => "ANSI Art Library";

    /// <summary>
    /// True only between BeginPlayback and EndPlayback.
    /// </summary>
    public bool WantsRawKeyInput
    {
        get
        {
            lock (_playbackSync)
            {
                return _isPlaying;
            }
        }
    }

    /// <summary>
    /// Returns false when nothing is playing, so the key is not consumed. During playback every
    /// byte is consumed. Only a resume signals the waiter; a pause needs no signal because the loop
    /// reads _isPaused before the next chunk.
    /// </summary>
    public bool HandleRawKey(byte value, ILocalBbsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        lock (_playbackSync)
        {
            if (!_isPlaying)
            {
                return false;
            }

            // Upper-casing lets 'p' and 's' act like 'P' and 'S'.
            var key = char.ToUpperInvariant((char)value);
            if (key == 'P')
            {
                _isPaused = !_isPaused;
                if (!_isPaused)
                {
                    SignalPlaybackStateChangedNoLock();
                }

                return true;
            }

            if (key == 'S')
            {
                // Clearing the pause lets a stop end a paused playback at once.
                _stopRequested = true;
                _isPaused = false;
                SignalPlaybackStateChangedNoLock();
                return true;
            }

            return true;
        }
    }

    public async Task StartAsync(
        ILocalBbsSession session,
        bool directConnect,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Clears selections and lists left from an earlier run, so the browser starts at Years,
        // page 0.
        ResetState();
        if (directConnect)
        {
            session.WriteText("\r\nCONNECT\r\n");
        }

        session.WriteText(AnsiArtScreenBuilder.Loading("Loading ANSI art years..."));
        try
        {
            var years = await _library
                .GetYearsAsync(cancellationToken)
                .ConfigureAwait(false);
            _years = years.ToList();
            session.WriteText(AnsiArtScreenBuilder.Years(
                _years,
                _page,
                PageSize));
        }
        catch (Exception error)
        {
            // On failure _years stays empty, so any number gets the error line until the caller
            // leaves with M or Q.
            session.Log("ANSI Art Library catalog error: " + error.Message);
            session.WriteText(AnsiArtScreenBuilder.Error(
                "Could not load the ARTSCENE/TEXTFILES or local ANSI catalog.",
                error.Message,
                "M = main menu  Q = disconnect"));
        }
    }

    public async Task<PluginSessionResult> HandleInputAsync(
        string input,
        ILocalBbsSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        var trimmed = (input ?? string.Empty).Trim();
        var upper = trimmed.ToUpperInvariant();
        // Quit and menu words are checked first, so they work in every mode, the viewer included.
        if (upper is "Q" or "QUIT" or "BYE" or "X" or "EXIT")
        {
            return PluginSessionResult.Disconnect;
        }

        if (upper is "M" or "MENU" or "MAIN")
        {
            return PluginSessionResult.ReturnToMenu;
        }

        if (trimmed.Length == 0)
        {
            session.WriteText(AnsiArtScreenBuilder.ErrorLine("Enter a listed number or command."));
            return PluginSessionResult.Continue;
        }

        // Viewer routing comes before the B, N and P handling below, because in the viewer those
        // letters mean file list, next file and previous file rather than paging.
        if (_mode == BrowserMode.Viewing)
        {
            return await HandleViewerInputAsync(
                upper,
                session,
                cancellationToken).ConfigureAwait(false);
        }

        // B goes up one level and restarts at page 0. Going from Files to Packs keeps _files,
        // since opening a pack clears it anyway. From Years, B leaves to the main menu.
        if (upper is "B" or "BACK")
        {
            _page = 0;
            if (_mode == BrowserMode.Files)
            {
                _mode = BrowserMode.Packs;
                _selectedDocument = null;
                session.WriteText(AnsiArtScreenBuilder.Packs(
                    _selectedYear,
                    _packs,
                    _page,
                    PageSize));
                return PluginSessionResult.Continue;
            }

            if (_mode == BrowserMode.Packs)
            {
                _mode = BrowserMode.Years;
                _selectedPack = null;
                _files.Clear();
                session.WriteText(AnsiArtScreenBuilder.Years(
                    _years,
                    _page,
                    PageSize));
                return PluginSessionResult.Continue;
            }

            return PluginSessionResult.ReturnToMenu;
        }

        if (upper is "N" or "NEXT")
        {
            // GetTotalPages is at least 1, so with 31 items the pages are 0 to 2, and an empty
            // list stays on page 0.
            var totalPages = GetTotalPages();
            if (_page < totalPages - 1)
            {
                _page++;
            }

            WriteCurrentList(session);
            return PluginSessionResult.Continue;
        }

        if (upper is "P" or "PREV" or "PREVIOUS")
        {
            if (_page > 0)
            {
                _page--;
            }

            WriteCurrentList(session);
            return PluginSessionResult.Continue;
        }

        // The default arm covers Viewing, which was already handled above.
        return _mode switch
        {
            BrowserMode.Years => await HandleYearSelectionAsync(
                trimmed,
                session,
                cancellationToken).ConfigureAwait(false),
            BrowserMode.Packs => await HandlePackSelectionAsync(
                trimmed,
                session,
                cancellationToken).ConfigureAwait(false),
            BrowserMode.Files => await HandleFileSelectionAsync(
                trimmed,
                session,
                cancellationToken).ConfigureAwait(false),
            _ => PluginSessionResult.Continue
        };
    }

    /// <summary>
    /// B returns to the file list at the same _page, because opening a file does not change the
    /// page. _selectedPack is non-null here, since ViewFileAsync only enters Viewing after checking
    /// it.
    /// </summary>
    private async Task<PluginSessionResult> HandleViewerInputAsync(
        string upper,
        ILocalBbsSession session,
        CancellationToken cancellationToken)
    {
        if (upper is "B" or "BACK")
        {
            _mode = BrowserMode.Files;
            _selectedDocument = null;
            session.WriteText(AnsiArtScreenBuilder.Files(
                _selectedPack!,
                _files,
                _page,
                PageSize));
            return PluginSessionResult.Continue;
        }

        if (upper is "I" or "INFO")
        {
            session.WriteText(AnsiArtScreenBuilder.Info(
                _selectedYear,
                _selectedPack,
                _files,
                _currentFileIndex,
                _selectedDocument));
            return PluginSessionResult.Continue;
        }

        // After a failed load this retries the same index, matching the "R = retry" hint in the
        // error screen.
        if (upper is "R" or "REPLAY")
        {
            await ViewFileAsync(
                _currentFileIndex,
                session,
                cancellationToken).ConfigureAwait(false);
            return PluginSessionResult.Continue;
        }

        if (upper is "N" or "NEXT")
        {
            if (_files.Count > 0)
            {
                // Wraps around the list, and adding Count keeps the value non-negative. With 5
                // files, index 4 goes to (4+1+5)%5 = 0, and going back from index 0 gives
                // (0-1+5)%5 = 4.
                var next = (_currentFileIndex + 1 + _files.Count) % _files.Count;
                await ViewFileAsync(
                    next,
                    session,
                    cancellationToken).ConfigureAwait(false);
            }

            return PluginSessionResult.Continue;
        }

        if (upper is "P" or "PREV" or "PREVIOUS")
        {
            if (_files.Count > 0)
            {
                var previous = (_currentFileIndex - 1 + _files.Count) % _files.Count;
                await ViewFileAsync(
                    previous,
                    session,
                    cancellationToken).ConfigureAwait(false);
            }

            return PluginSessionResult.Continue;
        }

        session.WriteText(AnsiArtScreenBuilder.ErrorLine("Use N/P, R replay, I info, B back, M menu, or Q quit."));
        return PluginSessionResult.Continue;
    }

    private async Task<PluginSessionResult> HandleYearSelectionAsync(
        string choice,
        ILocalBbsSession session,
        CancellationToken cancellationToken)
    {
        // The choice is relative to the shown page, so on page 1, choice 2 is _years[16].
        var pageYears = GetPage(_years);
        if (!int.TryParse(choice, out var index) || index < 1 || index > pageYears.Count)
        {
            session.WriteText(AnsiArtScreenBuilder.ErrorLine(
                "Enter a listed number, N/P, B back, M menu, or Q quit."));
            return PluginSessionResult.Continue;
        }

        _selectedYear = pageYears[index - 1];
        _page = 0;
        // The mode switches and the old pack list is dropped before loading, so on failure B
        // returns to years and no pack of the year before can be listed or opened.
        _mode = BrowserMode.Packs;
        _packs.Clear();
        session.WriteText(AnsiArtScreenBuilder.Loading($"Loading artpacks for {_selectedYear}..."));
        try
        {
            var packs = await _library
                .GetPacksAsync(_selectedYear, cancellationToken)
                .ConfigureAwait(false);
            _packs = packs.ToList();
            session.WriteText(AnsiArtScreenBuilder.Packs(
                _selectedYear,
                _packs,
                _page,
                PageSize));
        }
        catch (Exception error)
        {
            session.Log("ANSI Art Library pack-list error: " + error.Message);
            session.WriteText(AnsiArtScreenBuilder.Error(
                $"Could not load artpacks for {_selectedYear}.",
                error.Message,
                "B = years  M = main menu  Q = disconnect"));
        }

        return PluginSessionResult.Continue;
    }

    private async Task<PluginSessionResult> HandlePackSelectionAsync(
        string choice,
        ILocalBbsSession session,
        CancellationToken cancellationToken)
    {
        var pagePacks = GetPage(_packs);
        if (!int.TryParse(choice, out var index) || index < 1 || index > pagePacks.Count)
        {
            session.WriteText(AnsiArtScreenBuilder.ErrorLine(
                "Enter a listed number, N/P, B back, M menu, or Q quit."));
            return PluginSessionResult.Continue;
        }

        // Mode and file list change before the load. If the load fails, the list is empty and B
        // returns to packs.
        _selectedPack = pagePacks[index - 1];
        _page = 0;
        _mode = BrowserMode.Files;
        _files.Clear();
        // Local or cached packs need no download, so the loading text differs.
        session.WriteText(AnsiArtScreenBuilder.Loading(
            _selectedPack.IsLocal || _selectedPack.IsCached
                ? $"Opening {_selectedPack.FileName}..."
                : $"Downloading and indexing {_selectedPack.FileName}..."));
        try
        {
            var files = await _library
                .GetFilesAsync(_selectedPack, cancellationToken)
                .ConfigureAwait(false);
            _files = files.ToList();
            session.WriteText(AnsiArtScreenBuilder.Files(
                _selectedPack,
                _files,
                _page,
                PageSize));
        }
        catch (Exception error)
        {
            session.Log("ANSI Art Library pack error: " + error.Message);
            session.WriteText(AnsiArtScreenBuilder.Error(
                $"Could not open artpack {_selectedPack.FileName}.",
                error.Message,
                "B = packs  M = main menu  Q = disconnect"));
        }

        return PluginSessionResult.Continue;
    }

    private async Task<PluginSessionResult> HandleFileSelectionAsync(
        string choice,
        ILocalBbsSession session,
        CancellationToken cancellationToken)
    {
        var pageFiles = GetPage(_files);
        if (!int.TryParse(choice, out var index) || index < 1 || index > pageFiles.Count)
        {
            session.WriteText(AnsiArtScreenBuilder.ErrorLine(
                "Enter a listed number, N/P, B back, M menu, or Q quit."));
            return PluginSessionResult.Continue;
        }

        // Converts the page-relative choice to an absolute index for ViewFileAsync and the
        // wrapping in the viewer. On page 1, choice 3 gives 1*15+3-1 = 17.
        var fileIndex = _page * PageSize + index - 1;
        await ViewFileAsync(
            fileIndex,
            session,
            cancellationToken).ConfigureAwait(false);
        return PluginSessionResult.Continue;
    }

    /// <summary>
    /// A missing pack or an out-of-range index falls back to the file list. Otherwise the mode
    /// becomes Viewing before loading, so after a failure R, B, N and P act as viewer commands on
    /// the same index.
    /// </summary>
    private async Task ViewFileAsync(
        int index,
        ILocalBbsSession session,
        CancellationToken cancellationToken)
    {
        if (_selectedPack is null || index < 0 || index >= _files.Count)
        {
            _mode = BrowserMode.Files;
            session.WriteText(AnsiArtScreenBuilder.Files(
                _selectedPack,
                _files,
                _page,
                PageSize));
            return;
        }

        _currentFileIndex = index;
        _selectedDocument = null;
        _mode = BrowserMode.Viewing;
        var file = _files[index];
        session.WriteText(AnsiArtScreenBuilder.ViewerClear());
        try
        {
            var document = await _library
                .GetDocumentAsync(_selectedPack, file, cancellationToken)
                .ConfigureAwait(false);
            _selectedDocument = document;

            // Playback starts only once the document has loaded, so raw keys are captured only
            // while bytes stream. The finally block clears the flags even if the delay or a write
            // throws or is cancelled.
            BeginPlayback();
            var stopped = false;
            try
            {
                session.WriteText(AnsiArtScreenBuilder.PlaybackHintOverlay());
                await Task
                    .Delay(PlaybackHintMilliseconds, cancellationToken)
                    .ConfigureAwait(false);
                session.WriteText(AnsiArtScreenBuilder.ClearPlaybackOverlay());

                for (var offset = 0;
                     offset < document.DisplayBytes.Length;
                     offset += PlaybackChunkSize)
                {
                    // Checked before each chunk; this blocks while paused.
                    var state = await WaitForPlaybackPermissionAsync(
                        session,
                        cancellationToken).ConfigureAwait(false);
                    if (state == PlaybackState.Stopped)
                    {
                        stopped = true;
                        break;
                    }

                    var length = Math.Min(
                        PlaybackChunkSize,
                        document.DisplayBytes.Length - offset);
                    await session.WriteBytesAsync(
                        document.DisplayBytes.AsMemory(offset, length),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                EndPlayback();
            }

            if (stopped)
            {
                // A stop that arrives while paused returns without clearing the paused overlay, so
                // it is cleared here.
                session.WriteText(AnsiArtScreenBuilder.ClearPlaybackOverlay());
                session.WriteText(AnsiArtScreenBuilder.StoppedFooter(
                    file,
                    index,
                    _files.Count));
            }
            else
            {
                session.WriteText(AnsiArtScreenBuilder.ViewerFooter(
                    file,
                    index,
                    _files.Count));
            }
        }
        catch (Exception error)
        {
            // Also covers a GetDocumentAsync failure before BeginPlayback; a repeat call only
            // resets the flags and signals again.
            EndPlayback();
            session.Log("ANSI Art Library viewer error: " + error.Message);
            session.WriteText(AnsiArtScreenBuilder.Error(
                $"Could not display {file.DisplayName}.",
                error.Message,
                "R = retry  B = file list  M = main menu  Q = disconnect"));
        }
    }

    /// <summary>
    /// Drops any leftover signal, so the first pause creates a new one.
    /// </summary>
    private void BeginPlayback()
    {
        lock (_playbackSync)
        {
            _isPlaying = true;
            _isPaused = false;
            _stopRequested = false;
            _playbackStateChanged = null;
        }
    }

    /// <summary>
    /// The signal wakes a loop that may still be waiting, so it can re-check and return.
    /// </summary>
    private void EndPlayback()
    {
        lock (_playbackSync)
        {
            _isPlaying = false;
            _isPaused = false;
            _stopRequested = false;
            SignalPlaybackStateChangedNoLock();
        }
    }

    /// <summary>
    /// Decides under the lock and awaits outside it, so HandleRawKey is never blocked by the wait.
    /// A stop wins over a pause. The paused overlay is written once per wait and cleared only on
    /// resume. The loop re-checks after each wake-up, because a signal may come from EndPlayback or
    /// from a pause being toggled back on.
    /// </summary>
    private async Task<PlaybackState> WaitForPlaybackPermissionAsync(
        ILocalBbsSession session,
        CancellationToken cancellationToken)
    {
        var pauseOverlayVisible = false;
        while (true)
        {
            Task? stateChanged = null;
            PlaybackState? immediateState = null;
            lock (_playbackSync)
            {
                if (_stopRequested)
                {
                    immediateState = PlaybackState.Stopped;
                }
                else if (!_isPaused)
                {
                    immediateState = PlaybackState.Playing;
                }
                else
                {
                    // Asynchronous continuations keep TrySetResult, which is called while the lock
                    // is held, from running the playback loop inline under that lock.
                    _playbackStateChanged ??= new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    stateChanged = _playbackStateChanged.Task;
                }
            }

            if (immediateState is not null)
            {
                if (pauseOverlayVisible && immediateState == PlaybackState.Playing)
                {
                    session.WriteText(AnsiArtScreenBuilder.ClearPlaybackOverlay());
                }

                return immediateState.Value;
            }

            if (!pauseOverlayVisible)
            {
                session.WriteText(AnsiArtScreenBuilder.PausedOverlay());
                pauseOverlayVisible = true;
            }

            // Cancellation throws here and reaches the catch in ViewFileAsync.
            await stateChanged!.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The caller must hold _playbackSync. The field is cleared before completion, so a later pause
    /// gets a new source.
    /// </summary>
    private void SignalPlaybackStateChangedNoLock()
    {
        var signal = _playbackStateChanged;
        _playbackStateChanged = null;
        signal?.TrySetResult(true);
    }

    /// <summary>
    /// Uses ceiling division with a minimum of one page: 0 items give 1, 15 give 1 and 16 give 2.
    /// </summary>
    private int GetTotalPages()
    {
        var itemCount = _mode switch
        {
            BrowserMode.Years => _years.Count,
            BrowserMode.Packs => _packs.Count,
            BrowserMode.Files => _files.Count,
            _ => 0
        };
        return Math.Max(
            1,
            (int)Math.Ceiling(itemCount / (double)PageSize));
    }

    /// <summary>
    /// Returns the slice for _page; a page past the end comes back empty.
    /// </summary>
    private List<T> GetPage<T>(IReadOnlyList<T> items)
    {
        return items
            .Skip(_page * PageSize)
            .Take(PageSize)
            .ToList();
    }

    private void WriteCurrentList(ILocalBbsSession session)
    {
        session.WriteText(_mode switch
        {
            BrowserMode.Years => AnsiArtScreenBuilder.Years(
                _years,
                _page,
                PageSize),
            BrowserMode.Packs => AnsiArtScreenBuilder.Packs(
                _selectedYear,
                _packs,
                _page,
                PageSize),
            BrowserMode.Files => AnsiArtScreenBuilder.Files(
                _selectedPack,
                _files,
                _page,
                PageSize),
            _ => AnsiArtScreenBuilder.Years(_years, _page, PageSize)
        });
    }

    /// <summary>
    /// Leaves the playback flags alone; BeginPlayback and EndPlayback own those.
    /// </summary>
    private void ResetState()
    {
        _years.Clear();
        _packs.Clear();
        _files.Clear();
        _selectedPack = null;
        _selectedDocument = null;
        _selectedYear = string.Empty;
        _page = 0;
        _currentFileIndex = -1;
        _mode = BrowserMode.Years;
    }
}
