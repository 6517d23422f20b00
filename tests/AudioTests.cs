using System.Runtime.InteropServices;
using NAudio.Wave;

namespace IxmeMex.Tests;

public class AudioTests
{
    /// <summary>Speakers that play 10 s of 8 kHz mono whose samples count up: sample i is i.</summary>
    private static void Speakers(string desktop)
    {
        using var writer = new WaveFileWriter(Path.Combine(desktop, "speakers.wav"), WaveFormat.CreateIeeeFloatWaveFormat(8000, 1));
        // At 8 kHz, 80000 samples are 10 s, and a sample's value divided by 8000 is the second it
        // was played at.
        writer.WriteSamples(Enumerable.Range(0, 80000).Select(i => (float)i).ToArray(), 0, 80000);
    }

    /// <summary>The clip's samples, after checking that they follow each other as the speakers played them.</summary>
    private static float[] Samples(string clip)
    {
        using var reader = new WaveFileReader(clip);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        var samples = MemoryMarshal.Cast<byte, float>(bytes).ToArray();
        Assert.Equal(Enumerable.Range((int)samples[0], samples.Length).Select(i => (float)i), samples);
        return samples;
    }

    [Fact]
    public void ListenHoldsWhatIsPlayedAndCaptureCutsTheLastSeconds()
    {
        using var app = new Started();
        Speakers(app.Desktop);
        // A leftover clip in the program's temp folder, which starting must delete.
        var old = Path.Combine(Directory.CreateDirectory(Path.Combine(app.Temp, "IxmeMex")).FullName, "old.wav");
        File.WriteAllText(old, "");
        app.Start();
        Assert.False(File.Exists(old));
        Assert.Equal("Nothing has been heard yet", (string?)app.Ask("audio.capture")["error"]);

        app.Result("audio.listen");
        Thread.Sleep(3000);
        var status = app.Result("audio.status")!;
        Assert.True((bool)status["listening"]!);
        Assert.InRange((double)status["seconds"]!, 2.5, 3.5);

        var clip = app.Result("audio.capture", ",\"seconds\":2")!;
        Assert.Equal(2, (double)clip["seconds"]!);
        var samples = Samples((string)clip["path"]!);
        Assert.Equal(16000, samples.Length);
        // After about 3 s of listening, the last two seconds begin near sample 8000; 4000 leaves
        // half a second of slack.
        Assert.True(samples[0] >= 4000, "the clip is the last two seconds");

        var stopped = app.Result("audio.listen", ",\"on\":false")!;
        // After the wait, status must still read what stopping returned, so nothing goes on
        // counting once stopped.
        Thread.Sleep(300);
        Assert.Equal(stopped.ToJsonString(), app.Result("audio.status")!.ToJsonString());
    }

    [Fact]
    public void TheRingKeepsTheNewestAudioAndCapturesNoMoreThanItHolds()
    {
        using var folders = new Started();
        Speakers(folders.Desktop);
        // The ring runs in this process, so it needs the desktop folder set here too.
        Environment.SetEnvironmentVariable("STANDIN_DESKTOP", folders.Desktop);
        using var ring = new AudioRing(1);
        ring.Listen(true);
        Thread.Sleep(2500);

        // Asks for 5 s from a ring the asserts expect to hold one second, so the clip is cut to
        // one.
        var clip = ring.Capture(5);
        Assert.Equal(1, (double)clip["seconds"]!);
        var samples = Samples((string)clip["path"]!);
        File.Delete((string)clip["path"]!);
        Assert.Equal(8000, samples.Length);
        Assert.True(samples[0] > 8000, "the first second was overwritten");
    }
}
