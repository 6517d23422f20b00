using System.Diagnostics;

namespace IxmeMex.Tests;

public class MediaTests
{
    // 95 s into 200, on a player whose own timeline starts at 100 s.
    private const string Paused = """{"app":"Spotify.exe","title":"Song","status":"Paused","start":100,"end":300,"position":195}""";

    [Fact]
    public void GetReportsThePlayerThatMediaJsonDescribes()
    {
        using var app = new Started();
        app.Start();
        Assert.Null(app.Result("media.get"));
        Assert.Equal("Nothing is playing", (string?)app.Ask("media.back")["error"]);

        app["media.json"] = """{"app":"Spotify.exe","title":" Song ","artist":" ","album":"Album","status":"PAUSED","end":200,"position":30,"canSeek":false}""";
        // The title is trimmed, a blank artist becomes null, the status is lowercased and duration
        // is end minus start.
        const string snapshot = """{"app":"Spotify.exe","appName":"Spotify","title":"Song","artist":null,"album":"Album","status":"paused","position":30,"duration":200,"canPlay":true,"canPause":true,"canSeek":false}""";
        Assert.Equal(snapshot, app.Event("media", data => data is not null)!.ToJsonString());
        Assert.Equal(snapshot, app.Result("media.get")!.ToJsonString());

        File.Delete(Path.Combine(app.Desktop, "media.json"));
        app.Event("media", data => data is null);
    }

    [Fact]
    public void PlayPauseAndTogglePushTheNewState()
    {
        using var app = new Started();
        app["media.json"] = Paused;
        app.Start();
        foreach (var (cmd, status) in new[] { ("media.play", "playing"), ("media.pause", "paused"), ("media.toggle", "playing") })
        {
            Assert.True((bool)app.Result(cmd)!["done"]!);
            app.Event("media", data => (string?)data?["status"] == status);
        }
    }

    [Fact]
    public void BackIsRelativeAndSeekIsAbsolute()
    {
        using var app = new Started();
        app["media.json"] = Paused;
        app.Start();
        double Moved(string cmd, string more = "")
        {
            app.Result(cmd, more);
            return (double)app.Result("media.get")!["position"]!;
        }
        // Back moves 10 s by default, 95 to 85, while seek counts from the timeline's start, not
        // from zero.
        Assert.Equal(85, Moved("media.back"));
        Assert.Equal(10, Moved("media.seek", ",\"seconds\":10"));
        // Going back 30 s from 10 stops at 0.
        Assert.Equal(0, Moved("media.back", ",\"seconds\":30"));

        app["media.json"] = """{"app":"Radio","title":"Live","status":"Playing"}""";
        app.Event("media", data => (string?)data?["title"] == "Live");
        // This player gives no start, end or position.
        Assert.Equal("This player does not share its position", (string?)app.Ask("media.seek", ",\"seconds\":10")["error"]);
    }

    [Fact]
    public void AppNameComesFromTheTableOrTheIdAndPositionRunsOnToTheEnd()
    {
        using var app = new Started();
        app["media.json"] = """{"app":"a","status":"Playing","end":200,"position":30,"rate":2}""";
        var started = Stopwatch.StartNew();
        app.Start();
        var ready = Stopwatch.StartNew();
        Thread.Sleep(500);
        // media.json was read before ready, so at rate 2 the position has moved on by twice that time at least.
        var least = 30 + 2 * ready.Elapsed.TotalSeconds - 0.01;
        // media.json cannot have been read before started, so the position is at most twice that
        // time past 30.
        Assert.InRange((double)app.Result("media.get")!["position"]!, least, 30 + 2 * started.Elapsed.TotalSeconds);

        // A table entry, the part before '_' and a name without ".exe" in any case.
        foreach (var (id, name) in new[] { ("308046B0AF4A39CB", "Firefox"), ("Player_x1!App", "Player"), ("tool.EXE", "tool") })
        {
            app["media.json"] = $$"""{"app":"{{id}}","status":"Playing","end":200,"position":199.9}""";
            Assert.Equal(name, (string?)app.Event("media", data => (string?)data?["app"] == id)!["appName"]);
        }
        Thread.Sleep(100);
        // From 199.9 at rate 1, the position stops at the end instead of running past it.
        Assert.Equal(200, (double)app.Result("media.get")!["position"]!);
    }
}
