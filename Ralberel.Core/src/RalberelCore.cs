/*
 * Keeps a project as a directory package of manifest.json, document.json, assets/original.png and
 * an optional preview.png, and validates every part of it on load. Save writes a staging sibling
 * and checks that it loads. It then moves any existing package to a timestamped backup sibling and
 * moves the staging directory into place. Load and Save first restore the newest loadable backup
 * when the target is missing. RecoveryStore keeps per-document checkpoint packages and rotates the
 * last loadable one into a previous slot. It quarantines packages that fail to load. Annotation
 * holds drawing points and style and derives bounds and hit tests from them.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralberel.Core;

public sealed class ProjectStore
{
    /// <summary>
    /// Version 2 means the document carries an ImageClip and version 1 means it does not; Asset
    /// must be exactly "assets/original.png".
    /// </summary>
    private sealed record Manifest(int Version, Guid DocumentID, string Asset);

    /// <summary>
    /// 32 &lt;&lt; 20 is 32 MiB for document.json; the 256 MiB limit below covers the source and
    /// preview PNGs.
    /// </summary>
    const int DocumentLimit = 32 << 20;
    const int AssetLimit = 256 << 20;
    /// <summary>
    /// Rejects a missing directory, and one that is a reparse point such as a symbolic link or
    /// junction.
    /// </summary>
    static void RequirePlainDirectory(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
        if (new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked project directory is unsupported.");
    }
    /// <summary>
    /// Splits on '/' and checks each intermediate directory before reading; for
    /// "assets/original.png" it checks root/assets, then checks that original.png exists, is not
    /// linked and is within the limit.
    /// </summary>
    static byte[] ReadChild(string root, string relative, int limit)
    {
        var parts = relative.Split('/');
        var current = root;
        foreach (var part in parts[..^1])
        {
            current = Path.Combine(current, part);
            RequirePlainDirectory(current);
        }
        var path = Path.Combine(current, parts[^1]);
        var file = new FileInfo(path);
        if (!file.Exists || file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Length > limit) throw new InvalidDataException("Missing, linked, or oversized project resource: " + relative);
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// Acts only when nothing exists at path. Backup names end in 19-digit zero-padded ticks, so an
    /// ordinal descending sort puts the newest first. The first backup that loads is moved into
    /// place.
    /// </summary>
    static void RecoverInterruptedSave(string path)
    {
        if (Directory.Exists(path) || File.Exists(path)) return;
        var parent = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(parent)) return;
        var prefix = ".ralberel-backup-" + Path.GetFileName(path) + '-';
        foreach (var backup in Directory.EnumerateDirectories(parent, prefix + "*", SearchOption.TopDirectoryOnly).OrderByDescending(x => x, StringComparer.Ordinal).ToArray())
        {
            try
            {
                LoadUnrecovered(backup);
                Directory.Move(backup, path);
                return;
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
            {
                // The previous generation is intentionally retained for diagnosis/recovery.
            }
        }
    }

    /// <summary>
    /// The full path is needed so the backup prefix is built from the real final directory name.
    /// </summary>
    public StoredProject Load(string path)
    {
        path = Path.GetFullPath(path);
        RecoverInterruptedSave(path);
        return LoadUnrecovered(path);
    }

    static StoredProject LoadUnrecovered(string path)
    {
        RequirePlainDirectory(path);

        var manifestBytes = ReadChild(path, "manifest.json", 64 << 10);
        var manifest = JsonSerializer.Deserialize<Manifest>(manifestBytes, RalberelJson.Options) ?? throw new InvalidDataException("Invalid manifest.");
        if (manifest.Version is < 1 or > 2 || manifest.Asset != "assets/original.png") throw new InvalidDataException("Unsupported project version or asset path.");
        var document = RalberelJson.ReadDocument(ReadChild(path, "document.json", DocumentLimit));
        // A version 1 manifest with a clip, or a version 2 manifest without one, is rejected.
        if ((manifest.Version == 2) != document.ImageClip.HasValue) throw new InvalidDataException("Project version and canvas data differ.");
        if (document.Id != manifest.DocumentID) throw new InvalidDataException("Project ID mismatch.");
        var source = ReadChild(path, manifest.Asset, AssetLimit);
        var size = PngAsset.Validate(source);
        if (size.Width != document.SourceWidth || size.Height != document.SourceHeight) throw new InvalidDataException("Source PNG dimensions differ from document.");

        // Collects top-level entries plus entries inside assets as forward-slash relative paths.
        // Any extra member, such as "notes.txt" or "assets/extra.png", fails the whole package.
        var members = new HashSet<string>(Directory.EnumerateFileSystemEntries(path).Concat(Directory.EnumerateFileSystemEntries(Path.Combine(path, "assets"))).Select(p => Path.GetRelativePath(path, p).Replace('\\', '/')), StringComparer.Ordinal);
        var allowed = new HashSet<string>(StringComparer.Ordinal) { "manifest.json", "document.json", "assets", "assets/original.png", "preview.png" };
        if (members.Except(allowed).Any()) throw new InvalidDataException("Unsupported package member.");
        var preview = members.Contains("preview.png") ? ReadChild(path, "preview.png", AssetLimit) : null;
        return new StoredProject(document, source, preview);
    }

    /// <summary>
    /// The order is: validate inputs, recover, stage, verify the stage, back up the existing
    /// package, publish, then drop the backup.
    /// </summary>
    public void Save(StoredProject project, string path, byte[]? preview = null)
    {
        project.Document.Validate();
        // An explicit preview argument overrides the project's stored preview.
        preview ??= project.Preview;
        if (project.Source is null || project.Source.Length > AssetLimit || preview is not null && preview.Length > AssetLimit) throw new InvalidDataException("Oversized or missing raster asset.");
        var size = PngAsset.Validate(project.Source);
        if (size.Width != project.Document.SourceWidth || size.Height != project.Document.SourceHeight) throw new InvalidDataException("Source PNG dimensions differ from document.");
        path = Path.GetFullPath(path);
        var destinationParent = Path.GetDirectoryName(path) ?? throw new InvalidDataException("Invalid project path.");
        Directory.CreateDirectory(destinationParent);
        if (new DirectoryInfo(destinationParent).Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked destination parent is unsupported.");
        RecoverInterruptedSave(path);
        var temp = Path.Combine(destinationParent, ".ralberel-stage-" + Guid.NewGuid().ToString("N"));
        // The D19 ticks give the sortable name that RecoverInterruptedSave relies on to try newer
        // backups first.
        var backup = Path.Combine(destinationParent, ".ralberel-backup-" + Path.GetFileName(path) + '-' + DateTime.UtcNow.Ticks.ToString("D19") + '-' + Guid.NewGuid().ToString("N"));
        bool hadExisting = false, published = false;
        try
        {
            Directory.CreateDirectory(Path.Combine(temp, "assets"));
            File.WriteAllBytes(Path.Combine(temp, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(new Manifest(project.Document.ImageClip is null ? 1 : 2, project.Document.Id, "assets/original.png"), RalberelJson.Options));
            File.WriteAllBytes(Path.Combine(temp, "document.json"), RalberelJson.WriteDocument(project.Document));
            File.WriteAllBytes(Path.Combine(temp, "assets", "original.png"), project.Source);
            if (preview is not null) File.WriteAllBytes(Path.Combine(temp, "preview.png"), preview);
            // The staged package must load before the destination is touched.
            _ = Load(temp);
            if (Directory.Exists(path))
            {
                // An existing package that does not load makes Save throw, so a damaged
                // destination is never replaced here.
                _ = Load(path);
                Directory.Move(path, backup);
                hadExisting = true;
            }
            else if (File.Exists(path)) throw new IOException("Project path is a file.");
            Directory.Move(temp, path);
            published = true;
            // A backup that cannot be deleted stays as a sibling. RecoverInterruptedSave ignores
            // it while the published path exists.
            if (hadExisting) try { Directory.Delete(backup, true); } catch (IOException) { /* Recoverable sibling generation only. */ }
        }
        catch
        {
            // If the old package was moved aside but the new one never arrived, the old one is
            // moved back before rethrowing.
            if (hadExisting && !published && Directory.Exists(backup)) Directory.Move(backup, path);
            throw;
        }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
    }
}

