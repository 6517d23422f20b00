using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Interop.UIAutomationClient;

namespace IxmeMex;

/// <summary>
/// Reports what is selected: text and the paragraph it is in. The app and
/// window it is in are reported anyway, so that something is known also when
/// the text can not be read.
///
/// Each reading is done in a fresh process. A stuck accessibility provider call
/// never sees the cancellation that would unhang it, so a copy of this program
/// is asked, with a deadline; if the copy does not answer, the answer is
/// "I could not read" and the wait is two and a half seconds -- it does not
/// run on anyway.
/// </summary>
internal static partial class Selection
{
    private const int TextPatternId = 10014;
    private const int RetryDelayMs = 350;

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>The reading from a fresh copy of this program, with a deadline.</summary>
    public static async Task<JsonNode> GetAsync()
    {
        // App and window are read here, in the caller, so they can still be reported when the copy
        // is killed or fails.
        var (app, window) = Foreground.Get();

        var start = new ProcessStartInfo(Environment.ProcessPath!, "--selection")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using var child = Process.Start(start)!;

        // Output is drained while waiting, so a full pipe cannot stall the copy and turn a
        // finished reading into a timeout.
        var output = child.StandardOutput.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(2500);
        try { await child.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // Only the copy is killed; the app in front is untouched, and the answer comes back
            // after at most 2500 ms.
            child.Kill();
            return Result(null, null, app, window, "The app in front did not answer");
        }

        // The copy writes one JSON object to standard output; an empty output means it died before
        // writing, so its exit code is the only clue left.
        var json = (await output).Trim();
        return json.Length > 0
            ? JsonNode.Parse(json)!
            : Result(null, null, app, window, $"Reading the selection failed (code {child.ExitCode})");
    }

    /// <summary>What is selected, in the focused element or its nearest ancestor with one.</summary>
    public static JsonObject Read()
    {
        var (app, window) = Foreground.Get();

        // Some apps write their text tree into the accessibility tree a beat
        // after they take focus, so a first check can miss; a check that
        // finds no text is tried once more after a short pause.
        string? text = null, context = null, error = null;
        for (var attempt = 0; attempt < 2 && text is null; attempt++)
        {
            if (attempt > 0) Thread.Sleep(RetryDelayMs);
            // A success clears an error left by the first attempt, so a late answer is not
            // reported as failed.
            try { (text, context) = ReadOnce(); error = null; }
            catch (Exception ex) { error = ex.Message; }
        }
        return Result(text, context, app, window, error);
    }

    private static (string? Text, string? Context) ReadOnce()
    {
        var automation = new CUIAutomation8();
        var walker = automation.RawViewWalker;
        var element = automation.GetFocusedElement();
        // At most 12 steps up from the focused element; past that, or at the root, nothing is
        // reported.
        for (var depth = 0; element is not null && depth < 12; depth++)
        {
            if (element.GetCurrentPattern(TextPatternId) is IUIAutomationTextPattern pattern)
            {
                var ranges = pattern.GetSelection();
                var parts = new List<string>();
                // Each range is capped at 2000 characters, so three ranges give at most about 6000
                // before cleaning.
                for (var i = 0; i < ranges.Length; i++) parts.Add(ranges.GetElement(i).GetText(2000));
                var text = Clean(string.Join(" ", parts));
                // Cleaning turns whitespace-only selections into null, which also makes the caller
                // try once more.
                if (text is null) return (null, null);  // nothing selected, so nothing around it either

                // The paragraph is taken around the first selected range only; later ranges do not
                // widen the context.
                var line = ranges.GetElement(0).Clone();
                line.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
                return (text, Clean(line.GetText(1500)));
            }
            element = walker.GetParentElement(element);
        }
        return (null, null);
    }

    private static JsonObject Result(string? text, string? context, string? app, string? window, string? error) => new()
    {
        ["text"] = text,
        ["context"] = context,
        ["app"] = app,
        ["window"] = window,
        ["error"] = error,
    };

    internal static string? Clean(string? s)
    {
        if (s is null) return null;
        // Runs of whitespace become one space, so "a\r\n  b" becomes "a b".
        s = Spaces().Replace(s, " ").Trim();
        return s.Length > 0 ? s : null;
    }
}

/// <summary>The app and window in front now. Names only.</summary>
internal static class Foreground
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int count);

    public static (string? App, string? Window) Get()
    {
        var window = GetForegroundWindow();
        GetWindowThreadProcessId(window, out var processId);
        string? app = null;
        // The process may have exited since the window was found; the app name then stays null.
        try { app = Process.GetProcessById((int)processId).ProcessName; }
        catch (Exception) { }
        var title = new StringBuilder(512);
        GetWindowText(window, title, title.Capacity);
        return (app, Selection.Clean(title.ToString()));
    }
}
