using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralberel.Core;

namespace Ralberel.Windows;

/// <summary>
/// The editor window, built in code: toolbar, style choices, crop bar and the canvas in a scroll
/// view. Every edit goes through the canvas's Commit event into one DocumentHistory.
/// </summary>
public sealed partial class MainWindow : Window
{
    static readonly Dictionary<ToolKind, string> ToolNames = new()
    {
        [ToolKind.Select] = "選取", [ToolKind.Arrow] = "箭頭", [ToolKind.Text] = "文字", [ToolKind.Rectangle] = "矩形",
        [ToolKind.RoundedRectangle] = "圓角矩形", [ToolKind.Ellipse] = "橢圓", [ToolKind.Line] = "直線", [ToolKind.Pen] = "畫筆",
        [ToolKind.Highlight] = "螢光筆", [ToolKind.Stamp] = "標記", [ToolKind.Pixelate] = "馬賽克", [ToolKind.Crop] = "裁剪",
        [ToolKind.Eraser] = "橡皮擦",
    };
    static readonly RgbaColor[] Palette = [RgbaColor.Pink, new(0.9, 0.1, 0.1, 1), new(1, 0.75, 0, 1), new(0.1, 0.65, 0.3, 1), new(0.1, 0.45, 0.95, 1), new(0, 0, 0, 1), RgbaColor.White];

    readonly AppPaths paths;
    readonly bool smoke, background;
    readonly StartupDiagnostics diagnostics;
    Preferences preferences;
    readonly EditorCanvas canvas = new();
    readonly Canvas textLayer = new();
    readonly Grid surface = new();
    readonly ScrollViewer scroller = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly WrapPanel toolbar = new() { Margin = new(6, 4, 6, 4) };
    readonly StackPanel cropBar = new() { Orientation = Orientation.Horizontal, Margin = new(8, 2, 8, 4), Visibility = Visibility.Collapsed };
    readonly TextBox cropWidth = new() { Width = 70, Margin = new(4, 0, 10, 0) }, cropHeight = new() { Width = 70, Margin = new(4, 0, 10, 0) };
    readonly Dictionary<ToolKind, ToggleButton> toolButtons = [];
    readonly ContextMenu moreMenu = new();
    readonly AnnotationPasteSequence pasteSequence = new();
    Button undoButton = null!, redoButton = null!;
    DocumentHistory? history;
    double zoomFactor = 1;
    Point panLast;
    TextBox? textEditor;
    Guid? editingId;
    PointD editingPoint;

    string PreferencesPath => Path.Combine(paths.Data, "preferences.json");

    public MainWindow(AppPaths paths, bool smoke, bool background, StartupDiagnostics diagnostics)
    {
        this.paths = paths; this.smoke = smoke; this.background = background; this.diagnostics = diagnostics;
        // A bad preferences file throws here and reaches Program's message as it is.
        preferences = Preferences.Load(PreferencesPath);
        Title = "Ralberel"; Width = 1200; Height = 800; MinWidth = 640; MinHeight = 420;
        canvas.CurrentStyle = EditorCanvas.Clone(preferences.Style);
        InitializeFiles();
        InitializeCapture();
        AddMenuItem(EditorIcons.Settings, "設定…", OpenSettings);
        InitializeUpdates();
        AddMenuItem(EditorIcons.Close, "結束 Ralberel", ExitProgram);

        BuildToolbar();
        BuildCropBar();
        surface.Children.Add(canvas);
        surface.Children.Add(textLayer);
        scroller.Content = surface;
        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);
        DockPanel.SetDock(cropBar, Dock.Top); root.Children.Add(cropBar);
        DockPanel.SetDock(updateBar, Dock.Bottom); root.Children.Add(updateBar);
        root.Children.Add(scroller);
        Content = root;