/// <summary>
/// Stores checkpoints under Root as "&lt;UPPERCASE-ID&gt;.ralberel", with the prior loadable
/// checkpoint in "&lt;ID&gt;.previous.ralberel" and unloadable ones under "quarantine".
/// </summary>
public sealed class RecoveryStore
{
    public string Root { get; }
    private readonly ProjectStore store = new();
    public RecoveryStore(string root) => Root = Path.GetFullPath(root);
    public void Checkpoint(StoredProject project)
    {
        Directory.CreateDirectory(Root);
        if (new DirectoryInfo(Root).Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked recovery root is unsupported.");
        var name = project.Document.Id.ToString().ToUpperInvariant();
        var path = Path.Combine(Root, name + ".ralberel");
        var previous = Path.Combine(Root, name + ".previous.ralberel");
        string? quarantined = null;
        // A current checkpoint that fails to load is moved to quarantine under a unique GUID
        // suffix, so repeated failures never collide.
        if (Directory.Exists(path))
        {
            StoredProject? current = null;
            try { current = store.Load(path); }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or FileNotFoundException or DirectoryNotFoundException)
            {
                var quarantine = Path.Combine(Root, "quarantine");
                Directory.CreateDirectory(quarantine);
                quarantined = Path.Combine(quarantine, name + '-' + Guid.NewGuid().ToString("N") + ".ralberel");
                Directory.Move(path, quarantined);
            }
            // Only a checkpoint that loaded is copied to the previous slot. A quarantined copy
            // never overwrites the previous one; a damaged previous slot is quarantined too, since
            // Save refuses to replace a package that does not load.
            if (current is not null)
            {
                try { if (Directory.Exists(previous)) _ = store.Load(previous); }
                catch (Exception ex) when (ex is InvalidDataException or JsonException or FileNotFoundException or DirectoryNotFoundException)
                {
                    Directory.CreateDirectory(Path.Combine(Root, "quarantine"));
                    Directory.Move(previous, Path.Combine(Root, "quarantine", name + ".previous-" + Guid.NewGuid().ToString("N") + ".ralberel"));
                }
                // Save re-serializes the loaded checkpoint into the previous slot, replacing any
                // loadable previous package.
                store.Save(current, previous);
            }
        }
        try { store.Save(project, path); }
        catch
        {
            // If writing the new checkpoint fails and nothing took its place, the quarantined copy
            // is returned to its slot.
            if (quarantined is not null && !Directory.Exists(path)) Directory.Move(quarantined, path);
            throw;
        }
    }
    /// <summary>
    /// Before listing, finds backups whose original checkpoint directory is missing. Loading that
    /// path triggers RecoverInterruptedSave, which restores the backup; failures are left on disk.
    /// </summary>
    public IReadOnlyList<string> Entries()
    {
        if (!Directory.Exists(Root)) return Array.Empty<string>();
        if (new DirectoryInfo(Root).Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked recovery root is unsupported.");
        foreach (var backup in Directory.EnumerateDirectories(Root, ".ralberel-backup-*", SearchOption.TopDirectoryOnly).ToArray())
        {
            // Group 1 captures the 36-character ID plus an optional ".previous" and the
            // ".ralberel" suffix, which yields the directory name the backup came from.
            var match = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(backup), @"^\.ralberel-backup-([0-9a-fA-F-]{36}(?:\.previous)?\.ralberel)-");
            if (!match.Success) continue;
            var original = Path.Combine(Root, match.Groups[1].Value);
            if (Directory.Exists(original)) continue;
            try { _ = store.Load(original); }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException) { /* Retained for explicit diagnosis. */ }
        }
        // Newest first. Both current and previous checkpoints end in .ralberel, so both are listed.
        return Directory.EnumerateDirectories(Root, "*.ralberel", SearchOption.TopDirectoryOnly).OrderByDescending(Directory.GetLastWriteTimeUtc).ToArray();
    }
    /// <summary>
    /// Deletes both checkpoint slots for the ID; quarantined copies and backups stay.
    /// </summary>
    public void Remove(Guid id)
    {
        var name = id.ToString().ToUpperInvariant();
        foreach (var suffix in new[] { ".ralberel", ".previous.ralberel" })
        {
            var path = Path.Combine(Root, name + suffix);
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }
}

