/*
 * Builds the complete ANSI escape-code strings for each screen of a terminal ANSI art browser:
 * year, pack and file lists, viewer footers, playback overlays, info and error screens. Each
 * builder returns one string for the caller to send and keeps no state between calls. The three
 * list screens share the same paging helpers, which clamp the requested page so an out-of-range
 * index shows the nearest valid page instead of failing. Most screens clear and home the cursor,
 * draw a boxed header, and end with the RMB> prompt, leaving bright white active so typed input
 * appears in that color.
 */
using System.Text;

namespace RetroModemBridge.Plugin.AnsiArt;

internal static class AnsiArtScreenBuilder
{
    /// <summary>
    /// Full-screen placeholder drawn while work is in progress; unlike the list screens it has no
    /// prompt, so no input is expected yet.
    /// </summary>
    internal static string Loading(string message)
    {
        return AnsiCodes.Clear + AnsiCodes.Home + Header("RetroModem Bridge", "ANSI ART LIBRARY") +
               AnsiCodes.Line(AnsiCodes.Cyan, $"  {message}\r\n") + AnsiCodes.Line(AnsiCodes.Dim, "  Please wait...\r\n");
    }

    internal static string Years(IReadOnlyList<string> years, int page, int pageSize)
    {
        // TotalPages is at least 1, so an empty list still reads "Page 1/1". For example, 25 years
        // at pageSize 10 gives 3 pages, and a requested page 7 is clamped to 2, showing items 21
        // to 25 as "Page 3/3".
        var totalPages = TotalPages(years.Count, pageSize);
        page = ClampPage(page, totalPages);
        var visible = Page(years, page, pageSize);
        var sb = new StringBuilder();
        sb.Append(AnsiCodes.Clear).Append(AnsiCodes.Home);
        sb.Append(Header("RetroModem Bridge", "ANSI ART LIBRARY - YEARS"));
        sb.Append(AnsiCodes.Line(AnsiCodes.Cyan, "  Source: artscene.textfiles.com/artpacks/ + local ANSI art\r\n"));
        sb.Append(AnsiCodes.Line(AnsiCodes.Dim, "  Online artpacks download only when selected and are cached locally.\r\n\r\n"));
        // Items are numbered from 01 on every page, so a selection number is relative to the
        // visible page and the caller must add page * pageSize to reach the full list.
        if (visible.Count == 0)
            sb.Append(AnsiCodes.Line(AnsiCodes.Yellow, "  No live, cached, or local ANSI art is available.\r\n"));
        else
            for (var i = 0; i < visible.Count; i++)
                sb.Append(AnsiCodes.Line(AnsiCodes.BrightWhite, $"  [{i + 1:00}] {visible[i]}\r\n"));
        // The page index is zero-based internally and shown one-based.
        sb.Append(AnsiCodes.Line(AnsiCodes.Dim, $"\r\n  Page {page + 1}/{totalPages}  N/P = page  B = back  M = menu  Q = disconnect\r\n"));
        return sb.Append(Prompt()).ToString();
    }

    internal static string Packs(string year, IReadOnlyList<AnsiArtPack> packs, int page, int pageSize)
    {
        var totalPages = TotalPages(packs.Count, pageSize);
        page = ClampPage(page, totalPages);
        var visible = Page(packs, page, pageSize);
        var sb = new StringBuilder();
        sb.Append(AnsiCodes.Clear).Append(AnsiCodes.Home);
        sb.Append(Header("ANSI Art Library", $"ARTPACKS - {year}"));
        if (visible.Count == 0)
            sb.Append(AnsiCodes.Line(AnsiCodes.Yellow, "  No artpacks or local collections found for this selection.\r\n"));
        else
            for (var i = 0; i < visible.Count; i++)
            {
                var pack = visible[i];
                // A local pack is tagged local even if it is also cached; packs that are neither
                // get no tag.
                var source = pack.IsLocal ? " [local]" : pack.IsCached ? " [cached]" : string.Empty;
                // Names longer than 48 characters keep 47 and end with "~", so long names cannot
                // wrap the line.
                sb.Append(AnsiCodes.BrightWhite).Append($"  [{i + 1:00}] ").Append(AnsiCodes.Cyan).Append(Truncate(pack.FileName, 48))
                    .Append(AnsiCodes.Green).Append(source).Append(AnsiCodes.Reset).Append("\r\n");
            }
        sb.Append(AnsiCodes.Line(AnsiCodes.Dim, $"\r\n  Page {page + 1}/{totalPages}  N/P = page  B = years  M = menu  Q = disconnect\r\n"));
        return sb.Append(Prompt()).ToString();
    }

