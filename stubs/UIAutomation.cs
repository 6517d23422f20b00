// Stand-in for UI Automation (Interop.UIAutomationClient, a COM API of Windows), with only the members that
// Selection calls. The focused element comes from focus.json in the desktop folder (see Desktop):
// {"text": "...", "selection": [[start, length], ...], "depth": 2, "hang": false}. The element that holds the text
// sits `depth` parent steps above the focused one; above it is a root without text, then nothing.
using System.Text.Json.Nodes;
using Standin;

namespace Interop.UIAutomationClient;

public enum TextUnit { TextUnit_Character, TextUnit_Format, TextUnit_Word, TextUnit_Line, TextUnit_Paragraph, TextUnit_Page, TextUnit_Document }

public class CUIAutomation8
{
    public IUIAutomationTreeWalker RawViewWalker { get; } = new();

    public IUIAutomationElement GetFocusedElement()
    {
        // No focus.json: the focused element has no text and no parent.
        if (Desktop.Read("focus.json") is not { } json) return new IUIAutomationElement(null, 0);
        var focus = JsonNode.Parse(json)!;
        // A provider that hangs never answers.
        if ((bool?)focus["hang"] == true) Thread.Sleep(Timeout.Infinite);
        return new IUIAutomationElement(focus, (int?)focus["depth"] ?? 0);
    }
}

public class IUIAutomationTreeWalker
{
    public IUIAutomationElement? GetParentElement(IUIAutomationElement element) => element.Focus is null ? null
        : element.Steps > 0 ? new IUIAutomationElement(element.Focus, element.Steps - 1) : new IUIAutomationElement(null, 0);
}

/// <summary>An element `Steps` parent steps below the one with the text; with no Focus, the root.</summary>
public class IUIAutomationElement(JsonNode? focus, int steps)
{
    internal JsonNode? Focus => focus;
    internal int Steps => steps;

    public object? GetCurrentPattern(int patternId) =>
        patternId == 10014 && focus is not null && steps == 0 ? new IUIAutomationTextPattern(focus) : null;
}

public class IUIAutomationTextPattern(JsonNode focus)
{
    public IUIAutomationTextRangeArray GetSelection()
    {
        var text = (string?)focus["text"] ?? "";
        return new IUIAutomationTextRangeArray((focus["selection"]?.AsArray() ?? [])
            .Select(range => new IUIAutomationTextRange(text, (int)range![0]!, (int)range[1]!)).ToArray());
    }
}

public class IUIAutomationTextRangeArray(IUIAutomationTextRange[] ranges)
{
    public int Length => ranges.Length;
    public IUIAutomationTextRange GetElement(int index) => ranges[index];
}

public class IUIAutomationTextRange(string text, int start, int length)
{
    public string GetText(int maxLength) => text.Substring(start, Math.Min(length, maxLength));

    public IUIAutomationTextRange Clone() => new(text, start, length);

    /// <summary>Widens the range to the line of the text that holds its start (the paragraph unit).</summary>
    public void ExpandToEnclosingUnit(TextUnit unit)
    {
        var end = text.IndexOf('\n', start);
        start = text[..start].LastIndexOf('\n') + 1;
        length = (end < 0 ? text.Length : end) - start;
    }
}
