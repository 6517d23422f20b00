using System.Text.Json.Nodes;
using NAudio.Wave;

namespace IxmeMex;

/// <summary>
/// Keeps the last stretch of what the speakers play, so that a clip of what was just heard can be cut after the
/// fact. The recording is the loopback of the default output device, held as it comes, in its own format.
/// </summary>
internal sealed class AudioRing : IDisposable
{
    // Clips go to a folder of their own under the temp folder, and a new run deletes what earlier runs left there.
    private static readonly string ClipFolder = Path.Combine(Path.GetTempPath(), "IxmeMex");

    private readonly object gate = new();
    private readonly int seconds;
    private WasapiLoopbackCapture? capture;
    private byte[] ring = [];
    private int end;  // where the next byte goes
    private int held; // bytes held, at most the ring's length
    private bool listening;

    public AudioRing(int seconds) => this.seconds = seconds;

    public static void DeleteOldClips()
    {
        if (!Directory.Exists(ClipFolder)) return;
        foreach (var clip in Directory.GetFiles(ClipFolder, "*.wav"))
        {
            // A clip that the client still has open stays until the next start.
            try { File.Delete(clip); }
            catch (IOException) { }
        }
    }

    /// <summary>Starts or stops recording; what is held is kept either way.</summary>
    public JsonObject Listen(bool on)
    {
        lock (gate)
        {
            if (on && !listening)
            {
                if (capture is null)
                {
                    // The ring is sized once, in whole frames of the device's format.
                    capture = new WasapiLoopbackCapture();
                    var format = capture.WaveFormat;
                    ring = new byte[format.AverageBytesPerSecond / format.BlockAlign * seconds * format.BlockAlign];
                    capture.DataAvailable += OnData;
                }
                capture.StartRecording();
            }
            else if (!on && listening) capture!.StopRecording();
            listening = on;
        }
        return Status();
    }

    public JsonObject Status()
    {
        lock (gate) return new JsonObject { ["listening"] = listening, ["seconds"] = Math.Round(Seconds(held), 2) };
    }

    /// <summary>Writes the last `wanted` seconds, or all that is held if that is less, to a new WAV clip.</summary>
    public JsonObject Capture(double wanted)
    {
        byte[] clip;
        WaveFormat format;
        lock (gate)
        {
            if (held == 0) throw new InvalidOperationException("Nothing has been heard yet");
            format = capture!.WaveFormat;
            var bytes = (int)Math.Min(held, wanted * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign;
            // The newest bytes end just before `end`, so a clip that starts before the ring's start wraps to its end.
            var start = (end - bytes + ring.Length) % ring.Length;
            var first = Math.Min(bytes, ring.Length - start);
            clip = new byte[bytes];
            Buffer.BlockCopy(ring, start, clip, 0, first);
            Buffer.BlockCopy(ring, 0, clip, first, bytes - first);
        }

        Directory.CreateDirectory(ClipFolder);
        var path = Path.Combine(ClipFolder, $"{Guid.NewGuid():N}.wav");
        using (var writer = new WaveFileWriter(path, format)) writer.Write(clip, 0, clip.Length);
        return new JsonObject { ["path"] = path, ["seconds"] = Math.Round(Seconds(clip.Length), 2) };
    }

    public void Dispose()
    {
        lock (gate)
        {
            capture?.Dispose();
            listening = false;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        lock (gate)
        {
            // Data that arrives after a stop is not heard.
            if (!listening) return;
            // Past the ring's end the oldest bytes are overwritten, so the newest are always the ones held.
            for (var done = 0; done < e.BytesRecorded;)
            {
                var n = Math.Min(e.BytesRecorded - done, ring.Length - end);
                Buffer.BlockCopy(e.Buffer, done, ring, end, n);
                done += n;
                end = (end + n) % ring.Length;
            }
            held = Math.Min(ring.Length, held + e.BytesRecorded);
        }
    }

    private double Seconds(int bytes) => capture is null ? 0 : bytes / (double)capture.WaveFormat.AverageBytesPerSecond;
}