    internal static string Files(AnsiArtPack? pack, IReadOnlyList<AnsiArtFile> files, int page, int pageSize)
    {
        var totalPages = TotalPages(files.Count, pageSize);
        page = ClampPage(page, totalPages);
        var visible = Page(files, page, pageSize);
        // A null pack still renders, with a generic title in the header.
        var packName = pack?.FileName ?? "ARTPACK";
        var sb = new StringBuilder();
        sb.Append(AnsiCodes.Clear).Append(AnsiCodes.Home);
        sb.Append(Header("ANSI Art Library", Truncate(packName, 38)));
        if (visible.Count == 0)
            sb.Append(AnsiCodes.Line(AnsiCodes.Yellow, "  This pack contains no viewable .ANS entries.\r\n"));
        else
            for (var i = 0; i < visible.Count; i++)
            {
                var file = visible[i];
                // The name is truncated and then padded to exactly 44 columns so the size column
                // lines up on every row.
                sb.Append(AnsiCodes.BrightWhite).Append($"  [{i + 1:00}] ").Append(AnsiCodes.Cyan)
                    .Append(Truncate(file.DisplayName, 44).PadRight(44)).Append(AnsiCodes.Dim).Append(' ').Append(FormatBytes(file.Length)).Append(AnsiCodes.Reset).Append("\r\n");
            }
        sb.Append(AnsiCodes.Line(AnsiCodes.Dim, $"\r\n  Page {page + 1}/{totalPages}  N/P = page  B = packs  M = menu  Q = disconnect\r\n"));
        return sb.Append(Prompt()).ToString();
    }

    /// <summary>
    /// The reset after clearing makes the art start from default attributes rather than whatever
    /// the previous screen left active.
    /// </summary>
    internal static string ViewerClear() => AnsiCodes.Clear + AnsiCodes.Home + AnsiCodes.Reset;

    /// <summary>
    /// Appended after the art has been drawn. The leading reset keeps the art's last colors from
    /// bleeding into the footer. The index is zero-based, so index 0 of 12 prints "1/12".
    /// </summary>
    internal static string ViewerFooter(AnsiArtFile file, int index, int count)
    {
        var sb = new StringBuilder();
        sb.Append(AnsiCodes.Reset).Append("\r\n");
        sb.Append(AnsiCodes.Line(AnsiCodes.Dim, $"  ANSI Art Library  {index + 1}/{count}  {Truncate(file.DisplayName, 38)}\r\n"));
        sb.Append(AnsiCodes.Line(
            AnsiCodes.Yellow,
            "  N = next  P = previous  R = replay  I = info  B = back  M = menu  Q = quit\r\n"));
        return sb.Append(Prompt()).ToString();
    }

    /// <summary>
    /// Same layout as ViewerFooter, but the status line reads STOPPED in yellow so the user sees
    /// that playback was cut short.
    /// </summary>
    internal static string StoppedFooter(AnsiArtFile file, int index, int count)
    {
        var sb = new StringBuilder();
        sb.Append(AnsiCodes.Reset).Append("\r\n");
        sb.Append(AnsiCodes.Line(
            AnsiCodes.Yellow,
            $"  STOPPED  {index + 1}/{count}  {Truncate(file.DisplayName, 38)}\r\n"));
        sb.Append(AnsiCodes.Line(
            AnsiCodes.Yellow,
            "  N = next  P = previous  R = replay  I = info  B = back  M = menu  Q = quit\r\n"));
        return sb.Append(Prompt()).ToString();
    }

    internal static string PlaybackHintOverlay()
    {
        return StatusOverlay($"{AnsiCodes.Yellow}ANSI playback: P Pause   S Stop{AnsiCodes.Reset}");
    }

    internal static string PausedOverlay()
    {
        return StatusOverlay($"{AnsiCodes.Yellow}PAUSED - P Resume   S Stop{AnsiCodes.Reset}");
    }

    /// <summary>
    /// Blanks the status row without moving the drawing cursor, which erases whichever playback
    /// overlay is showing.
    /// </summary>
    internal static string ClearPlaybackOverlay()
    {
        return AnsiCodes.SaveCursor + AnsiCodes.StatusRow + AnsiCodes.ClearLine + AnsiCodes.RestoreCursor;
    }

