// Stand-in for NAudio's WasapiLoopbackCapture (WASAPI loopback is a Windows device API), with only NAudio's IWaveIn
// members. It plays speakers.wav of the desktop folder (see Desktop) into DataAvailable in real time, about every
// 100 ms, over and over; with no such file the speakers are silent, in 48 kHz stereo 32-bit float.
using System.Diagnostics;
using Standin;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : IWaveIn
{
    private readonly WaveFileReader? speakers = File.Exists(Desktop.Path("speakers.wav")) ? new WaveFileReader(Desktop.Path("speakers.wav")) : null;
    private Thread? player;

    public WasapiLoopbackCapture() => WaveFormat = speakers?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    // Like the real capture, it plays on a thread of its own, which runs until it is no longer the player.
    public void StartRecording()
    {
        player = new Thread(Play) { IsBackground = true };
        player.Start();
    }

    public void StopRecording()
    {
        if (Interlocked.Exchange(ref player, null) is null) return;
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose() => StopRecording();

    /// <summary>Every 100 ms, delivers the whole frames that have played since the last delivery.</summary>
    private void Play()
    {
        var clock = Stopwatch.StartNew();
        long sent = 0;
        while (player == Thread.CurrentThread)
        {
            Thread.Sleep(100);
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
