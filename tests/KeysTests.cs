using System.Diagnostics;

namespace IxmeMex.Tests;

public class KeysTests
{
    [Fact]
    public void CopyPressesCtrlCInTheAppInFront()
    {
        using var app = new Started();
        app.Start();
        var took = Stopwatch.StartNew();
        Assert.False((bool)app.Result("keys.copy")!["copied"]!);
        // With no window file, copy takes about half a second to give up.
        Assert.InRange(took.ElapsedMilliseconds, 450, 2000);

        app["window"] = "1\nEditor\n";
        took.Restart();
        Assert.True((bool)app.Result("keys.copy")!["copied"]!);
        Assert.InRange(took.ElapsedMilliseconds, 0, 400);
    }
}