    /// <summary>
    /// Saves the cursor, jumps to row 24, clears that line, writes the text and restores the
    /// cursor, so art that is still drawing continues from where it was.
    /// </summary>
    private static string StatusOverlay(string text)
    {
        return AnsiCodes.SaveCursor + AnsiCodes.StatusRow + AnsiCodes.ClearLine + " " + text + AnsiCodes.RestoreCursor;
    }

    internal static string Info(string year, AnsiArtPack? pack, IReadOnlyList<AnsiArtFile> files, int currentIndex, AnsiArtDocument? document)
    {
        var sb = new StringBuilder();
        sb.Append(AnsiCodes.Clear).Append(AnsiCodes.Home);
        // An out-of-range index, including -1, gives null. The file block is then skipped, but
        // SAUCE details are still shown if a document is supplied.
        var file = currentIndex >= 0 && currentIndex < files.Count ? files[currentIndex] : null;
        sb.Append(Header("ANSI Art Library", "ARTWORK INFO"));
        if (file != null)
        {
            sb.Append(AnsiCodes.Line(AnsiCodes.BrightWhite, $"  File: {file.DisplayName}\r\n"));
            sb.Append(AnsiCodes.Line(AnsiCodes.Cyan, $"  Pack: {pack?.FileName ?? string.Empty}\r\n"));
            sb.Append(AnsiCodes.Line(AnsiCodes.Cyan, $"  Year: {year}\r\n"));
            sb.Append(AnsiCodes.Line(AnsiCodes.Dim, $"  ANSI bytes: {FormatBytes(file.Length)}\r\n\r\n"));
        }
        // A null document and a document without a SAUCE record both produce the same notice.
        var sauce = document?.Sauce;
        if (sauce == null)
            sb.Append(AnsiCodes.Line(AnsiCodes.Yellow, "  No SAUCE metadata found.\r\n"));
        else
        {
            sb.Append(AnsiCodes.Line(AnsiCodes.BrightWhite, $"  SAUCE {sauce.Version}\r\n"));
            sb.Append(AnsiCodes.Line(AnsiCodes.Cyan, $"  Title : {ValueOrNone(sauce.Title)}\r\n"));
            sb.Append(AnsiCodes.Line(AnsiCodes.Cyan, $"  Author: {ValueOrNone(sauce.Author)}\r\n"));
            sb.Append(AnsiCodes.Line(AnsiCodes.Cyan, $"  Group : {ValueOrNone(sauce.Group)}\r\n"));
            sb.Append(AnsiCodes.Line(AnsiCodes.Cyan, $"  Date  : {ValueOrNone(sauce.Date)}\r\n"));
            // The TInfo line appears only when either value is positive; two zeros omit it.
            if (sauce.TInfo1 > 0 || sauce.TInfo2 > 0)
                sb.Append(AnsiCodes.Line(AnsiCodes.Dim, $"  TInfo : {sauce.TInfo1} x {sauce.TInfo2}\r\n"));
        }
        sb.Append(AnsiCodes.Line(AnsiCodes.Dim, "\r\n  R = replay  N/P = next/previous  B = file list  M = menu\r\n"));
        return sb.Append(Prompt()).ToString();
    }

    internal static string Error(string title, string detail, string choices)
    {
        var sb = new StringBuilder();
        sb.Append(AnsiCodes.Clear).Append(AnsiCodes.Home);
        sb.Append(Header("ANSI Art Library", "ERROR"));
        sb.Append(AnsiCodes.Line(AnsiCodes.Red, $"  {title}\r\n\r\n"));
        // The detail is limited to 64 characters, so a long exception message stays on one line.
        sb.Append(AnsiCodes.Line(AnsiCodes.Dim, $"  {Truncate(detail, 64)}\r\n\r\n"));
        sb.Append(AnsiCodes.Line(AnsiCodes.Yellow, $"  {choices}\r\n"));
        return sb.Append(Prompt()).ToString();
    }

    /// <summary>
    /// Appended below the current screen without clearing it, then followed by a fresh prompt.
    /// </summary>
    internal static string ErrorLine(string message) => AnsiCodes.Line(AnsiCodes.Red, $"\r\n  {message}\r\n") + Prompt();

