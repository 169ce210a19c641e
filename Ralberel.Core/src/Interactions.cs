/*
 * Editor interaction rules that sit between input and the document model. Clipboard data passes
 * through the document JSON reader so pasted annotations get the same validation as loaded files.
 * Canvas expansion, preview and crop selection work in output coordinates derived from the
 * document. Undo history keeps serialized snapshots, so each commit compares, stores and trims by
 * JSON byte size.
 */
using System.IO;
namespace Ralberel.Core;
/// <summary>
/// The clipboard payload is a two-key JSON object, version plus annotation, capped at MaximumBytes
/// when both encoding and decoding.
/// </summary>
public static class AnnotationClipboardCodec {
    public const string Format = "app.ralberel.annotation";
    public const int MaximumBytes = 16 * 1024 * 1024;
    public static byte[] Encode(Annotation annotation) {
        // A throwaway 1×1 document lets Validate check the annotation before anything is
        // serialized.
        var document = new RalberelDocument("Clipboard", 1, 1) { Objects = [annotation] };
        document.Validate();
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new { version = 1, annotation }, RalberelJson.Options);
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("標註剪貼簿過大。");
        return bytes;
    }
    public static Annotation Decode(byte[] data) {
        // Empty or oversized data is rejected before parsing begins.
        if (data.Length is 0 or > MaximumBytes) throw new InvalidDataException("無效的標註剪貼簿大小。");
        var root = System.Text.Json.Nodes.JsonNode.Parse(data) as System.Text.Json.Nodes.JsonObject
            ?? throw new InvalidDataException("無效的標註剪貼簿。");
        // Exactly two root keys are required, so any extra property is rejected along with a wrong
        // version.
        if (root.Count != 2 || root["version"]?.GetValue<int>() != 1 || root["annotation"] is not System.Text.Json.Nodes.JsonObject annotation)
            throw new InvalidDataException("不支援的標註剪貼簿版本。");
        // The annotation is placed inside a fresh document's JSON so RalberelJson.ReadDocument
        // applies its full document validation to pasted data.
        var document = System.Text.Json.Nodes.JsonNode.Parse(RalberelJson.WriteDocument(new RalberelDocument("Clipboard", 1, 1)))!;
        // DeepClone is needed because a System.Text.Json node can belong to only one parent, and
        // this one is still attached to root.
        document["objects"] = new System.Text.Json.Nodes.JsonArray(annotation.DeepClone());
        return RalberelJson.ReadDocument(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(document)).Objects[0];
    }
    public static Annotation Duplicate(Annotation annotation, double offset) {
        // The encode/decode round trip makes an independent copy; the new Id keeps it distinct,
        // and moving by (offset, offset) shifts it diagonally.
        var copy = Decode(Encode(annotation)); copy.Id = Guid.NewGuid(); copy.Move(new(offset, offset)); return copy;
    }
}
/// <summary>
/// Tracks how many pastes were committed for one document and clipboard sequence, so repeated
/// pastes cascade instead of stacking.
/// </summary>
public sealed class AnnotationPasteSequence {
    Guid? document; uint? clipboard; int count;
    public double NextOffset(Guid documentId, uint clipboardSequence) {
        // A change of document or clipboard sequence restarts the cascade.
        if (document != documentId || clipboard != clipboardSequence) { document = documentId; clipboard = clipboardSequence; count = 0; }
        // The offset grows only after Committed: 20, then 40, then 60, and calling NextOffset
        // twice without a commit returns the same value.
        return 20 * (count + 1);
    }
    public void Committed() => count++;
    public void Reset() { document = null; clipboard = null; count = 0; }
}
public static class TextClickInteraction {
    public static bool ShouldEdit(bool wasSelected, bool isText, bool isHandle, bool dragged, bool insideBox)
        => wasSelected && isText && !isHandle && !dragged && insideBox;
}
public static class BackgroundDecisions {
    /// <summary>
    /// Returns null when the shortcut is acceptable, otherwise the first rule it breaks, checked in
    /// this order.
    /// </summary>
    public static string? ShortcutError(uint key, uint modifiers, IEnumerable<string> toolLetters) {
        // Rejects bits outside the four known flags, and requires at least one of the two low bits
        // (Ctrl or Alt, per the message).
        if ((modifiers & ~(0x0002u | 0x0001u | 0x0004u | 0x0008u)) != 0 || (modifiers & 0x0003) == 0)
            return "請至少選擇 Ctrl 或 Alt。";
        if ((modifiers & 0x0008) != 0) return "Windows 鍵組合保留給系統。";
        // Keys must be A–Z, 0–9 or the 0x70–0x7B range that the message calls F1–F12.
        if (key is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9') or (>= 0x70 and <= 0x7B)))
            return "只支援英文字母、數字或 F1–F12。";
        if (modifiers == 0x0001 && key == 0x73) return "Alt+F4 是 Windows 關閉視窗快捷鍵。";
        // Ctrl on its own is rejected only with letters; Ctrl with a digit or function key passes.
        if (modifiers == 0x0002 && key is >= 'A' and <= 'Z')
            return "此 Ctrl 組合已用於編輯或檔案操作。";
        if (modifiers == 0x0006 && key is >= 'A' and <= 'Z')
            return "此 Ctrl+Shift 字母組合可能用於常見編輯操作。";
        // Ctrl+Alt with a letter collides with a single-character tool letter, compared
        // case-insensitively; longer entries are ignored.
        if (modifiers == 0x0003 && toolLetters.Any(s => s.Length == 1 && char.ToUpperInvariant(s[0]) == key))
            return "此組合已用於工具切換。";
        return null;
    }
    public static bool ShouldRepairMovedStartup(string? existing, string recorded, bool desired)
        => desired && !string.IsNullOrWhiteSpace(recorded) &&
           string.Equals(existing, recorded, StringComparison.OrdinalIgnoreCase);
}
public static class CanvasExpansion {
    public static bool CanExpand(ToolKind tool) => tool is not (ToolKind.Select or ToolKind.Crop or ToolKind.Pixelate);

