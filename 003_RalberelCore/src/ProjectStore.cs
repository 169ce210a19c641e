using System.Text.Json;
namespace Ralberel.Core;
public sealed class ProjectStore
{
    const int DocumentLimit=32*1024*1024,AssetLimit=256*1024*1024;
    static void RequirePlainDirectory(string path){if(!Directory.Exists(path))throw new DirectoryNotFoundException(path);if(new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Linked project directory is unsupported.");}
    /// <summary>
    /// Every intermediate folder is checked for links, so a relative path like
    /// "assets/original.png" cannot be redirected outside the package.
    /// </summary>
    static byte[] ReadChild(string root,string relative,int limit){var components=relative.Split('/');var directory=root;foreach(var component in components[..^1]){directory=Path.Combine(directory,component);RequirePlainDirectory(directory);}
    var path=Path.Combine(directory,components[^1]);var info=new FileInfo(path);if(!info.Exists||info.Attributes.HasFlag(FileAttributes.ReparsePoint)||info.Length>limit)throw new InvalidDataException("Missing, linked, or oversized project resource: "+relative);return File.ReadAllBytes(path);}
    static void RecoverInterruptedSave(string path)
    {
        // Recovery runs only when nothing exists at the project path, meaning a save moved the old
        // package aside and never committed the new one.
        if(Directory.Exists(path)||File.Exists(path))return;
        var parent=Path.GetDirectoryName(path);if(!Directory.Exists(parent))return;
        var prefix=".ralberel-backup-"+Path.GetFileName(path)+"-";
        // Backup names end in a 19-digit zero-padded tick count, so descending ordinal order tries
        // the newest backup first.
        foreach(var backup in Directory.EnumerateDirectories(parent,prefix+"*",SearchOption.TopDirectoryOnly).OrderByDescending(x=>x,StringComparer.Ordinal).ToArray())
        {
            // A backup is accepted only if it loads as a valid package; a damaged one is skipped
            // and the next older one is tried, and at most one is restored.
            try{LoadUnrecovered(backup);Directory.Move(backup,path);break;}
            catch(Exception error) when(error is InvalidDataException or JsonException or IOException){continue;}
        }
    }
    public StoredProject Load(string path){path=Path.GetFullPath(path);RecoverInterruptedSave(path);return LoadUnrecovered(path);}
    static StoredProject LoadUnrecovered(string path)
    {
        RequirePlainDirectory(path);
        var manifest=JsonSerializer.Deserialize<Manifest>(ReadChild(path,"manifest.json",64*1024),RalberelJson.Options)??throw new InvalidDataException("Invalid manifest.");if(manifest.Version!=1||manifest.Asset!="assets/original.png")throw new InvalidDataException("Unsupported project version or asset path.");
        var document=RalberelJson.ReadDocument(ReadChild(path,"document.json",DocumentLimit));if(document.Id!=manifest.DocumentID)throw new InvalidDataException("Project ID mismatch.");
        var source=ReadChild(path,manifest.Asset,AssetLimit);var dimensions=PngAsset.Validate(source);if(dimensions.Width!=document.SourceWidth||dimensions.Height!=document.SourceHeight)throw new InvalidDataException("Source PNG dimensions differ from document.");
        // Only the top level and the assets folder are listed, so together with the allowed set
        // any extra file or folder rejects the package.
        var entries=Directory.EnumerateFileSystemEntries(path).Concat(Directory.EnumerateFileSystemEntries(Path.Combine(path,"assets"))).Select(p=>Path.GetRelativePath(path,p).Replace('\\','/')).ToHashSet(StringComparer.Ordinal);
        var allowed=new HashSet<string>(StringComparer.Ordinal){"manifest.json","document.json","assets","assets/original.png","preview.png"};if(entries.Except(allowed).Any())throw new InvalidDataException("Unsupported package member.");
        var preview=entries.Contains("preview.png")?ReadChild(path,"preview.png",AssetLimit):null;
        return new StoredProject(document,source,preview);
    }
    public void Save(StoredProject project,string path,byte[]? preview=null)
    {
        project.Document.Validate();preview??=project.Preview;
        if(project.Source is null||project.Source.Length>AssetLimit||(preview is not null&&preview.Length>AssetLimit))throw new InvalidDataException("Oversized or missing raster asset.");
        var dimensions=PngAsset.Validate(project.Source);if(dimensions.Width!=project.Document.SourceWidth||dimensions.Height!=project.Document.SourceHeight)throw new InvalidDataException("Source PNG dimensions differ from document.");
        path=Path.GetFullPath(path);var parent=Path.GetDirectoryName(path);if(parent is null)throw new InvalidDataException("Invalid project path.");Directory.CreateDirectory(parent);if(new DirectoryInfo(parent).Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Linked destination parent is unsupported.");RecoverInterruptedSave(path);
        var stage=Path.Combine(parent,".ralberel-stage-"+Guid.NewGuid().ToString("N"));
        var backup=Path.Combine(parent,".ralberel-backup-"+Path.GetFileName(path)+"-"+DateTime.UtcNow.Ticks.ToString("D19",System.Globalization.CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N"));
        bool movedOld=false,committed=false;
        try
        {
            Directory.CreateDirectory(Path.Combine(stage,"assets"));
            File.WriteAllBytes(Path.Combine(stage,"manifest.json"),JsonSerializer.SerializeToUtf8Bytes(new Manifest(1,project.Document.Id,"assets/original.png"),RalberelJson.Options));
            File.WriteAllBytes(Path.Combine(stage,"document.json"),RalberelJson.WriteDocument(project.Document));
            File.WriteAllBytes(Path.Combine(stage,"assets","original.png"),project.Source);if(preview is not null)File.WriteAllBytes(Path.Combine(stage,"preview.png"),preview);
            // The staged package goes through the same strict checks as a stored one before
            // anything at the destination is touched.
            Load(stage);
            // The existing package must load before it is replaced, so a damaged project at the
            // destination makes the save fail rather than being moved into a backup.
            if(Directory.Exists(path)){ Load(path);Directory.Move(path,backup);movedOld=true;}
            else if(File.Exists(path)) throw new IOException("Project path is a file.");
            Directory.Move(stage,path);committed=true;
            // A backup that cannot be deleted is left behind; the new package is already in place,
            // and recovery ignores backups while the project path exists.
            if(movedOld) try{Directory.Delete(backup,recursive:true);}catch(IOException){}
        }
        catch
        {
            // The old package is put back only when it was moved aside and the staged copy never
            // took its place.
            if(movedOld&&!committed&&Directory.Exists(backup))Directory.Move(backup,path);
            throw;
        }
        finally{if(Directory.Exists(stage))Directory.Delete(stage,recursive:true);}
    }
    sealed record Manifest(int Version,Guid DocumentID,string Asset);
}
public sealed class RecoveryStore
{
    public string Root{get;}
    readonly ProjectStore store=new();
    public RecoveryStore(string root)=>Root=Path.GetFullPath(root);
    public void Checkpoint(StoredProject project)
    {
        Directory.CreateDirectory(Root);
        if(new DirectoryInfo(Root).Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Linked recovery root is unsupported.");
        // Upper-case ids keep checkpoint, previous and removal paths consistent for the same
        // document.
        var id=project.Document.Id.ToString().ToUpperInvariant();
        var current=Path.Combine(Root,id+".ralberel");
        var previous=Path.Combine(Root,id+".previous.ralberel");
        string? quarantine=null;
        if(Directory.Exists(current))
        {
            StoredProject? old=null;
            try{old=store.Load(current);}
            catch(Exception error) when(error is InvalidDataException or JsonException or FileNotFoundException or DirectoryNotFoundException)
            {
                // A checkpoint that fails to load is moved aside under a unique name instead of
                // being deleted, so a new checkpoint can take its place.
                var q=Path.Combine(Root,"quarantine");Directory.CreateDirectory(q);quarantine=Path.Combine(q,id+"-"+Guid.NewGuid().ToString("N")+".ralberel");Directory.Move(current,quarantine);
            }
            // The last good checkpoint becomes the previous copy before the current one is
            // overwritten.
            if(old is not null)store.Save(old,previous);
        }
        try{store.Save(project,current);}
        catch{if(quarantine is not null&&!Directory.Exists(current))Directory.Move(quarantine,current);throw;}
    }
    public IReadOnlyList<string> Entries()
    {
        if(!Directory.Exists(Root))return Array.Empty<string>();
        if(new DirectoryInfo(Root).Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Linked recovery root is unsupported.");
        foreach(var backup in Directory.EnumerateDirectories(Root,".ralberel-backup-*",SearchOption.TopDirectoryOnly).ToArray())
        {
            // Loading the destination named by a stray backup runs the interrupted-save recovery
            // for it; load errors are ignored because only the restore matters here.
            var match=System.Text.RegularExpressions.Regex.Match(Path.GetFileName(backup),@"^\.ralberel-backup-([0-9a-fA-F-]{36}(?:\.previous)?\.ralberel)-");if(!match.Success)continue;var destination=Path.Combine(Root,match.Groups[1].Value);if(Directory.Exists(destination))continue;
            try{store.Load(destination);}catch(Exception error) when(error is InvalidDataException or JsonException or IOException){}
        }
        return Directory.EnumerateDirectories(Root,"*.ralberel",SearchOption.TopDirectoryOnly)
            .OrderByDescending(Directory.GetLastWriteTimeUtc).ToArray();
    }
    public void Remove(Guid id){var stem=id.ToString().ToUpperInvariant();foreach(var path in new[]{Path.Combine(Root,stem+".ralberel"),Path.Combine(Root,stem+".previous.ralberel")})if(Directory.Exists(path))Directory.Delete(path,recursive:true);
    }
}
