namespace IxmeMex.Tests;

public class StartTests
{
    [Fact]
    public void AnswersEachLineAndExitsWhenInputCloses()
    {
        using var app = new Started();
        Assert.Equal(app.Start()["data"]!.ToJsonString(), $$"""{"pid":{{app.Process.Id}}}""");

        app.Send("not json");
        var broken = app.Next(m => m.ContainsKey("ok"));
        Assert.Equal((null, false), (broken["id"], (bool)broken["ok"]!));
        Assert.Equal("Unknown command: media.stop", (string?)app.Ask("media.stop")["error"]);

        // keys.copy with no window in front takes half a second, so it is still running when input closes.
        app.Send("""{"id":"last","cmd":"keys.copy"}""");
        app.Process.StandardInput.Close();
        Assert.True((bool)app.Next(m => (string?)m["id"] == "last")["ok"]!);
        Assert.True(app.Process.WaitForExit(5000));
        Assert.Equal(0, app.Process.ExitCode);
    }
}
