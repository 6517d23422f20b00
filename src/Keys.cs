using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace IxmeMex;

/// <summary>
/// Presses Ctrl+C in the app in front, so that it copies its selection to the clipboard; the client reads the
/// clipboard itself.
/// </summary>
internal static class Keys
{
    private const byte ControlKey = 0x11, CKey = 0x43;
    private const uint KeyUp = 0x0002;
    private const int WaitMs = 500;

    [DllImport("user32.dll")] private static extern void keybd_event(byte key, byte scan, uint flags, nuint extraInfo);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    public static async Task<JsonNode> CopyAsync()
    {
        var before = GetClipboardSequenceNumber();
        keybd_event(ControlKey, 0, 0, 0);
        keybd_event(CKey, 0, 0, 0);
        keybd_event(CKey, 0, KeyUp, 0);
        keybd_event(ControlKey, 0, KeyUp, 0);

        // The app copies in its own time. The reply waits for the clipboard to change, at most half a second, so
        // that it does not overtake the copy.
        var waited = Stopwatch.StartNew();
        while (GetClipboardSequenceNumber() == before && waited.ElapsedMilliseconds < WaitMs) await Task.Delay(20);
        return new JsonObject { ["copied"] = GetClipboardSequenceNumber() != before };
    }
}
