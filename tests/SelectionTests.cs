using System.Diagnostics;
using System.Text.Json.Nodes;

namespace IxmeMex.Tests;

public class SelectionTests
{
    /// <summary>
    /// With @, \n and \t stay two characters each; the JSON below turns them into a newline and a
    /// tab, one offset each.
    /// </summary>
    private const string Text = @"First line.\nSecond   paragraph, with\tthe words.\nThird.";

    private static Started Desktop(string focus)
    {
        var app = new Started();
        app["focus.json"] = focus;
        app["window"] = $"{Environment.ProcessId}\nNotes — draft\n";
        return app;
    }

    private static string Expected(string? text, string? context, string? error = null) => new JsonObject
    {
        ["text"] = text, ["context"] = context,
        ["app"] = Process.GetCurrentProcess().ProcessName, ["window"] = "Notes — draft", ["error"] = error,
    }.ToJsonString();

    private const string Focus = $$"""{"text":"{{Text}}","selection":[[21,15],[37,9]],"depth":2}""";

    [Fact]
    public void GetReadsTheSelectionInTheAppInFront()
    {
        using var app = Desktop(Focus);
        app.Start();
        // [21,15] is "paragraph, with" and [37,9] is "the words"; the ranges are joined with a
        // space and the context has its whitespace runs collapsed.
        Assert.Equal(Expected("paragraph, with the words", "Second paragraph, with the words."), app.Result("selection.get")!.ToJsonString());
    }

    [Fact]
    public void SelectionArgumentPrintsTheSameObject()
    {
        using var app = Desktop(Focus);
        Assert.Equal(Expected("paragraph, with the words", "Second paragraph, with the words."), app.Run("--selection").ToJsonString());
    }

    [Theory]
    [InlineData("[[0,5]]", 11, "First", "First line.")]
    [InlineData("[[0,5]]", 12, null, null)]
    [InlineData("[[41,5],[0,5]]", 0, "words First", "Second paragraph, with the words.")]
    [InlineData("[[11,1]]", 0, null, null)]
    public void ReadLooksTwelveStepsUpAndTakesTheParagraphOfTheFirstRange(string selection, int depth, string? text, string? context)
    {
        using var app = Desktop($$"""{"text":"{{Text}}","selection":{{selection}},"depth":{{depth}}}""");
        Assert.Equal(Expected(text, context), app.Run("--selection").ToJsonString());
    }

    [Fact]
    public void AnAppThatDoesNotAnswerIsGivenUpAfterTheDeadline()
    {
        using var app = Desktop("""{"hang":true}""");
        app.Start();
        var took = Stopwatch.StartNew();
        var result = app.Result("selection.get")!.ToJsonString();
        Assert.InRange(took.ElapsedMilliseconds, 2400, 4000);
        Assert.Equal(Expected(null, null, "The app in front did not answer"), result);
    }
}
