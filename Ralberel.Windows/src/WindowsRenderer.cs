/*
 * Decodes image bytes into a size-checked, sRGB-converted, premultiplied bitmap, and draws a
 * RalberelDocument's annotations over that bitmap with WPF. Render validates the document, decodes
 * the source, checks that its size matches the document, draws through Draw into a DrawingVisual,
 * and encodes the result as PNG or JPEG. Draw builds one matrix from OutputPoint, so the image and
 * every mark are laid out in source coordinates. ArrowPoints supplies the arrow polygon to Bounds,
 * Hit and DrawAnnotation, so the arrow's selection area and extent follow its drawn shape.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralberel.Core;

namespace Ralberel.Windows;

public static class WindowsRenderer
{
    /// <summary>
    /// OnLoad caching reads the pixels before the using stream is disposed. The long cast keeps the
    /// area from overflowing int: 50000 × 50000 is 2.5e9, which is past int.MaxValue.
    /// </summary>
    public static BitmapSource Decode(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (frame.PixelWidth < 1 || frame.PixelHeight < 1 ||
            frame.PixelWidth > RalberelDocument.MaximumSide || frame.PixelHeight > RalberelDocument.MaximumSide ||
            (long)frame.PixelWidth * frame.PixelHeight > RalberelDocument.MaximumPixels)
            throw new InvalidDataException("圖片尺寸超出上限。");
        BitmapSource source = frame;
        var profiles = frame.ColorContexts;
        // Only the first embedded profile is used. The target is the sRGB context built from
        // Bgra32. A conversion failure is rethrown as InvalidDataException with the cause kept as
        // the inner exception. A frame without a profile passes through unchanged.
        if (profiles is { Count: > 0 })
        {
            try
            {
                var sRgb = new ColorContext(PixelFormats.Bgra32);
                source = new ColorConvertedBitmap(frame, profiles[0], sRgb, PixelFormats.Bgra32);
            }
            catch (Exception ex) when (ex is NotSupportedException or ArgumentException or FileFormatException or System.Runtime.InteropServices.COMException)
            {
                throw new InvalidDataException("圖片色彩描述檔無法轉換為 sRGB；原圖片未修改。", ex);
            }
        }
        var decoded = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        // Freezing makes the bitmap immutable, so it can be shared across threads and drawn
        // repeatedly.
        decoded.Freeze();
        return decoded;
    }
    /// <summary>
    /// Re-encodes the decoded, profile-converted pixels as PNG. It also reports the dimensions that
    /// passed Decode's limits, for the caller to store.
    /// </summary>
    public static byte[] Normalize(byte[] data, out int width, out int height)
    {
        var source = Decode(data);
        width = source.PixelWidth; height = source.PixelHeight;
        var pb = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0); pb.Freeze();
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(pb));
        using var output = new MemoryStream(); encoder.Save(output); return output.ToArray();
    }
    /// <summary>
    /// Each channel is expected in 0..1, is scaled by 255 and is rounded. For example, 0.5 gives
    /// 127.5, which Math.Round's round-to-even turns into 128.
    /// </summary>
    public static System.Windows.Media.Color ColorOf(RgbaColor c) => System.Windows.Media.Color.FromArgb((byte)Math.Round(c.A * 255), (byte)Math.Round(c.R * 255), (byte)Math.Round(c.G * 255), (byte)Math.Round(c.B * 255));
    public static Point PointOf(PointD p) => new(p.X, p.Y); public static Rect RectOf(RectD r) => new(r.X, r.Y, r.Width, r.Height);
    /// <summary>
    /// Returns a seven-point outline that tapers from a thin tail to a barbed head. With points
    /// (0,0)→(100,0) and width 6: head is min(6, 16.7) = 6, tail 0.48, shoulder 3.9, and hl is
    /// min(38, max(18, 25.2)) = 25.2. The result is (0,0.48), (74.8,3.9), (74.8,10.8), (100,0),
    /// (74.8,−10.8), (74.8,−3.9), (0,−0.48). Fewer than two points, or coinciding endpoints, give
    /// an empty array.
    /// </summary>
    public static PointD[] ArrowPoints(Annotation o)
    {
        if (o.Points.Count < 2) return [];
        var a = o.Points[0]; var b = o.Points[^1]; var dx = b.X - a.X; var dy = b.Y - a.Y; var length = Math.Sqrt(dx*dx+dy*dy); var width = o.Style.Width;
        if (length <= 0) return [];
        var head = Math.Min(width, length / 6); var tail = head * 0.08; var shoulder = head * 0.65;
        var ux = dx / length; var uy = dy / length; var hl = Math.Min(length * 0.38, Math.Max(18, head * 4.2));
        return [new PointD(a.X - uy * tail, a.Y + ux * tail), new PointD(b.X - ux * hl - uy * shoulder, b.Y - uy * hl + ux * shoulder), new PointD(b.X - ux * hl - uy * head * 1.8, b.Y - uy * hl + ux * head * 1.8), b, new PointD(b.X - ux * hl + uy * head * 1.8, b.Y - uy * hl - ux * head * 1.8), new PointD(b.X - ux * hl + uy * shoulder, b.Y - uy * hl - ux * shoulder), new PointD(a.X + uy * tail, a.Y - ux * tail)];
    }
    /// <summary>
    /// Arrows use their polygon extent, because the head is wider than the line between the
    /// endpoints. A zero-length arrow falls through to the stored Bounds.
    /// </summary>
    public static RectD Bounds(Annotation o)
    {
        if (o.Tool == ToolKind.Arrow)
        {
            var p = ArrowPoints(o);
            if (p.Length > 0)
                return new RectD(p.Min(x => x.X), p.Min(x => x.Y), p.Max(x => x.X) - p.Min(x => x.X), p.Max(x => x.Y) - p.Min(x => x.Y));
        }
        // Text without a TextBox is measured on one unbounded line. It is at least 1 unit wide and
        // 1.2 × font size tall, so empty text still has a box.
        if (o.Tool == ToolKind.Text && o.TextBox is null && o.Points.Count > 0)
        {
            var brush = TextLayout.BrushOf(o.Style.FontSize, o.Style.Color); var fs = TextLayout.Make(o.Text, brush, o.Style.FontSize, double.PositiveInfinity);
            return new RectD(o.Points[0].X, o.Points[0].Y, Math.Max(1, fs.Width), Math.Max(o.Style.FontSize * 1.2, fs.Height));
        }
        return o.Bounds;
    }
    /// <summary>
    /// Grows the canvas to hold the annotation as it is drawn.
    /// </summary>
    public static void ExpandCanvas(RalberelDocument document, Annotation o) => CanvasExpansion.Expand(document, o, Bounds(o));
    /// <summary>
    /// Stamps get no handles. Lines and arrows get their endpoints. Text gets all four box corners.
    /// Other shapes get corners 0 and 2 of Bounds.
    /// </summary>
    public static PointD[] Handles(Annotation o)
    {
        if (o.Tool == ToolKind.Stamp) return [];
        if (o.Tool is ToolKind.Arrow or ToolKind.Line) return o.Points.Count >= 2 ? [o.Points[0], o.Points[^1]] : [];
        var b = Bounds(o); return o.Tool == ToolKind.Text ? b.Corners : [b.Corners[0], b.Corners[2]];
    }
    /// <summary>
    /// Everything is compared in output space. The tolerance of 10 / zoom output units stays
    /// constant in screen terms: at zoom 2 it is 5 units. Stamps are never hit.
    /// </summary>
    public static bool Hit(Annotation o, PointD source, RalberelDocument document, double zoom)
    {
        if (o.Tool == ToolKind.Stamp) return false;
        var p = document.OutputPoint(source); var tolerance = 10 / zoom;
        if (o.Tool is ToolKind.Arrow or ToolKind.Pen or ToolKind.Highlight or ToolKind.Line)
        {
            // Arrows are tested against their outline edges rather than the axis. A one-point
            // stroke has no segments and returns false.
            PointD[] points = o.Tool == ToolKind.Arrow ? ArrowPoints(o) : [.. o.Points];
            for (int i = 1; i < points.Length; i++)
            {
                var a = document.OutputPoint(points[i-1]); var b = document.OutputPoint(points[i]);
                var dx = b.X-a.X; var dy = b.Y-a.Y; var l2 = dx*dx+dy*dy;
                // Projects p onto the segment and clamps it to the ends. For segment (0,0)–(10,0)
                // and p = (15,3), t = 150/100 = 1.5, which clamps to 1. The nearest point is
                // (10,0) at distance 5.83.
                var t = l2 == 0 ? 0 : Math.Clamp(((p.X-a.X)*dx+(p.Y-a.Y)*dy)/l2, 0, 1);
                // Highlight strokes get four times the width allowance, which matches their
                // four-times-wider pen in DrawAnnotation.
                if (p.DistanceTo(new PointD(a.X+dx*t,a.Y+dy*t)) <= tolerance + o.Style.Width*(o.Tool == ToolKind.Highlight ? 4 : 1)) return true;
            }
            return false;
        }
        // Takes the axis-aligned extent of the mapped corners, so the box stays upright whatever
        // the mapping does to the corners.
        var corners = Bounds(o).Corners.Select(document.OutputPoint).ToArray();
        var box = new RectD(corners.Min(v=>v.X), corners.Min(v=>v.Y), corners.Max(v=>v.X)-corners.Min(v=>v.X), corners.Max(v=>v.Y)-corners.Min(v=>v.Y));
        if (o.Tool is ToolKind.Text or ToolKind.Pixelate || o.Style.Filled) return box.Contains(p, tolerance);
        if (o.Tool == ToolKind.Ellipse)
        {
            var rx = Math.Max(1, box.Width / 2); var ry = Math.Max(1, box.Height / 2);
            // Evaluates the normalized ellipse equation, which is 1 on the outline. With rx = ry =
            // 50 and tolerance 5, the band is 0.2, so values between 0.8 and 1.2 count as a hit.
            return Math.Abs(Math.Pow((p.X-box.X-rx)/rx,2)+Math.Pow((p.Y-box.Y-ry)/ry,2)-1) < Math.Max(tolerance/rx,tolerance/ry)*2;
        }
        if (!box.Contains(p, tolerance)) return false;
        // Unfilled shapes are hit only in a ring. The inner rectangle is inset by tolerance plus
        // stroke width, so clicks deep inside the shape pass through to what lies below.
        var ink = new RectD(box.X+tolerance+o.Style.Width, box.Y+tolerance+o.Style.Width, Math.Max(0,box.Width-2*(tolerance+o.Style.Width)), Math.Max(0,box.Height-2*(tolerance+o.Style.Width)));
        return !ink.Contains(p, 0);
    }
    public static byte[] Render(RalberelDocument document, byte[] source, bool jpeg = false, Annotation? draft = null)
    {
        document.Validate();
        // The document's coordinates assume these exact source dimensions, so a mismatched image
        // is rejected before anything is drawn.
        var image = Decode(source); if (image.PixelWidth != document.SourceWidth || image.PixelHeight != document.SourceHeight) throw new InvalidDataException("原圖與專案尺寸不符。");
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) Draw(dc, document, image, jpeg, draft);
        // At 96 DPI, one drawing unit is one output pixel.
        var rtb = new RenderTargetBitmap(document.OutputWidth, document.OutputHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        // JpegQuality is read as 0..1. For example, 0.85 gives 85, and the result is clamped to
        // the encoder's 1..100 range.
        BitmapEncoder encoder = jpeg ? new JpegBitmapEncoder { QualityLevel = (int)Math.Clamp(Math.Round(document.JpegQuality * 100), 1, 100) } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var output = new MemoryStream(); encoder.Save(output); return output.ToArray();
    }
    public static void Draw(DrawingContext dc, RalberelDocument d, BitmapSource source, bool jpeg = false, Annotation? draft = null)
    {
        // Three pushes match the pops below. The ImageClip push is popped on its own before the
        // marks are drawn; the transform and this output clip are popped last.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, d.OutputWidth, d.OutputHeight)));
        if (jpeg)
            dc.DrawRectangle(new SolidColorBrush(ColorOf(d.JpegBackground)), null, new Rect(0, 0, d.OutputWidth, d.OutputHeight));
        var origin = d.OutputPoint(new PointD(0, 0)); var unitX = d.OutputPoint(new PointD(1, 0)); var unitY = d.OutputPoint(new PointD(0, 1));
        dc.PushTransform(new MatrixTransform(unitX.X - origin.X, unitX.Y - origin.Y, unitY.X - origin.X, unitY.Y - origin.Y, origin.X, origin.Y));
        // Once the canvas has grown, only ImageClip of the picture shows, so pixels cropped away
        // earlier stay hidden; the marks are not clipped.
        if (d.ImageClip is { } clip) dc.PushClip(new RectangleGeometry(RectOf(clip)));
        dc.DrawImage(source, new Rect(0, 0, d.SourceWidth, d.SourceHeight));
        // Pixelate regions sample the untouched source, so they never pick up other marks or each
        // other. A draft with the same Id replaces its stored version, so an edit in progress is
        // not drawn twice.
        foreach (var o in d.Objects.Where(o => o.Tool == ToolKind.Pixelate && o.Id != draft?.Id)) DrawPixelate(dc, source, o);
        if (draft?.Tool == ToolKind.Pixelate) DrawPixelate(dc, source, draft);
        if (d.ImageClip is not null) dc.Pop();
        foreach (var o in d.Objects.Where(o => o.Tool != ToolKind.Pixelate && o.Id != draft?.Id)) DrawAnnotation(dc, o);
        if (draft is not null && draft.Tool != ToolKind.Pixelate) DrawAnnotation(dc, draft);
        dc.Pop(); dc.Pop();
    }
    /// <summary>
    /// Clips the region to the image and widens it to whole pixels. Each cell then takes the colour
    /// of the pixel at its centre, clamped to the crop edge. A stroke width of 3 gives 6-pixel
    /// cells sampled 3 pixels in, and widths under 2 fall back to the 4-pixel minimum.
    /// </summary>
    private static void DrawPixelate(DrawingContext dc, BitmapSource baseImage, Annotation o)
    {
        var rect = o.Bounds.Intersection(new RectD(0, 0, baseImage.PixelWidth, baseImage.PixelHeight));
        int x = (int)Math.Floor(rect.X), y = (int)Math.Floor(rect.Y);
        int w = Math.Min(baseImage.PixelWidth - x, (int)Math.Ceiling(rect.X + rect.Width) - x), h = Math.Min(baseImage.PixelHeight - y, (int)Math.Ceiling(rect.Y + rect.Height) - y);
        if (w <= 0 || h <= 0) return;
        var crop = new FormatConvertedBitmap(new CroppedBitmap(baseImage, new Int32Rect(x, y, w, h)), PixelFormats.Bgra32, null, 0);
        var px = new byte[w * h * 4]; crop.CopyPixels(px, w * 4, 0);
        int cell = (int)Math.Max(4, Math.Round(o.Style.Width * 2));
        for (int sy = 0; sy < h; sy += cell) for (int sx = 0; sx < w; sx += cell)
        {
            var sample = ((Math.Min(h - 1, sy + cell / 2) * w) + Math.Min(w - 1, sx + cell / 2)) * 4;
            for (int yy = sy; yy < Math.Min(h, sy + cell); yy++) for (int xx = sx; xx < Math.Min(w, sx + cell); xx++) Buffer.BlockCopy(px, sample, px, (yy * w + xx) * 4, 4);
        }
        var output = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4); output.Freeze();
        dc.DrawImage(output, new Rect(x, y, w, h));
    }
    /// <summary>
    /// A filled shape gets the brush and no pen. An unfilled shape gets only the round-capped pen.
    /// </summary>
    public static void DrawAnnotation(DrawingContext dc, Annotation o)
    {
        if (o.Points.Count == 0) return;
        var p = o.Points[0]; var r = RectOf(o.Bounds); var brush = new SolidColorBrush(ColorOf(o.Style.Color));
        var pen = new Pen(brush, o.Style.Width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        switch (o.Tool)
        {
            case ToolKind.Arrow:
                var pts = ArrowPoints(o);
                if (pts.Length >= 3)
                {
                    var g = Polygon(pts);
                    dc.DrawGeometry(brush, null, g);
                }
                break;
            case ToolKind.Rectangle: dc.DrawRectangle(o.Style.Filled ? brush : null, o.Style.Filled ? null : pen, r); break;
            // The corner radius is a quarter of the side, up to 20 units.
            case ToolKind.RoundedRectangle: dc.DrawRoundedRectangle(o.Style.Filled ? brush : null, o.Style.Filled ? null : pen, r, Math.Min(20, r.Width/4), Math.Min(20, r.Height/4)); break;
            case ToolKind.Ellipse: dc.DrawEllipse(o.Style.Filled ? brush : null, o.Style.Filled ? null : pen, new Point(r.X + r.Width/2, r.Y + r.Height/2), r.Width/2, r.Height/2); break;
            case ToolKind.Line: case ToolKind.Pen: case ToolKind.Highlight:
                if (o.Points.Count >= 2)
                {
                    // A highlight replaces the colour's alpha with 0.28, four-times width and flat
                    // caps, so overlapping passes stay translucent.
                    if (o.Tool == ToolKind.Highlight) pen = new Pen(new SolidColorBrush(ColorOf(o.Style.Color).WithAlpha(0.28)), o.Style.Width * 4)
                    { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat, LineJoin = PenLineJoin.Round };
                    var g = new StreamGeometry();
                    using (var ctx = g.Open())
                    {
                        ctx.BeginFigure(PointOf(p), false, false);
                        if (o.Tool == ToolKind.Line) foreach (var q in o.Points.Skip(1)) ctx.LineTo(PointOf(q), true, false);
                        else
                        {
                            // Freehand strokes are smoothed with curves that end at each segment's
                            // midpoint, using the previous point as both control points. The final
                            // LineTo reaches the true last point.
                            for (int i = 1; i < o.Points.Count; i++)
                            {
                                var prev = o.Points[i-1]; var next = o.Points[i];
                                var mid = new PointD((prev.X+next.X)/2, (prev.Y+next.Y)/2);
                                ctx.BezierTo(PointOf(prev), PointOf(prev), PointOf(mid), true, false);
                            }
                            ctx.LineTo(PointOf(o.Points[^1]), true, false);
                        }
                    }
                    dc.DrawGeometry(null, pen, g);
                }
                break;
            case ToolKind.Text: TextLayout.Draw(dc, o); break;
            case ToolKind.Stamp:
                // Draws a disc of diameter 1.8 × font size with a small triangular tail below it.
                // The stamp label is centred in white, and the note is drawn at 0.7 size, 8 units
                // to the right.
                double size=o.Style.FontSize*1.8;
                dc.DrawGeometry(brush,null,Polygon([new PointD(p.X+size*.4,p.Y+size*.8) ,new PointD(p.X+size*.25,p.Y+size*1.4),new PointD(p.X+size*.75,p.Y+size*.8)]));
                dc.DrawEllipse(brush,null,new Point(p.X+size/2,p.Y+size/2),size/2,size/2);
                var ft=TextLayout.Make(o.Stamp,TextLayout.BrushOf(o.Style.FontSize,RgbaColor.White),o.Style.FontSize,double.PositiveInfinity);
                dc.DrawText(ft,new Point(p.X+(size-ft.Width)/2,p.Y+(size-ft.Height)/2));
                var note=TextLayout.Make(o.Text,TextLayout.BrushOf(o.Style.FontSize*.7,o.Style.Color),o.Style.FontSize*.7,double.PositiveInfinity);
                dc.DrawText(note,new Point(p.X+size+8,p.Y+size*.5-o.Style.FontSize*.5));
                break;
        }
    }
    /// <summary>
    /// Discards the colour's own alpha instead of scaling it.
    /// </summary>
    private static Color WithAlpha(this Color c, double a) => Color.FromArgb((byte)Math.Round(a*255), c.R,c.G,c.B);
    /// <summary>
    /// Builds a closed, filled figure starting from points[0], so the array must not be empty. The
    /// geometry is frozen because it is not changed after creation.
    /// </summary>
    public static Geometry Polygon(PointD[] points)
    {
        var g = new StreamGeometry(); using (var ctx = g.Open()) { ctx.BeginFigure(PointOf(points[0]), true, true); foreach (var p in points.Skip(1)) ctx.LineTo(PointOf(p), true, false); }
        g.Freeze(); return g;
    }
}