    /// <summary>
    /// The endpoint distance is multiplied by zoom, so the 8-unit threshold applies to the
    /// on-screen length.
    /// </summary>
    public static bool CanCreateArrow(Annotation o, RalberelDocument d, double zoom) =>
        o.Points.Count >= 2 && d.OutputPoint(o.Points[0]).DistanceTo(d.OutputPoint(o.Points[^1])) * zoom >= 8;
    /// <summary>
    /// Builds a seven-vertex closed polygon. For width 12 and length 120: head=min(12,20)=12,
    /// tail=0.96, flare=7.8, reach=min(45.6,50.4)=45.6, and the barbs sit 21.6 to either side.
    /// </summary>
    public static PointD[] ArrowPoints(Annotation o) {
        if (o.Points.Count < 2) return [];
        var start = o.Points[0]; var end = o.Points[^1];
        var dx = end.X - start.X; var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        var width = o.Style.Width;
        if (length <= 0) return [];
        var head = Math.Min(width, length / 6);
        var tail = head * 0.08; var flare = head * 0.65;
        // (-uy, ux) is the unit perpendicular used for every sideways offset below.
        var ux = dx / length; var uy = dy / length;
        // Reach is the setback of the barbs from the tip; it is at least 18 but never more than
        // 38% of the shaft.
        var reach = Math.Min(length * 0.38, Math.Max(18, head * 4.2));
        return [
            new(start.X - uy * tail, start.Y + ux * tail),
            new(end.X - ux * reach - uy * flare, end.Y - uy * reach + ux * flare),
            new(end.X - ux * reach - uy * head * 1.8, end.Y - uy * reach + ux * head * 1.8),
            end,
            new(end.X - ux * reach + uy * head * 1.8, end.Y - uy * reach - ux * head * 1.8),
            new(end.X - ux * reach + uy * flare, end.Y - uy * reach - ux * flare),
            new(start.X + uy * tail, start.Y - ux * tail)]; // closed sword: tail, wide barbs, point
    }
    public static void Expand(RalberelDocument d, Annotation o, RectD? renderedBounds = null) {
        // Select, Crop and Pixelate return here, so they never enlarge the canvas.
        if (!CanExpand(o.Tool)) return;
        var areaBounds = renderedBounds ?? o.Bounds;
        // Arrow AABB follows its endpoints but sword barbs extend past them —
        // use the rendered polygon so a barb may cross the canvas edge.
        if (renderedBounds is null && o.Tool == ToolKind.Arrow && ArrowPoints(o) is { Length: > 0 } poly)
            areaBounds = new RectD(poly.Min(p => p.X), poly.Min(p => p.Y),
                poly.Max(p => p.X) - poly.Min(p => p.X), poly.Max(p => p.Y) - poly.Min(p => p.Y));
        // The stroke extends style.Width/2 (2×Width for highlight) beyond its point AABB,
        // have to expand the canvas by that much
        var halfW = o.Tool == ToolKind.Arrow ? 0.0
            : o.Tool == ToolKind.Text ? Math.Max(3.0, o.Style.FontSize * 0.08)
            : o.Tool == ToolKind.Highlight ? o.Style.Width * 2 : o.Style.Width / 2;
        // The smaller output-to-rotated ratio sets the margin. With halfW 3 and scale 2, pad is 4
        // and the bounds grow by 4 on each side.
        var scale = Math.Min(d.OutputWidth / d.RotatedSize.X, d.OutputHeight / d.RotatedSize.Y);
        var pad = halfW + 2 / scale; // 2 points of grid for a bit of margin
        d.ExpandCanvas(new(areaBounds.X - pad, areaBounds.Y - pad,
            areaBounds.Width + pad * 2, areaBounds.Height + pad * 2));
    }
    public static RalberelDocument? Preview(RalberelDocument d, Annotation draft, bool editing, double zoom,
        RectD? renderedBounds = null) {
        // Returns null for an arrow that is still too short, but only while it is being created
        // rather than edited.
        if (!editing && draft.Tool == ToolKind.Arrow && !CanCreateArrow(draft, d, zoom)) return null;
        var p = d.Clone();
        var idx = p.Objects.FindIndex(o => o.Id == draft.Id);
        // A draft with an existing Id replaces that object in place; otherwise it is appended.
        if (idx >= 0) p.Objects[idx] = draft; else p.Objects.Add(draft);
        Expand(p, draft, renderedBounds);
        // A validation failure becomes null, so callers can show no preview instead of handling
        // the exception.
        try { p.Validate(); return p; } catch (InvalidDataException) { return null; }
    }
}
/// <summary>
/// The crop rectangle lives in output units and starts as the full Limit.
/// </summary>
public sealed class CropSelection {
    public RectD Rect { get; private set; }
    public RectD Limit { get; }
    public PointD Minimum { get; }
    public CropSelection(RalberelDocument document) {
        Limit = new RectD(0, 0, document.OutputWidth, document.OutputHeight);
        // The minimum size is one rotated-source unit in output units, rounded up and at least 1;
        // output width 1000 over rotated width 500 gives 2.
        Minimum = new(Math.Max(1, Math.Ceiling(Limit.Width / document.RotatedSize.X)),
            Math.Max(1, Math.Ceiling(Limit.Height / document.RotatedSize.Y)));
        Rect = Limit;
    }