/// <summary>
/// The defaults are pink, width 6 and font size 32, unfilled.
/// </summary>
public sealed class AnnotationStyle {
 public RgbaColor Color { get; set; } = RgbaColor.Pink;
 public double Width { get; set; } = 6;
 public double FontSize { get; set; } = 32;
 public bool Filled { get; set; }
}
public sealed class Annotation {
 public Guid Id { get; set; } = Guid.NewGuid();
 public ToolKind Tool { get; set; }
 public List<PointD> Points { get; set; } = new();
 public AnnotationStyle Style { get; set; } = new();
 /// <summary>
 /// Present only for Text annotations with exactly two points, which are passed to RectD as the box
 /// corners.
 /// </summary>
 [JsonIgnore] public RectD? TextBox => Tool == ToolKind.Text && Points.Count == 2 ? new RectD(Points[0], Points[1]) : null;
 public string Text { get; set; } = "";
 public string Stamp { get; set; } = "✓";
 /// <summary>
 /// With no points the result is a zero rectangle, and an explicit text box wins. Text is estimated
 /// from the first point: with FontSize 32 and Text "ab\ncde", width is max(32, 3*32)=96 and height
 /// is 2*32*1.3=83.2. Stamp uses d=1.8*FontSize, width d plus Text.Length*0.7*FontSize and height
 /// 1.4*d. Other tools use the min/max box of all points.
 /// </summary>
 [JsonIgnore] public RectD Bounds { get { if(Points.Count==0) return new(0,0,0,0); if(TextBox is { }box) return box; var p=Points[0];
   if(Tool==ToolKind.Text){var lines=Text.Split('\n');return new(p.X,p.Y,Math.Max(Style.FontSize,lines.Max(x=>x.Length)*Style.FontSize),lines.Length*Style.FontSize*1.3);} if(Tool==ToolKind.Stamp){var d=Style.FontSize*1.8;return new(p.X,p.Y,d+Text.Length*Style.FontSize*.7,d*1.4);} var left=Points.Min(x=>x.X);var top=Points.Min(x=>x.Y);return new(left,top,Points.Max(x=>x.X)-left,Points.Max(x=>x.Y)-top);} }
 /// <summary>
 /// Stroke tools project p onto each segment with t clamped to 0..1, and a zero-length segment uses
 /// its start point. A hit needs the distance to be at most tolerance plus stroke width, and a
 /// single-point stroke never hits. Other tools test Bounds with the tolerance.
 /// </summary>
 public bool Hit(PointD p,double tolerance) { if(Tool is ToolKind.Arrow or ToolKind.Line or ToolKind.Pen or ToolKind.Highlight) { for(int i=1;i<Points.Count;i++){var a=Points[i-1];var b=Points[i];var dx=b.X-a.X;var dy=b.Y-a.Y;var ls=dx*dx+dy*dy;var t=ls==0?0:Math.Clamp(((p.X-a.X)*dx+(p.Y-a.Y)*dy)/ls,0,1);if(p.DistanceTo(new(a.X+t*dx,a.Y+t*dy))<=tolerance+Style.Width)return true;}return false;} return Bounds.Contains(p,tolerance);} 
 /// <summary>
 /// Shifts every point in place by delta, which also moves the derived TextBox and Bounds.
 /// </summary>
 public void Move(PointD delta) { for(int i=0;i<Points.Count;i++)Points[i]+=delta; }
}
