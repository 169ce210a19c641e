/*
 * Saves and loads project packages on disk, and checks what the store refuses and what it
 * recovers. A package is a folder holding manifest.json, document.json and an assets folder with
 * original.png. The tests damage or rename those pieces and assert three things: Load throws
 * InvalidDataException, failed saves leave the files untouched, and recovery checkpoints rotate
 * current and previous copies while quarantining damaged ones.
 */
using System.Text.Json.Nodes;
using Ralberel.Core;

namespace Ralberel.Tests;

public class StoreTests
{
    /// <summary>
    /// Builds a document with one arrow, a source PNG of the document's size and a 2x2 preview.
    /// </summary>
    static StoredProject Project(int width = 40, int height = 30)
    {
        var document = new RalberelDocument("shot.png", width, height);
        document.Objects.Add(new() { Tool = ToolKind.Arrow, Points = [new(1, 1), new(20, 20)] });
        return new(document, TestFiles.Png(width, height), TestFiles.Png(2, 2));
    }

    static int ManifestVersion(string path) => (int)JsonNode.Parse(File.ReadAllText(Path.Combine(path, "manifest.json")))!["version"]!;

    [Fact]
    public void SaveAndLoadRoundTripWithVersionFollowingTheImageClip()
    {
        using var temp = new TempFolder();
        var path = temp["a.ralberel"];
        var store = new ProjectStore();
        var project = Project();
        store.Save(project, path);
        Assert.Equal(1, ManifestVersion(path));
        var loaded = store.Load(path);
        Assert.Equal(project.Document.Id, loaded.Document.Id);
        Assert.Equal(project.Source, loaded.Source);
        Assert.Equal(project.Preview, loaded.Preview);
        Assert.Single(loaded.Document.Objects);

        // Growing the canvas past the 40x30 image sets an ImageClip, and saving that bumps the
        // manifest version to 2.
        loaded.Document.ExpandCanvas(new(30, 20, 30, 30));
        store.Save(loaded with { Preview = null }, path);
        Assert.Equal(2, ManifestVersion(path));
        var again = store.Load(path);
        Assert.Equal(new RectD(0, 0, 40, 30), again.Document.ImageClip);
        Assert.Null(again.Preview);
        // No temporary or backup folder is left beside the package.
        Assert.Equal(["a.ralberel"], Directory.GetFileSystemEntries(temp.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void AnInterruptedSaveIsRecoveredFromTheNewestGoodBackup()
    {
        using var temp = new TempFolder();
        var path = temp["a.ralberel"];
        var store = new ProjectStore();
        var project = Project();
        store.Save(project, path);
        // Backup names end in a 19-digit number and a suffix; the newer one is an empty folder, so
        // it cannot be loaded.
        var older = temp[".ralberel-backup-a.ralberel-" + 1L.ToString("D19") + "-x"];
        var newer = temp[".ralberel-backup-a.ralberel-" + 2L.ToString("D19") + "-y"];
        Directory.Move(path, older);
        Directory.CreateDirectory(newer);

        // Load falls back to the newest backup that loads, moves it back into place and leaves the
        // empty one alone.
        Assert.Equal(project.Document.Id, store.Load(path).Document.Id);
        Assert.False(Directory.Exists(older));
        Assert.True(Directory.Exists(newer));
    }

    /// <summary>
    /// Each case saves a valid package and then makes one change: a version bump without a clip, a
    /// manifest for another document, a renamed asset, an extra file or folder, a source PNG one
    /// pixel wider, a non-PNG source or a missing document.
    /// </summary>
    public static TheoryData<string, Action<string>> Damaged => new()
    {
        { "version without clip", p => File.WriteAllText(Path.Combine(p, "manifest.json"), File.ReadAllText(Path.Combine(p, "manifest.json")).Replace("\"version\":1", "\"version\":2")) },
        { "id mismatch", p => File.WriteAllText(Path.Combine(p, "manifest.json"), $"{{\"version\":1,\"documentID\":\"{Guid.NewGuid()}\",\"asset\":\"assets/original.png\"}}") },
        { "other asset", p => File.WriteAllText(Path.Combine(p, "manifest.json"), File.ReadAllText(Path.Combine(p, "manifest.json")).Replace("original.png", "other.png")) },
        { "extra member", p => File.WriteAllText(Path.Combine(p, "notes.txt"), "x") },
        { "folder in assets", p => Directory.CreateDirectory(Path.Combine(p, "assets", "more")) },
        { "source size", p => File.WriteAllBytes(Path.Combine(p, "assets", "original.png"), TestFiles.Png(41, 30)) },
        { "source not png", p => File.WriteAllBytes(Path.Combine(p, "assets", "original.png"), [1, 2, 3]) },
        { "missing document", p => File.Delete(Path.Combine(p, "document.json")) },
    };

    [Theory, MemberData(nameof(Damaged))]
    public void LoadRejectsDamagedPackagesAndSaveKeepsThem(string _, Action<string> damage)
    {
        using var temp = new TempFolder();
        var path = temp["a.ralberel"];
        var store = new ProjectStore();
        store.Save(Project(), path);
        damage(path);
        Assert.Throws<InvalidDataException>(() => store.Load(path));
        // Entries are sorted so the before and after listings compare in a fixed order.
        var before = Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories).Order().ToArray();
        // Saving over a damaged package must fail without changing any entry in it.
        Assert.ThrowsAny<Exception>(() => store.Save(Project(), path));
        Assert.Equal(before, Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories).Order());
    }

    [Fact]
    public void SaveRefusesASourceThatDoesNotMatchTheDocument()
    {
        using var temp = new TempFolder();
        var project = Project();
        // A 10x10 source does not match the 40x30 document, so the save throws before creating
        // anything.
        Assert.Throws<InvalidDataException>(() => new ProjectStore().Save(project with { Source = TestFiles.Png(10, 10) }, temp["a.ralberel"]));
        Assert.Empty(Directory.GetFileSystemEntries(temp.Path));
    }

    [Fact]
    public void RecoveryKeepsCurrentAndPreviousQuarantinesDamageAndRemoves()
    {
        using var temp = new TempFolder();
        var recovery = new RecoveryStore(temp["recovery"]);
        Assert.Empty(recovery.Entries());
        var project = Project();
        // Recovery packages are named by the document Id in upper case.
        var name = project.Document.Id.ToString().ToUpperInvariant();
        recovery.Checkpoint(project);
        project.Document.Objects.Clear();
        // The second checkpoint becomes current, and the first moves to .previous.
        recovery.Checkpoint(project);

        var store = new ProjectStore();
        Assert.Empty(store.Load(Path.Combine(recovery.Root, name + ".ralberel")).Document.Objects);
        Assert.Single(store.Load(Path.Combine(recovery.Root, name + ".previous.ralberel")).Document.Objects);
        Assert.Equal(2, recovery.Entries().Count);

        File.Delete(Path.Combine(recovery.Root, name + ".ralberel", "document.json"));
        project.Document.Name = "third";
        // With current damaged, the checkpoint quarantines it and keeps the good previous copy
        // rather than rotating the damaged one into it.
        recovery.Checkpoint(project);
        Assert.Single(Directory.GetDirectories(Path.Combine(recovery.Root, "quarantine")));
        Assert.Equal("third", store.Load(Path.Combine(recovery.Root, name + ".ralberel")).Document.Name);
        Assert.Single(store.Load(Path.Combine(recovery.Root, name + ".previous.ralberel")).Document.Objects);

        File.Delete(Path.Combine(recovery.Root, name + ".previous.ralberel", "document.json"));
        project.Document.Name = "fourth";
        // With previous damaged instead, that copy is quarantined and the good current rotates
        // into previous.
        recovery.Checkpoint(project);
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(recovery.Root, "quarantine")).Length);
        Assert.Equal("fourth", store.Load(Path.Combine(recovery.Root, name + ".ralberel")).Document.Name);
        Assert.Equal("third", store.Load(Path.Combine(recovery.Root, name + ".previous.ralberel")).Document.Name);

        var current = Path.Combine(recovery.Root, name + ".ralberel");
        Directory.Move(current, Path.Combine(recovery.Root, ".ralberel-backup-" + name + ".ralberel-" + 1L.ToString("D19") + "-z"));
        // A package left only under its backup name is still listed by its normal path.
        Assert.Contains(current, recovery.Entries());

        var other = Project();
        recovery.Checkpoint(other);
        // After Remove, Entries lists only the other project's package.
        recovery.Remove(project.Document.Id);
        Assert.Equal([Path.Combine(recovery.Root, other.Document.Id.ToString().ToUpperInvariant() + ".ralberel")], recovery.Entries());
    }
}
