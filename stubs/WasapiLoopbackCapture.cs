// Stand-in for NAudio's WasapiLoopbackCapture (WASAPI loopback is a Windows device API), with only NAudio's IWaveIn
// members. It plays speakers.wav of the desktop folder (see Desktop) into DataAvailable in real time, about every
// 100 ms, over and over; with no such file the speakers are silent, in 48 kHz stereo 32-bit float.
using System.Diagnostics;
using Standin;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : IWaveIn
{
    private readonly WaveFileReader? speakers = File.Exists(Desktop.Path("speakers.wav")) ? new WaveFileReader(Desktop.Path("speakers.wav")) : null;
    private readonly Stopwatch clock = new();
    private Timer? timer;
    private long sent;

    public WasapiLoopbackCapture() => WaveFormat = speakers?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        lock (clock)
        {
            clock.Restart();
            sent = 0;
            timer = new Timer(_ => Deliver(), null, 100, 100);
        }
    }

    public void StopRecording()
    {
        if (Interlocked.Exchange(ref timer, null) is not { } stopped) return;
        stopped.Dispose();
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose()
    {
        StopRecording();
        speakers?.Dispose();
    }

    /// <summary>Delivers the whole frames that have played since the last delivery.</summary>
    private void Deliver()
    {
        lock (clock)
        {
            if (timer is null) return;
            var due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond) / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
            var buffer = new byte[due - sent];
            sent = due;
            for (var filled = 0; speakers is { Length: > 0 } && filled < buffer.Length;)
            {
                var read = speakers.Read(buffer, filled, buffer.Length - filled);
                if (read == 0) speakers.Position = 0;
                filled += read;
            }
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }
    }
}
