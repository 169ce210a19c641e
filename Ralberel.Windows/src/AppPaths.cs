using System.IO;

namespace Ralberel.Windows;

/// <summary>
/// The portable root and its data folder. A Velopack build runs from root/current, which an update
/// replaces, so the data lives beside it.
/// </summary>
public sealed class AppPaths
{
    public string Root { get; }
    public string Data { get; }

    AppPaths(string root) { Root = root; Data = Path.Combine(root, "data"); }

    public static AppPaths Resolve()
    {
        var app = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var root = app.Name.Equals("current", StringComparison.OrdinalIgnoreCase) && app.Parent is { } parent ? parent : app;
        return new(root.FullName);
    }

    /// <summary>Creates the data folder and proves it writable with a probe file.</summary>
    public void EnsureWritable()
    {
        Directory.CreateDirectory(Data);
        var probe = Path.Combine(Data, ".write-probe-" + Guid.NewGuid().ToString("N"));
        using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
    }
}