    private static string Header(string title, string subTitle)
    {
        // Both lines are padded and then cut to exactly 38 characters, so the right border of the
        // box stays aligned whatever the input length.
        var lineOne = title.PadRight(38).Substring(0, 38);
        var lineTwo = subTitle.PadRight(38).Substring(0, 38);
        var sb = new StringBuilder();
        // Bold is sent explicitly after the color, so the box is drawn bold.
        sb.Append(AnsiCodes.BrightBlue).Append("\u001B[1m");
        sb.Append("  ╔════════════════════════════════════════╗\r\n");
        sb.Append("  ║ ").Append(AnsiCodes.BrightWhite).Append(lineOne).Append(AnsiCodes.BrightBlue).Append(" ║\r\n");
        sb.Append("  ║ ").Append(AnsiCodes.Magenta).Append(lineTwo).Append(AnsiCodes.BrightBlue).Append(" ║\r\n");
        sb.Append("  ╚════════════════════════════════════════╝\r\n\r\n");
        return sb.ToString();
    }

    private static string Prompt() =>
        AnsiCodes.Line(AnsiCodes.Magenta, "\r\n  RMB> ") + AnsiCodes.BrightWhite;

    /// <summary>
    /// Example: 0 items gives 1 page, 20 items at size 10 gives 2 pages, and 21 items gives 3
    /// pages.
    /// </summary>
    private static int TotalPages(int count, int pageSize) => Math.Max(1, (int)Math.Ceiling(count / (double)pageSize));
    /// <summary>
    /// The Max(0, …) keeps the upper bound from going negative; negative pages clamp to 0.
    /// </summary>
    private static int ClampPage(int page, int totalPages) => Math.Clamp(page, 0, Math.Max(0, totalPages - 1));
    /// <summary>
    /// Returns a copied slice of at most pageSize items. Past the end it is empty, which the
    /// callers render as their "none found" message.
    /// </summary>
    private static List<T> Page<T>(IReadOnlyList<T> items, int page, int pageSize)
        => items.Skip(page * pageSize).Take(pageSize).ToList();

    /// <summary>
    /// Whitespace-only SAUCE fields are treated as absent.
    /// </summary>
    private static string ValueOrNone(string? value)
        => string.IsNullOrWhiteSpace(value) ? "(none)" : value;

    /// <summary>
    /// Null or empty input becomes empty. Longer values keep maxLength - 1 characters plus "~", so
    /// the result is exactly maxLength characters long; "ABCDEFG" at 5 becomes "ABCD~". With
    /// maxLength 0 any non-empty value becomes "~".
    /// </summary>
    internal static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length > maxLength ? value[..Math.Max(0, maxLength - 1)] + "~" : value;
    }

    /// <summary>
    /// Values from 1024 up are shown in KB with one decimal place, so 1536 prints "1.5 KB",
    /// formatted with the current culture's decimal separator. Smaller values print as plain bytes.
    /// </summary>
    private static string FormatBytes(long length)
    {
        if (length >= 1024) return (length / 1024d).ToString("0.0") + " KB";
        return length.ToString() + " B";
    }

    /// <summary>
    /// SGR, cursor and erase sequences used by the builders above.
    /// </summary>
    private static class AnsiCodes
    {
        public const string Reset = "\x1b[0m";
        public const string Clear = "\x1b[2J";
        public const string Home = "\x1b[H";
        public const string BrightWhite = "\x1b[1;37m";
        public const string BrightBlue = "\x1b[1;34m";
        public const string Cyan = "\x1b[36m";
        public const string Green = "\x1b[32m";
        public const string Yellow = "\x1b[33m";
        public const string Magenta = "\x1b[35m";
        public const string Red = "\x1b[31m";
        public const string Dim = "\x1b[2m";
        /// <summary>
        /// These use the two-byte ESC 7 / ESC 8 save and restore sequences rather than the CSI
        /// form.
        /// </summary>
        public const string SaveCursor = "\u001B7";
        public const string RestoreCursor = "\u001B8";
        /// <summary>
        /// Row 24, column 1: the bottom line on a 24-line terminal, where the overlays are drawn.
        /// </summary>
        public const string StatusRow = "\x1b[24;1H";
        public const string ClearLine = "\x1b[2K";
        /// <summary>
        /// Each colored fragment ends with a reset, so its color never carries into the text that
        /// follows.
        /// </summary>
        public static string Line(string color, string text) => color + text + Reset;
    }
}
