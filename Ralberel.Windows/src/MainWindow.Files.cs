using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Ralberel.Core;

namespace Ralberel.Windows;

/// <summary>Projects, export, copy and drag of the picture, and crash recovery checkpoints.</summary>
public sealed partial class MainWindow
{
    readonly ProjectStore store = new();
    RecoveryStore recovery = null!;
    readonly DispatcherTimer checkpointTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    string? projectPath;
    bool keepCheckpoint;
    Point dragStart;

    void InitializeFiles()
    {
        recovery = new RecoveryStore(Path.Combine(paths.Data, "recovery"));
        checkpointTimer.Tick += (_, _) => Checkpoint();
        Loaded += (_, _) => OfferRecovery();
        Application.Current.Exit += (_, _) => OnExit();
    }

    void AddFileButtons()
    {
        AddButton(EditorIcons.Save, "儲存", "儲存專案 (Ctrl+S)", SaveProject);
        AddButton(EditorIcons.Export, "匯出", "匯出 PNG 或 JPEG (Ctrl+E)", Export);
        AddButton(EditorIcons.Copy, "複製", "複製圖片 (Ctrl+C)", CopyPicture);
        var drag = AddButton(EditorIcons.Drag, "拖曳", "把圖片拖到其他程式", () => { });
        drag.PreviewMouseLeftButtonDown += (_, e) => dragStart = e.GetPosition(drag);
        drag.PreviewMouseMove += (_, e) =>
        {
            var moved = e.GetPosition(drag) - dragStart;
            if (e.LeftButton != MouseButtonState.Pressed || Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            DragOut(drag);
        };
    }

    /// <summary>Opens an image, a .ralberel project folder, or the folder of a picked manifest.json.</summary>
    public void Open(string path) => Guard(() =>
    {
        if (Path.GetFileName(path).Equals("manifest.json", StringComparison.OrdinalIgnoreCase)) path = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (Directory.Exists(path) || path.EndsWith(".ralberel", StringComparison.OrdinalIgnoreCase))
        {
            var project = store.Load(path);
            SetDocument(project.Document, project.Source);
            projectPath = Path.GetFullPath(path);
        }
        else LoadImage(File.ReadAllBytes(path), Path.GetFileName(path));
    });

    byte[] RenderCurrent(bool jpeg = false) => WindowsRenderer.Render(history!.Document, canvas.Source!, jpeg);

    void SaveProject()
    {
        if (history is null || canvas.Source is null) return;
        FinishText(true);
        var path = projectPath;
        if (path is null)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "儲存專案", Filter = "Ralberel 專案|*.ralberel", OverwritePrompt = false,
                FileName = Path.GetFileNameWithoutExtension(history.Document.Name) + ".ralberel",
            };
            if (dialog.ShowDialog(this) != true) return;
            path = Path.ChangeExtension(dialog.FileName, ".ralberel");
        }
        Guard(() =>
        {
            var document = history.Document;
            store.Save(new StoredProject(document, canvas.Source, RenderCurrent()), path);
            projectPath = path;
            RemoveCheckpoints(document.Id);
        });
    }

    void Export()
    {
        if (history is null || canvas.Source is null) return;
        FinishText(true);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "匯出圖片", Filter = "PNG 圖片|*.png|JPEG 圖片|*.jpg;*.jpeg",
            FileName = Path.GetFileNameWithoutExtension(history.Document.Name) + ".png",
        };
        if (dialog.ShowDialog(this) != true) return;
        var jpeg = dialog.FilterIndex == 2 || Path.GetExtension(dialog.FileName).ToLowerInvariant() is ".jpg" or ".jpeg";
        Guard(() => File.WriteAllBytes(dialog.FileName, RenderCurrent(jpeg)));
    }

    /// <summary>The rendered picture goes on the clipboard as an image and as PNG data.</summary>
    void CopyPicture()
    {
        if (history is null || canvas.Source is null) return;
        Guard(() =>
        {
            var png = RenderCurrent();
            var data = new DataObject();
            data.SetImage(WindowsRenderer.Decode(png));
            data.SetData("PNG", new MemoryStream(png));
            Clipboard.SetDataObject(data, true);
        });
    }

    /// <summary>Writes the rendered PNG to the data folder's temp place and drags it as a file.</summary>
    void DragOut(Button source)
    {
        if (history is null || canvas.Source is null) return;
        string? file = null;
        if (!Guard(() =>
        {
            var folder = Path.Combine(paths.Data, "temp");
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, Path.GetFileNameWithoutExtension(history.Document.Name) + ".png");
            File.WriteAllBytes(file, RenderCurrent());
        })) return;
        DragDrop.DoDragDrop(source, new DataObject(DataFormats.FileDrop, new[] { file! }), DragDropEffects.Copy);
    }

    void ScheduleCheckpoint()
    {
        checkpointTimer.Stop();
        checkpointTimer.Start();
    }

    /// <summary>Saves the current document with its source for crash recovery; a failure is logged only.</summary>
    bool Checkpoint()
    {
        checkpointTimer.Stop();
        if (history is null || canvas.Source is null) return true;
        try { recovery.Checkpoint(new StoredProject(history.Document, canvas.Source, null)); return true; }
        catch (Exception ex) { diagnostics.Write("checkpoint-failed", ex); return false; }
    }

    /// <summary>The document being replaced leaves no checkpoint behind.</summary>
    void RemoveCheckpoints(Guid id)
    {
        checkpointTimer.Stop();
        try { recovery.Remove(id); }
        catch (Exception ex) { diagnostics.Write("checkpoint-remove-failed", ex); }
    }

    /// <summary>Offers the newest checkpoint that loads; declining removes it.</summary>
    void OfferRecovery()
    {
        if (smoke || background) return;
        IReadOnlyList<string> entries;
        try { entries = recovery.Entries(); }
        catch (Exception ex) { diagnostics.Write("recovery-list-failed", ex); return; }
        foreach (var entry in entries)
        {
            StoredProject project;
            try { project = store.Load(entry); }
            catch (Exception ex) { diagnostics.Write("recovery-load-failed " + entry, ex); continue; }
            if (MessageBox.Show(this, $"找到未儲存的「{project.Document.Name}」。要還原嗎？", "Ralberel", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                SetDocument(project.Document, project.Source);
            else RemoveCheckpoints(project.Document.Id);
            return;
        }
    }

    /// <summary>A normal exit removes the document's checkpoints, unless an update restart keeps them.</summary>
    void OnExit()
    {
        checkpointTimer.Stop();
        if (!keepCheckpoint && canvas.Document is { } document) RemoveCheckpoints(document.Id);
    }
}
