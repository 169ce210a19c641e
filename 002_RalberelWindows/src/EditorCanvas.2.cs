using Ralberel.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralberel.Windows;

public sealed class EditorCanvas : FrameworkElement
{
    private BitmapSource? _bitmap;
    private RectD _cropStart;
    private Point _viewStart;
    private PointD _sourceStart;
    private Annotation? _original;
    private int? _handle;
    private int? _cropHandle;
    private bool _cropMove;
    private bool _dragging, _pan;
    private Point _panStart;

    public RalberelDocument? Document { get; private set; }
    public byte[]? Source { get; private set; }
    public Guid? Selected { get; private set; }
    public Annotation? Draft { get; private set; }
    public RectD? CropRect { get; private set; }
    public ToolKind Tool { get; set; } = ToolKind.Arrow;
    public AnnotationStyle CurrentStyle { get; set; } = new();
    public double Zoom { get; set; } = 1;
    public event Action<string, RalberelDocument>? Commit;
    public event Action<Guid?>? SelectionChanged;
    public event Action<RectD?>? CropChanged;
    public event Action<Guid?, PointD>? EditText;
    public event Action? CropDone;
    public event Action<double, double>? Pan;

    public EditorCanvas()
    {
        FocusVisualStyle = null;
        Focusable = true;
        AllowDrop = true;
        Cursor = Cursors.Cross;
    }

    public void SetDocument(RalberelDocument? document, byte[]? source)
    {
        Document = document;
        Source = source;
        // Selection, draft and crop are cleared because ids and coordinates from the previous
        // document no longer apply.
        _bitmap = source is null ? null : WindowsRenderer.Decode(source);
        Selected = null;
        Draft = null;
        ResetCrop();
        InvalidateVisual();
    }

    public void Refresh(RalberelDocument document)
    {
        Document = document;
        Draft = null;
        ResetCrop();
        InvalidateVisual();
    }

    public void SetTool(ToolKind tool)
    {
        Tool = tool;
        Draft = null;
        Selected = null;
        SelectionChanged?.Invoke(null);
        ResetCrop();
        InvalidateVisual();
    }

    public void ResetCrop()
    {
        CropRect = Tool == ToolKind.Crop && Document is not null
            ? new(0, 0, Document.OutputWidth, Document.OutputHeight)
            : null;
        CropChanged?.Invoke(CropRect);
    }

    public void SetCropSize(double width, double height)
    {
        if (Document is null || CropRect is not { } r) return;
        var m = CropMinimum();
        // Sizes are rounded to whole output units and kept between the minimum and the full
        // output; the origin is then pulled back so the box still fits.
        width = Math.Clamp(Math.Round(width), m.X, Document.OutputWidth);
        height = Math.Clamp(Math.Round(height), m.Y, Document.OutputHeight);
        CropRect = new RectD(Math.Min(r.X, Document.OutputWidth - width),
            Math.Min(r.Y, Document.OutputHeight - height), width, height);
        CropChanged?.Invoke(CropRect);
        InvalidateVisual();
    }

    public void CancelCrop()
    {
        SetTool(ToolKind.Arrow);
        CropDone?.Invoke();
    }

    public void ApplyCrop()
    {
        if (Document is null || CropRect is not { } r) return;
        var updated = Document.Clone();
        updated.ApplyCrop(new(
            updated.SourcePoint(new(r.X, r.Y)),
            updated.SourcePoint(new(r.X + r.Width, r.Y + r.Height))));
        // Crop corners are converted from output to source space before being applied to the
        // clone.
        Commit?.Invoke("裁剪", updated);
        SetTool(ToolKind.Arrow);
        CropDone?.Invoke();
    }

    /// <summary>
    /// The smallest crop covers at least one source pixel per axis: with an 800-wide output over a
    /// 400-wide rotated source the minimum width is ceil(2) = 2.
    /// </summary>
    private PointD CropMinimum() => Document is null ? new(1, 1) : new(
        Math.Max(1, Math.Ceiling(Document.OutputWidth / Document.RotatedSize.X)),
        Math.Max(1, Math.Ceiling(Document.OutputHeight / Document.RotatedSize.Y)));