        canvas.Commit += CommitDocument;
        canvas.EditText += BeginTextEdit;
        canvas.CropChanged += ShowCropBar;
        canvas.CropDone += () => { cropBar.Visibility = Visibility.Collapsed; UpdateToolButtons(); Fit(); };
        canvas.Pan += (_, _) =>
        {
            // The canvas moves while the view scrolls, so the scroll follows the pointer relative
            // to the scroll view rather than the canvas's own deltas.
            var now = Mouse.GetPosition(scroller);
            scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset + panLast.X - now.X);
            scroller.ScrollToVerticalOffset(scroller.VerticalOffset + panLast.Y - now.Y);
            panLast = now;
        };
        canvas.PreviewMouseLeftButtonDown += (_, e) => panLast = e.GetPosition(scroller);
        canvas.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        canvas.Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files) Open(files[0]); };
        scroller.SizeChanged += (_, _) => Fit();
        scroller.PreviewMouseWheel += (_, e) =>
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || canvas.Document is null) return;
            zoomFactor = Math.Clamp(zoomFactor * (e.Delta > 0 ? 1.25 : 0.8), 0.1, 32);
            Fit(); e.Handled = true;
        };
        PreviewKeyDown += OnKey;
        Closed += (_, _) => Application.Current.Shutdown();
        UpdateToolButtons();
        UpdateUndo();
    }

    /// <summary>
    /// A later start handed its arguments over: show the window and open the first path. A
    /// forwarded background start (launch at login) changes nothing.
    /// </summary>
    public void ReceiveForwarded(string[] args)
    {
        if (args is ["--background"]) return;
        ShowAndActivate();
        if (args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) is { } path) Open(path);
    }

    void ShowAndActivate()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Creates the window handle without showing the window.</summary>
    public void InitializeBackground() => new WindowInteropHelper(this).EnsureHandle();

    Button AddButton(string icon, string title, string tip, Action run)
    {
        var button = new Button { Content = EditorIcons.Content(icon, title), ToolTip = tip, Padding = new(7, 4, 7, 4), Margin = new(1) };
        button.Click += (_, _) => run();
        toolbar.Children.Add(button);
        return button;
    }

    void AddSeparator() => toolbar.Children.Add(new Separator { Width = 1, Margin = new(6, 4, 6, 4), Background = Brushes.LightGray });

    void BuildToolbar()
    {
        AddCaptureButtons();
        AddButton(EditorIcons.Open, "開啟", "開啟圖片或專案 (Ctrl+O)", OpenDialog);
        AddButton(EditorIcons.Paste, "貼上", "貼上圖片 (Ctrl+V)", Paste);
        AddFileButtons();
        AddSeparator();
        foreach (var tool in Enum.GetValues<ToolKind>())
        {
            var key = preferences.ToolKeys.TryGetValue(tool, out var letter) ? $" ({letter.ToUpperInvariant()})" : "";
            var button = new ToggleButton { Content = EditorIcons.Content(EditorIcons.ForTool(tool), ""), ToolTip = ToolNames[tool] + key, Padding = new(6, 4, 6, 4), Margin = new(1) };
            button.Click += (_, _) => SelectTool(tool);
            toolButtons[tool] = button;
            toolbar.Children.Add(button);
        }
        AddSeparator();
        var colour = new ComboBox { ToolTip = "顏色", Margin = new(2), VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var c in Palette.Contains(canvas.CurrentStyle.Color) ? Palette : [canvas.CurrentStyle.Color, .. Palette])
            colour.Items.Add(new ComboBoxItem { Tag = c, Content = new Border { Width = 26, Height = 16, Background = new SolidColorBrush(WindowsRenderer.ColorOf(c)), BorderBrush = Brushes.Gray, BorderThickness = new(1) } });
        colour.SelectedItem = colour.Items.Cast<ComboBoxItem>().First(i => (RgbaColor)i.Tag == canvas.CurrentStyle.Color);
        colour.SelectionChanged += (_, _) => SetStyle(s => s.Color = (RgbaColor)((ComboBoxItem)colour.SelectedItem).Tag);
        toolbar.Children.Add(colour);
        toolbar.Children.Add(Choice("線寬", [2, 4, 6, 8, 12, 16, 24], canvas.CurrentStyle.Width, v => SetStyle(s => s.Width = v)));
        toolbar.Children.Add(Choice("字級", [12, 16, 20, 24, 32, 48, 64, 96], canvas.CurrentStyle.FontSize, v => SetStyle(s => s.FontSize = v)));
        var filled = new CheckBox { Content = "填滿", IsChecked = canvas.CurrentStyle.Filled, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 6, 0) };
        filled.Click += (_, _) => SetStyle(s => s.Filled = filled.IsChecked == true);
        toolbar.Children.Add(filled);
        AddSeparator();
        undoButton = AddButton(EditorIcons.Undo, "", "", Undo);
        redoButton = AddButton(EditorIcons.Redo, "", "", Redo);
        AddSeparator();
        var more = AddButton(EditorIcons.More, "", "更多", () => { });
        more.Click += (_, _) => { moreMenu.PlacementTarget = more; moreMenu.IsOpen = true; };
    }

    static ComboBox Choice(string tip, double[] values, double current, Action<double> set)
    {
        var box = new ComboBox { ToolTip = tip, Margin = new(2), MinWidth = 56 };
        foreach (var v in values.Contains(current) ? values : [.. values.Append(current).Order()]) box.Items.Add(v);
        box.SelectedItem = current;
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is double v) set(v); };
        return box;
    }

    void SetStyle(Action<AnnotationStyle> change)
    {
        var style = EditorCanvas.Clone(canvas.CurrentStyle);
        change(style);
        canvas.CurrentStyle = style;
    }

    void BuildCropBar()
    {
        var apply = new Button { Content = "套用裁剪 (Enter)", Padding = new(10, 3, 10, 3), Margin = new(2) };
        var cancel = new Button { Content = "取消 (Esc)", Padding = new(10, 3, 10, 3), Margin = new(2) };
        apply.Click += (_, _) => { SetCropSizeFromFields(); canvas.ApplyCrop(); };
        cancel.Click += (_, _) => canvas.CancelCrop();
        foreach (var field in new[] { cropWidth, cropHeight })
            field.KeyDown += (_, e) => { if (e.Key == Key.Enter) { SetCropSizeFromFields(); e.Handled = true; } };
        cropBar.Children.Add(new TextBlock { Text = "寬度", VerticalAlignment = VerticalAlignment.Center });
        cropBar.Children.Add(cropWidth);
        cropBar.Children.Add(new TextBlock { Text = "高度", VerticalAlignment = VerticalAlignment.Center });
        cropBar.Children.Add(cropHeight);
        cropBar.Children.Add(apply);
        cropBar.Children.Add(cancel);
    }

    void SetCropSizeFromFields()
    {
        if (double.TryParse(cropWidth.Text, out var w) && double.TryParse(cropHeight.Text, out var h)) canvas.SetCropSize(w, h);
    }

    void ShowCropBar(RectD? rect)
    {
        cropBar.Visibility = rect is null ? Visibility.Collapsed : Visibility.Visible;
        if (rect is not { } r) return;
        if (!cropWidth.IsKeyboardFocused) cropWidth.Text = r.Width.ToString("0");
        if (!cropHeight.IsKeyboardFocused) cropHeight.Text = r.Height.ToString("0");
    }

    void SelectTool(ToolKind tool)
    {
        FinishText(true);
        canvas.SetTool(tool);
        UpdateToolButtons();
    }

    void UpdateToolButtons()
    {
        foreach (var (tool, button) in toolButtons) button.IsChecked = canvas.Tool == tool;
    }

    /// <summary>
    /// Fits the picture into the view, times the Ctrl+wheel factor; the canvas grows past the view
    /// so that a larger picture scrolls.
    /// </summary>
    void Fit()
    {
        double viewWidth = scroller.ViewportWidth > 0 ? scroller.ViewportWidth : scroller.ActualWidth;
        double viewHeight = scroller.ViewportHeight > 0 ? scroller.ViewportHeight : scroller.ActualHeight;
        if (canvas.Document is { } d && viewWidth > 0 && viewHeight > 0)
        {
            var fit = Math.Min(1, Math.Min((viewWidth - 40) / d.OutputWidth, (viewHeight - 40) / d.OutputHeight));
            canvas.Zoom = Math.Max(0.01, fit) * zoomFactor;
            surface.Width = Math.Max(viewWidth, d.OutputWidth * canvas.Zoom + 40);
            surface.Height = Math.Max(viewHeight, d.OutputHeight * canvas.Zoom + 40);
        }
        else { surface.Width = viewWidth; surface.Height = viewHeight; }
        canvas.InvalidateVisual();
    }

    void LoadImage(byte[] data, string name)
    {
        var png = WindowsRenderer.Normalize(data, out var width, out var height);
        SetDocument(new RalberelDocument(name, width, height), png);
    }

    void SetDocument(RalberelDocument document, byte[] source)
    {
        FinishText(false);
        if (canvas.Document?.Id is { } previous && previous != document.Id) RemoveCheckpoints(previous);
        var next = new DocumentHistory(document);
        canvas.SetDocument(next.Document, source);
        history = next;
        projectPath = null;
        zoomFactor = 1;
        pasteSequence.Reset();
        Title = document.Name + " - Ralberel";
        Fit();
        UpdateUndo();
    }

    void CommitDocument(string name, RalberelDocument next)
    {
        if (history is null) return;
        try { history.Commit(name, next); }
        catch (InvalidDataException ex)
        {
            // An expansion past the size limits, for instance: the document stays as it was.
            ShowError(ex.Message);
            canvas.Refresh(history.Document);
            return;
        }
        AfterChange();
    }

    void AfterChange()
    {
        if (history is null) return;
        canvas.Refresh(history.Document);
        Fit();
        UpdateUndo();
        ScheduleCheckpoint();
    }

    void Undo() { if (history?.UndoName is null) return; FinishText(false); history.Undo(); AfterChange(); }
    void Redo() { if (history?.RedoName is null) return; FinishText(false); history.Redo(); AfterChange(); }

    void UpdateUndo()
    {
        undoButton.IsEnabled = history?.UndoName is not null;
        redoButton.IsEnabled = history?.RedoName is not null;
        undoButton.ToolTip = history?.UndoName is { } u ? $"復原：{u} (Ctrl+Z)" : "復原 (Ctrl+Z)";
        redoButton.ToolTip = history?.RedoName is { } r ? $"重做：{r} (Ctrl+Y)" : "重做 (Ctrl+Y)";
    }

    Annotation? SelectedAnnotation => canvas.Selected is { } id ? canvas.Document?.Objects.FirstOrDefault(o => o.Id == id) : null;

    /// <summary>Adds an annotation, grows the canvas for it and selects it.</summary>
    void AddAnnotation(string name, Annotation annotation)
    {
        var next = canvas.Document!.Clone();
        next.Objects.Add(annotation);
        WindowsRenderer.ExpandCanvas(next, annotation);
        CommitDocument(name, next);
        if (canvas.Document!.Objects.Any(o => o.Id == annotation.Id)) canvas.Select(annotation.Id);
    }

    void DeleteSelected()
    {
        if (SelectedAnnotation is not { } selected) return;
        var next = canvas.Document!.Clone();
        next.Objects.RemoveAll(o => o.Id == selected.Id);
        CommitDocument("刪除標註", next);
    }

    void DuplicateSelected()
    {
        if (SelectedAnnotation is { } selected) Guard(() => AddAnnotation("複製標註", AnnotationClipboardCodec.Duplicate(selected, 20)));
    }

    void CopySelected(Annotation selected) => Guard(() =>
    {
        var data = new DataObject();
        data.SetData(AnnotationClipboardCodec.Format, new MemoryStream(AnnotationClipboardCodec.Encode(selected)));
        Clipboard.SetDataObject(data, true);
    });

    /// <summary>An annotation copied here pastes as an annotation; otherwise an image opens.</summary>
    void Paste() => Guard(() =>
    {
        if (canvas.Document is { } document && Clipboard.ContainsData(AnnotationClipboardCodec.Format) &&
            Clipboard.GetData(AnnotationClipboardCodec.Format) is MemoryStream stream)
        {
            var annotation = AnnotationClipboardCodec.Decode(stream.ToArray());
            var offset = pasteSequence.NextOffset(document.Id, Native.GetClipboardSequenceNumber());
            annotation.Id = Guid.NewGuid();
            annotation.Move(new(offset, offset));
            AddAnnotation("貼上標註", annotation);
            if (canvas.Document!.Objects.Any(o => o.Id == annotation.Id)) pasteSequence.Committed();
            return;
        }
        if (Clipboard.GetData("PNG") is MemoryStream png) { LoadImage(png.ToArray(), "貼上的圖片.png"); return; }
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var output = new MemoryStream();
            encoder.Save(output);
            LoadImage(output.ToArray(), "貼上的圖片.png");
            return;
        }
        if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() is { Count: > 0 } files) { Open(files[0]!); return; }
        ShowError("剪貼簿中沒有圖片。");
    });

    void OpenDialog()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "開啟圖片或專案", Filter = "圖片或專案|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;manifest.json|Ralberel 專案|manifest.json|所有檔案|*.*" };
        if (dialog.ShowDialog(this) == true) Open(dialog.FileName);
    }

    void BeginTextEdit(Guid? id, PointD point)
    {
        FinishText(true);
        if (canvas.Document is not { } document) return;
        var existing = id is { } i ? document.Objects.FirstOrDefault(o => o.Id == i) : null;
        editingId = existing?.Id;
        editingPoint = existing?.Points[0] ?? point;
        var style = existing?.Style ?? canvas.CurrentStyle;
        var at = canvas.View(existing?.TextBox is { } box ? new PointD(box.X, box.Y) : editingPoint);
        var editor = new TextBox
        {
            Text = existing?.Text ?? "", AcceptsReturn = true, MinWidth = 120, Padding = new(2),
            FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.Bold, FontSize = Math.Max(8, style.FontSize * canvas.Zoom),
            Foreground = new SolidColorBrush(WindowsRenderer.ColorOf(style.Color)), Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
        };
        editor.PreviewKeyDown += (_, e) =>
        {
            // Enter commits and Shift+Enter starts a new line; Esc cancels.
            if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { e.Handled = true; FinishText(true); }
            else if (e.Key == Key.Escape) { e.Handled = true; FinishText(false); }
        };
        editor.LostKeyboardFocus += (_, _) => { if (textEditor == editor) FinishText(true); };
        Canvas.SetLeft(editor, at.X); Canvas.SetTop(editor, at.Y);
        textEditor = editor;
        textLayer.Children.Add(editor);
        editor.Focus();
        editor.SelectAll();
    }

    /// <summary>
    /// A new text becomes a Text annotation in the current style; an edited one keeps its id and a
    /// boxed one is fitted again. Empty new text adds nothing.
    /// </summary>
    void FinishText(bool keep)
    {
        if (textEditor is not { } editor) return;
        textEditor = null;
        textLayer.Children.Remove(editor);
        canvas.Focus();
        if (!keep || canvas.Document is not { } document) return;
        var text = editor.Text.ReplaceLineEndings("\n");
        if (editingId is { } id)
        {
            var next = document.Clone();
            if (next.Objects.FirstOrDefault(o => o.Id == id) is not { } edited) return;
            edited.Text = text;
            if (edited.TextBox is not null) TextLayout.Fit(edited);
            WindowsRenderer.ExpandCanvas(next, edited);
            CommitDocument("編輯文字", next);
        }
        else if (text.Length > 0)
            AddAnnotation("新增文字", new Annotation { Tool = ToolKind.Text, Points = [editingPoint], Text = text, Style = EditorCanvas.Clone(canvas.CurrentStyle) });
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Text boxes (the text editor, the crop fields, the style lists) keep their own keys.
        if (Keyboard.FocusedElement is TextBox or ComboBox) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            var shift = modifiers.HasFlag(ModifierKeys.Shift);
            Action? run = key switch
            {
                Key.O => OpenDialog,
                Key.V => Paste,
                Key.Z when shift => Redo,
                Key.Z => Undo,
                Key.Y => Redo,
                Key.D => DuplicateSelected,
                Key.C when SelectedAnnotation is { } selected => () => CopySelected(selected),
                Key.C => CopyPicture,
                Key.S => SaveProject,
                Key.E => Export,
                _ => null,
            };
            if (run is null) return;
            e.Handled = true;
            run();
            return;
        }
        if (modifiers != ModifierKeys.None) return;
        switch (key)
        {
            case Key.Delete: DeleteSelected(); break;
            case Key.Escape when canvas.CropRect is not null: canvas.CancelCrop(); break;
            case Key.Escape when canvas.Draft is not null: canvas.CancelDraft(); break;
            case Key.Escape: canvas.SetTool(canvas.Tool); break;
            case Key.Enter when canvas.CropRect is not null: SetCropSizeFromFields(); canvas.ApplyCrop(); break;
            case >= Key.A and <= Key.Z:
                var letter = ((char)('A' + (key - Key.A))).ToString();
                if (preferences.ToolKeys.FirstOrDefault(k => string.Equals(k.Value, letter, StringComparison.OrdinalIgnoreCase)) is { Value: not null } match)
                    SelectTool(match.Key);
                else return;
                break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>Runs a user action; what fails is shown and the document stays as it was.</summary>
    bool Guard(Action action)
    {
        try { action(); return true; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError(ex.Message); return false; }
    }

    void ShowError(string message)
    {
        if (IsVisible) MessageBox.Show(this, message, "Ralberel", MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(message, "Ralberel", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    static partial class Native
    {
        [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    }
}