    public PointD[] Handles {
        get {
            var r = Rect; var mx = r.X + r.Width / 2; var my = r.Y + r.Height / 2;
            // Corners and edge midpoints run clockwise from the top-left.
            return [new(r.X, r.Y), new(mx, r.Y), new(r.X + r.Width, r.Y),
            new(r.X + r.Width, my), new(r.X + r.Width, r.Y + r.Height), new(mx, r.Y + r.Height),
            new(r.X, r.Y + r.Height), new(r.X, my)];
        }
    }
    /// <summary>
    /// Moves only the edges that belong to the handle, rounds them, clamps them to Limit and keeps
    /// them Minimum away from the opposite edge. With right at 100 and Minimum.X at 2, dragging the
    /// left handle to 150 sets left to 98.
    /// </summary>
    public void Resize(CropHandle handle, PointD point) {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
        double left = Rect.X, right = Rect.X + Rect.Width, top = Rect.Y, bottom = Rect.Y + Rect.Height;
        if (handle is CropHandle.TopLeft or CropHandle.Left or CropHandle.BottomLeft)
            left = Math.Min(right - Minimum.X, Math.Max(0, Math.Round(point.X, MidpointRounding.AwayFromZero)));
        if (handle is CropHandle.TopRight or CropHandle.Right or CropHandle.BottomRight)
            right = Math.Max(left + Minimum.X, Math.Min(Limit.Width, Math.Round(point.X, MidpointRounding.AwayFromZero)));
        if (handle is CropHandle.TopLeft or CropHandle.Top or CropHandle.TopRight)
            top = Math.Min(bottom - Minimum.Y, Math.Max(0, Math.Round(point.Y, MidpointRounding.AwayFromZero)));
        if (handle is CropHandle.BottomLeft or CropHandle.Bottom or CropHandle.BottomRight)
            bottom = Math.Max(top + Minimum.Y, Math.Min(Limit.Height, Math.Round(point.Y, MidpointRounding.AwayFromZero)));
        Rect = new(left, top, right - left, bottom - top);
    }
    public void Move(PointD delta) {
        if (!double.IsFinite(delta.X) || !double.IsFinite(delta.Y)) return;
        // The size stays fixed and the origin is clamped so the rectangle stays inside Limit.
        var rect = Rect; rect.X = Math.Min(Limit.Width - Rect.Width, Math.Max(0, Math.Round(Rect.X + delta.X, MidpointRounding.AwayFromZero)));
        rect.Y = Math.Min(Limit.Height - Rect.Height, Math.Max(0, Math.Round(Rect.Y + delta.Y, MidpointRounding.AwayFromZero)));
        Rect = rect;
    }
    public void SetSize(double width, double height) {
        if (!double.IsFinite(width) || !double.IsFinite(height)) return;
        double w = Math.Min(Limit.Width, Math.Max(Minimum.X, Math.Round(width, MidpointRounding.AwayFromZero)));
        double h = Math.Min(Limit.Height, Math.Max(Minimum.Y, Math.Round(height, MidpointRounding.AwayFromZero)));
        // The origin stays where it is unless the new size would cross Limit, in which case it
        // shifts back.
        Rect = new(Math.Min(Rect.X, Limit.Width - w), Math.Min(Rect.Y, Limit.Height - h), w, h);
    }
    public void Draw(PointD a, PointD b) {
        if (!new[] { a.X, a.Y, b.X, b.Y }.All(double.IsFinite)) return;
        a = new(Math.Clamp(Math.Round(a.X, MidpointRounding.AwayFromZero), 0, Limit.Width),
            Math.Clamp(Math.Round(a.Y, MidpointRounding.AwayFromZero), 0, Limit.Height));
        b = new(Math.Clamp(Math.Round(b.X, MidpointRounding.AwayFromZero), 0, Limit.Width),
            Math.Clamp(Math.Round(b.Y, MidpointRounding.AwayFromZero), 0, Limit.Height));
        // SetSize enforces Minimum afterwards, so even a click with no drag gives a rectangle of
        // Minimum size.
        Rect = new RectD(a, b); SetSize(Rect.Width, Rect.Height);
    }
    public RectD SourceRect(RalberelDocument document) => new(
        document.SourcePoint(Rect.Corners[0]), document.SourcePoint(Rect.Corners[2]));
}
/// <summary>
/// Holds the current document plus past and future stacks of snapshots that were re-read from JSON,
/// with each entry named after its action.
/// </summary>
public sealed class DocumentHistory {
    sealed record Entry(string Name, RalberelDocument Document, int Bytes);
    readonly List<Entry> past = [], future = [];
    RalberelDocument current;
    public RalberelDocument Document => current.Clone();
    public string? UndoName => past.LastOrDefault()?.Name;
    public string? RedoName => future.LastOrDefault()?.Name;
    public long RetainedUndoBytes => past.Sum(e => (long)e.Bytes);
    public DocumentHistory(RalberelDocument document) => current = document.Clone();
    /// <summary>
    /// Records the serialized length so that trimming can limit memory by JSON size.
    /// </summary>
    static Entry Make(string name, RalberelDocument doc) { var b = RalberelJson.WriteDocument(doc); return new(name, RalberelJson.ReadDocument(b), b.Length); }
    public void Commit(string name, RalberelDocument next) {
        // Validation throws before any state changes, and a commit that serializes identically to
        // the current document is dropped.
        next.Validate(); var b = RalberelJson.WriteDocument(next);
        if (b.AsSpan().SequenceEqual(RalberelJson.WriteDocument(current))) return;
        past.Add(Make(name, current)); current = RalberelJson.ReadDocument(b); future.Clear();
        while (past.Count > 100 || past.Sum(e => (long)e.Bytes) > 32L * 1024 * 1024) past.RemoveAt(0);
    }
    public void Undo() {
        if (past.Count == 0) return;
        var e = past[^1]; past.RemoveAt(past.Count - 1);
        // The current state is saved under the undone entry's name, so RedoName matches the action
        // that was undone.
        future.Add(Make(e.Name, current)); current = e.Document;
    }
    public void Redo() {
        if (future.Count == 0) return;
        var e = future[^1]; future.RemoveAt(future.Count - 1);
        // This mirrors Undo, so repeated undo and redo preserve the entry names.
        past.Add(Make(e.Name, current)); current = e.Document;
    }
}