    /// <summary>
    /// The image is centered but kept at least 20 view units from the top-left edge, so at high
    /// zoom it overflows right and down instead of off-screen left.
    /// </summary>
    public Rect ImageRect => Document is null ? Rect.Empty : new(
        Math.Max(20, (ActualWidth - Document.OutputWidth * Zoom) / 2),
        Math.Max(20, (ActualHeight - Document.OutputHeight * Zoom) / 2),
        Document.OutputWidth * Zoom, Document.OutputHeight * Zoom);

    public Point View(PointD source)
    {
        // Annotation points are stored in source space; this maps them through the document's
        // output transform before zoom and offset.
        var p = Document!.OutputPoint(source);
        var r = ImageRect;
        return new(r.X + p.X * Zoom, r.Y + p.Y * Zoom);
    }

    private PointD SourcePoint(Point view)
    {
        var r = ImageRect;
        return Document!.SourcePoint(new((view.X - r.X) / Zoom, (view.Y - r.Y) / Zoom));
    }
    private PointD OutputPoint(Point view)
    {
        var r = ImageRect;
        return new((view.X - r.X) / Zoom, (view.Y - r.Y) / Zoom);
    }
    /// <summary>
    /// Crop rectangles live in output space, so no source mapping is applied here.
    /// </summary>
    private Point CropView(PointD p)
    {
        var r = ImageRect;
        return new(r.X + p.X * Zoom, r.Y + p.Y * Zoom);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(27, 27, 27)), null, new(RenderSize));
        if (Document is null || _bitmap is null)
        {
            var hint = TextLayout.Make("截圖、標註，然後分享。", Brushes.White, 26);
            dc.DrawText(hint, new((ActualWidth - hint.Width) / 2, ActualHeight / 2 - 55));
            var sample = TextLayout.Make("螢幕速拍  ·  開啟圖片  ·  Ctrl+V 貼上\n也可以把圖片拖到這裡", Brushes.Gray, 14);
            dc.DrawText(sample, new((ActualWidth - sample.Width) / 2, ActualHeight / 2));
            return;
        }
        var r = ImageRect;
        dc.DrawRectangle(Brushes.White, null, r);
        dc.PushClip(new RectangleGeometry(r));
        // Checkerboard of 12-unit cells behind the image; the last row and column are trimmed to
        // the image edge.
        for (double y = r.Y; y < r.Bottom; y += 12)
            for (double x = r.X; x < r.Right; x += 12)
                if (((int)((x - r.X) / 12) + (int)((y - r.Y) / 12)) % 2 == 0)
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(228, 228, 228)), null, new(x, y, Math.Min(12, r.Right - x), Math.Min(12, r.Bottom - y)));
        dc.PushTransform(new TranslateTransform(r.X, r.Y));
        dc.PushTransform(new ScaleTransform(Zoom, Zoom));
        WindowsRenderer.Draw(dc, Document, _bitmap, false, Draft);
        // Three pops undo the scale, the translate and the image clip pushed above.
        dc.Pop(); dc.Pop(); dc.Pop();
        if (Selected is { } id)
        {
            var source = Document.Objects.FirstOrDefault(x => x.Id == id);
            if (source is not null)
            {
            // While a selected object is dragged its live draft is outlined so the box follows the
            // pointer.
            var target = Draft?.Id == id ? Draft : source;
            var box = WindowsRenderer.Bounds(target!).Corners.Select(View).ToArray();
            var pen = new Pen(Brushes.Cyan, 1) { DashStyle = new DashStyle(new[] { 5.0, 3 }, 0) };
            dc.DrawGeometry(null, pen, WindowsRenderer.Polygon(box.Select(p => new PointD(p.X, p.Y)).ToArray()));
            foreach (var h in WindowsRenderer.Handles(target!))
            {
                var p = View(h);
                dc.DrawEllipse(Brushes.Cyan, new Pen(Brushes.White, 2), p, 5, 5);
            }
            }
        }
        if (CropRect is { } c)
        {
            var top = CropView(new(c.X, c.Y));
            var bottom = CropView(new(c.X + c.Width, c.Y + c.Height));
            var crop = new Rect(top, bottom);
            dc.PushClip(new RectangleGeometry(r));
            var dim = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0));
            dc.DrawRectangle(dim, null, new(r.X, r.Y, r.Width, Math.Max(0, crop.Y - r.Y)));
            dc.DrawRectangle(dim, null, new(r.X, crop.Bottom, r.Width, Math.Max(0, r.Bottom - crop.Bottom)));
            dc.DrawRectangle(dim, null, new(r.X, crop.Y, Math.Max(0, crop.X - r.X), crop.Height));
            dc.DrawRectangle(dim, null, new(crop.Right, crop.Y, Math.Max(0, r.Right - crop.Right), crop.Height));
            dc.DrawRectangle(null, new(Brushes.White, 1.5), crop);
            for (int i = 1; i < 3; i++)
            {
                var line = new Pen(new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), 1);
                dc.DrawLine(line, new(crop.X + crop.Width * i / 3, crop.Y), new(crop.X + crop.Width * i / 3, crop.Bottom));
                dc.DrawLine(line, new(crop.X, crop.Y + crop.Height * i / 3), new(crop.Right, crop.Y + crop.Height * i / 3));
            }
            foreach (var h in CropHandles(c))
            {
                var p = CropView(h);
                dc.DrawRectangle(Brushes.White, new(Brushes.Black, 1), new(p.X - 4, p.Y - 4, 8, 8));
            }
            dc.Pop();
        }
    }

    /// <summary>
    /// Handle order is clockwise from top-left: 0 corner, 1 top, 2 corner, 3 right, 4 corner, 5
    /// bottom, 6 corner, 7 left; ResizeCrop relies on this numbering.
    /// </summary>
    private static PointD[] CropHandles(RectD r) => new PointD[]
    {
        new(r.X, r.Y), new(r.X + r.Width / 2, r.Y), new(r.X + r.Width, r.Y),
        new(r.X + r.Width, r.Y + r.Height / 2), new(r.X + r.Width, r.Y + r.Height),
        new(r.X + r.Width / 2, r.Y + r.Height), new(r.X, r.Y + r.Height), new(r.X, r.Y + r.Height / 2)
    };
    private int? FindCropHandle(Point p)
    {
        if (CropRect is not { } r) return null;
        var hs = CropHandles(r);
        for (int i = 0; i < hs.Length; i++)
            if ((CropView(hs[i]) - p).Length <= 10) return i;
        return null;
    }

    private int? FindHandle(Annotation o, Point p)
    {
        var hs = WindowsRenderer.Handles(o);
        for (int i = 0; i < hs.Length; i++)
            if ((View(hs[i]) - p).Length <= 12) return i;
        return null;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (Document is null || e.ChangedButton != MouseButton.Left) return;
        Focus();
        var p = e.GetPosition(this);
        if (!ImageRect.Contains(p)) return;
        _viewStart = p;
        _sourceStart = SourcePoint(p);
        _dragging = true;
        CaptureMouse();
        // Holding Space turns any left drag into panning, whatever the tool.
        if (Keyboard.IsKeyDown(Key.Space))
        {
            _pan = true;
            _panStart = p;
            Cursor = Cursors.Hand;
            return;
        }
        if (Tool == ToolKind.Crop && CropRect is { } c)
        {
            _cropStart = c;
            _cropHandle = FindCropHandle(p);
            _cropMove = !_cropHandle.HasValue && new Rect(
                CropView(new(c.X, c.Y)), CropView(new(c.X + c.Width, c.Y + c.Height))).Contains(p);
            // Pressing outside the box and its handles starts a new box from a 1 by 1 seed at the
            // press point.
            if (!_cropMove && !_cropHandle.HasValue)
            {
                var o = OutputPoint(p);
                CropRect = new RectD(o.X, o.Y, 1, 1);
                _cropStart = CropRect.Value;
            }
            return;
        }
        var selected = Selected is { } id ? Document.Objects.FirstOrDefault(o => o.Id == id) : null;
        _handle = selected is null ? null : FindHandle(selected, p);
        // Handles of the current selection win first; otherwise objects are hit-tested topmost
        // first by walking the list in reverse.
        var hit = _handle.HasValue ? selected : Document.Objects.AsEnumerable().Reverse()
            .FirstOrDefault(o => WindowsRenderer.Hit(o, _sourceStart, Document, Zoom));
        if (hit is not null)
        {
            Selected = hit.Id;
            SelectionChanged?.Invoke(Selected);
            _original = hit;
            // The draft is a deep copy so moving it never mutates the object still held by the
            // committed document.
            Draft = Clone(hit);
            InvalidateVisual();
            return;
        }
        Selected = null;
        SelectionChanged?.Invoke(null);
        _original = null;
        if (Tool == ToolKind.Text)
        {
            EditText?.Invoke(null, _sourceStart);
            _dragging = false;
            ReleaseMouseCapture();
            return;
        }
        if (Tool == ToolKind.Select) return;
        // Both points start at the press point; dragging then replaces the last point or appends
        // points for pen and callout.
        Draft = new Annotation { Tool = Tool, Points = [_sourceStart, _sourceStart], Style = Clone(CurrentStyle) };
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging || Document is null) return;
        var p = e.GetPosition(this);
        if (_pan)
        {
            Pan?.Invoke(p.X - _panStart.X, p.Y - _panStart.Y);
            _panStart = p;
            return;
        }
        // The pattern only checks that a crop box exists; its value is not used.
        if (Tool == ToolKind.Crop && CropRect is { } ignored)
        {
            var point = OutputPoint(p);
            if (_cropHandle is { } handle)
            {
                CropRect = ResizeCrop(_cropStart, handle, point);
            }
            else if (_cropMove)
            {
                // Crop move measures the delta from the press point, not the previous move, so
                // rounding never accumulates; the clamp keeps the whole box inside the output,
                // e.g. a 200-wide box in an 800-wide output has X limited to 0..600.
                var delta = point - OutputPoint(_viewStart);
                CropRect = new RectD(
                    Math.Clamp(Math.Round(_cropStart.X + delta.X), 0, Document.OutputWidth - _cropStart.Width),
                    Math.Clamp(Math.Round(_cropStart.Y + delta.Y), 0, Document.OutputHeight - _cropStart.Height),
                    _cropStart.Width, _cropStart.Height);
            }
            else
            {
                CropRect = DrawCrop(OutputPoint(_viewStart), point);
            }
            CropChanged?.Invoke(CropRect);
            InvalidateVisual();
            return;
        }
        if (Draft is null) return;
        var b = SourcePoint(p);
        if (_original is not null)
        {
            // Every move restarts from the untouched original, so each frame applies the full drag
            // from the press point once instead of compounding small steps.
            Draft = Clone(_original);
            if (_handle is { } h)
            {
                if (Draft.Tool == ToolKind.Text) Draft = TextLayout.Resize(Draft, h, b);
                else if (Draft.Tool is ToolKind.Arrow or ToolKind.Line)
                    Draft.Points[h == 0 ? 0 : ^1] = b;
                else
                {
                    // Preserve complex shapes by mapping every vertex through the
                    // opposite-corner-to-pointer deformation, not by flattening to a rectangle.
                    var before = _original.Bounds;
                    // Handle 0 drags from the opposite corner (index 2) and any other handle drags
                    // from corner 0; the pivot stays fixed while the pointer defines the new box.
                    var pivot = before.Corners[h == 0 ? 2 : 0];
                    var box = new RectD(pivot, b);
                    // A floor of 0.0001 avoids dividing by zero for a flat shape such as a
                    // horizontal stroke, whose height is zero; it then keeps its single coordinate
                    // instead of producing NaN.
                    double oldWidth = Math.Max(0.0001, before.Width);
                    double oldHeight = Math.Max(0.0001, before.Height);
                    Draft.Points = Draft.Points.Select(pt => new PointD(
                        box.X + (pt.X - before.X) * box.Width / oldWidth,
                        box.Y + (pt.Y - before.Y) * box.Height / oldHeight)).ToList();
                }
            }
            else Draft.Move(b - _sourceStart);
        }
        else if (Draft.Tool is ToolKind.Pen or ToolKind.Callout) Draft.Points.Add(b);
        else Draft.Points[^1] = b;
        InvalidateVisual();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging || Document is null) return;
        _dragging = false;
        ReleaseMouseCapture();
        Cursor = Cursors.Cross;
        // Ending a pan leaves selection and drafts untouched.
        if (_pan) { _pan = false; return; }
        if (Tool == ToolKind.Crop)
        {
            _cropHandle = null;
            _cropMove = false;
            return;
        }
        if (Draft is not null)
        {
        var dragDistance = (_viewStart - e.GetPosition(this)).Length;
        // Edits of an existing object need only one view pixel of movement; new arrows and strokes
        // need 8 view pixels of drawn length, measured in output space times Zoom, so the
        // threshold does not change with zoom; other new shapes need 2 pixels of pointer travel.
        bool hasPrecision = _original is not null ? dragDistance >= 1
            : Draft.Tool == ToolKind.Arrow ? Document.OutputPoint(Draft.Points[0]).DistanceTo(Document.OutputPoint(Draft.Points[^1])) * Zoom >= 8
            : Draft.Tool is ToolKind.Pen or ToolKind.Callout ? Draft.Points.Count > 2 && PathLength(Draft, Document) * Zoom >= 8
            : dragDistance >= 2;
        if (!hasPrecision)
        {
            // A click without movement on a text object opens it for editing instead of committing
            // an edit.
            if (_original?.Tool == ToolKind.Text && !_handle.HasValue)
            {
                EditText?.Invoke(_original.Id, _sourceStart);
                Draft = null;
                _original = null;
                InvalidateVisual();
                return;
            }
        }
        // Too-short gestures fall through and simply discard the draft, so a stray click never
        // adds a tiny annotation to the document.
        if (hasPrecision)
        {
            var updated = Document.Clone();
            var old = _original;
            if (old is not null)
            {
                // If the object was removed while dragging, the index is negative and the edit is
                // still committed unchanged rather than re-adding it.
                int index = updated.Objects.FindIndex(o => o.Id == old.Id);
                if (index >= 0) updated.Objects[index] = Draft;
            }
            else updated.Objects.Add(Draft);
            Commit?.Invoke(_original is null ? "新增標註" : "調整標註", updated);
            Selected = Draft.Id;
            SelectionChanged?.Invoke(Selected);
        }
        }
        Draft = null;
        _original = null;
        _handle = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Both corners are rounded and clamped into the output, then the size is raised to the minimum
    /// but never past the far edge.
    /// </summary>
    private RectD DrawCrop(PointD a, PointD b)
    {
        var d = Document!;
        a = new(Math.Clamp(Math.Round(a.X), 0, d.OutputWidth), Math.Clamp(Math.Round(a.Y), 0, d.OutputHeight));
        b = new(Math.Clamp(Math.Round(b.X), 0, d.OutputWidth), Math.Clamp(Math.Round(b.Y), 0, d.OutputHeight));
        var r = new RectD(a, b);
        var min = CropMinimum();
        return new RectD(r.X, r.Y, Math.Min(d.OutputWidth - r.X, Math.Max(min.X, r.Width)), Math.Min(d.OutputHeight - r.Y, Math.Max(min.Y, r.Height)));
    }

    /// <summary>
    /// Each edge moves only for handles on its side and stops at the opposite edge less the
    /// minimum, so the box cannot invert.
    /// </summary>
    private RectD ResizeCrop(RectD r, int h, PointD q)
    {
        var d = Document!;
        var min = CropMinimum();
        double left = r.X, right = r.X + r.Width, top = r.Y, bottom = r.Y + r.Height;
        if (h is 0 or 6 or 7) left = Math.Min(right - min.X, Math.Max(0, Math.Round(q.X)));
        if (h is 2 or 3 or 4) right = Math.Max(left + min.X, Math.Min(d.OutputWidth, Math.Round(q.X)));
        if (h is 0 or 1 or 2) top = Math.Min(bottom - min.Y, Math.Max(0, Math.Round(q.Y)));
        if (h is 4 or 5 or 6) bottom = Math.Max(top + min.Y, Math.Min(d.OutputHeight, Math.Round(q.Y)));
        return new RectD(left, top, right - left, bottom - top);
    }

    private static double PathLength(Annotation o, RalberelDocument d)
    {
        double total = 0;
        for (int i = 1; i < o.Points.Count; i++) total += d.OutputPoint(o.Points[i - 1]).DistanceTo(d.OutputPoint(o.Points[i]));
        return total;
    }
    /// <summary>
    /// A JSON round trip yields a deep copy, so point lists are not shared with the original.
    /// </summary>
    private static Annotation Clone(Annotation a) => System.Text.Json.JsonSerializer.Deserialize<Annotation>(System.Text.Json.JsonSerializer.Serialize(a))!;
    /// <summary>
    /// A fresh style per annotation, so later changes to CurrentStyle do not alter drawn shapes.
    /// </summary>
    private static AnnotationStyle Clone(AnnotationStyle s) => new()
    {
        Color = s.Color,
        Width = s.Width,
        FontSize = s.FontSize,
        Filled = s.Filled
    };
}
