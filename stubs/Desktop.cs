// Stand-in helper, not Windows: the folder that plays the Windows desktop for the stand-ins in stubs/, named by
// the environment variable STANDIN_DESKTOP. A missing file or an unset variable means an empty desktop.
namespace Standin;

internal static class Desktop
{
    public static string? Folder => Environment.GetEnvironmentVariable("STANDIN_DESKTOP") is { Length: > 0 } folder ? folder : null;

    /// <summary>The path of a file of the desktop folder, or null when there is no folder.</summary>
    public static string? Path(string name) => Folder is { } folder ? System.IO.Path.Combine(folder, name) : null;

    /// <summary>The text of a file of the desktop folder, or null when there is none.</summary>
    public static string? Read(string name)
    {
        try { return Path(name) is { } path ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }
}
