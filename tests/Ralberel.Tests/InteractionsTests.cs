/*
 * Checks the core editing helpers one behaviour per test: clipboard encoding and duplication,
 * paste offsets, undo history and its step limit, crop geometry, canvas growth and previews,
 * shortcut checks and startup-entry repair. Each test builds its own objects, so nothing is shared
 * between tests.
 */
using System.Text;
using Ralberel.Core;

namespace Ralberel.Tests;

public class InteractionsTests
{
    /// <summary>
    /// Default arguments give a rectangle from (10,10) to (30,20); the non-ASCII text checks that
    /// encoding keeps such characters intact.
    /// </summary>
    static Annotation Box(double x = 10, double y = 10) => new() { Tool = ToolKind.Rectangle, Points = [new(x, y), new(x + 20, y + 10)], Text = "註" };

    [Fact]
    public void ClipboardEncodesDecodesAndDuplicates()
    {
        var box = Box();
        var data = AnnotationClipboardCodec.Encode(box);
        // The top-level keys must be exactly version then annotation, in that order.
        Assert.Equal(["version", "annotation"], System.Text.Json.Nodes.JsonNode.Parse(data)!.AsObject().Select(p => p.Key));

        var back = AnnotationClipboardCodec.Decode(data);
        Assert.Equal(box.Id, back.Id);
        Assert.Equal(box.Points, back.Points);
        Assert.Equal("註", back.Text);

        // Duplicate mints a new Id and shifts every point by the offset: (10,10) plus 20 gives
        // (30,30), while the source annotation keeps (10,10).
        var copy = AnnotationClipboardCodec.Duplicate(box, 20);
        Assert.NotEqual(box.Id, copy.Id);
        Assert.Equal(new PointD(30, 30), copy.Points[0]);
        Assert.Equal(new PointD(10, 10), box.Points[0]);
    }

    [Fact]
    public void ClipboardRejectsOtherPayloads()
    {
        var text = Encoding.UTF8.GetString(AnnotationClipboardCodec.Encode(Box()));
        // The edits rely on Encode writing compact JSON with the tool named Rectangle; the
        // rejected inputs are an empty payload, version 2, an extra member, a Select tool and a
        // bare array.
        foreach (var bad in new[] { "", text.Replace("\"version\":1", "\"version\":2"), text.Replace("{\"version\"", "{\"extra\":0,\"version\""),
            text.Replace("\"tool\":\"Rectangle\"", "\"tool\":\"Select\""), "[1]" })
            Assert.Throws<InvalidDataException>(() => AnnotationClipboardCodec.Decode(Encoding.UTF8.GetBytes(bad)));
        Assert.Throws<InvalidDataException>(() => AnnotationClipboardCodec.Encode(new Annotation { Tool = ToolKind.Pen }));
    }

    [Fact]
    public void PasteOffsetsGrowOnlyOnCommitAndRestartElsewhere()
    {
        var sequence = new AnnotationPasteSequence();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // Repeated calls without a commit return the same offset, and each commit for the same
        // pair adds 20: 20, then 40, then 60.
        Assert.Equal(20, sequence.NextOffset(a, 1));
        Assert.Equal(20, sequence.NextOffset(a, 1));
        sequence.Committed();
        Assert.Equal(40, sequence.NextOffset(a, 1));
        sequence.Committed();
        Assert.Equal(60, sequence.NextOffset(a, 1));
        // A new second argument restarts at 20, as does a new Guid on the next call, and so does
        // Reset.
        Assert.Equal(20, sequence.NextOffset(a, 2));
        sequence.Committed();
        Assert.Equal(20, sequence.NextOffset(b, 2));
        sequence.Committed();
        sequence.Reset();
        Assert.Equal(20, sequence.NextOffset(b, 2));
    }

    [Fact]
    public void HistoryUndoesRedoesAndIgnoresNoOps()
    {
        var start = new RalberelDocument("a", 100, 100);
        var history = new DocumentHistory(start);
        // Document hands out copies: clearing next after the commit leaves the history's single
        // object in place.
        var next = history.Document;
        next.Objects.Add(Box());
        history.Commit("新增標註", next);
        next.Objects.Clear();
        Assert.Single(history.Document.Objects);

        var cropped = history.Document;
        cropped.ApplyCrop(new(0, 0, 50, 50));
        history.Commit("裁剪", cropped);
        history.Undo();
        Assert.Equal(("新增標註", "裁剪"), (history.UndoName, history.RedoName));
        Assert.Equal(100, history.Document.OutputWidth);

        // Committing an unchanged document is a no-op that keeps the pending redo.
        history.Commit("無變更", history.Document);
        Assert.Equal("裁剪", history.RedoName);
        history.Redo();
        Assert.Equal(50, history.Document.OutputWidth);
        Assert.Null(history.RedoName);
        // Only two steps exist, so the third Undo has nothing left and leaves the empty starting
        // document, with no undo data retained.
        history.Undo(); history.Undo(); history.Undo();
        Assert.Empty(history.Document.Objects);
        Assert.Null(history.UndoName);
        Assert.True(history.RetainedUndoBytes == 0);

        var broken = history.Document;
        broken.OutputWidth = 0;
        // A zero output width is refused, and the history keeps its 100-wide document.
        Assert.Throws<InvalidDataException>(() => history.Commit("壞", broken));
        Assert.Equal(100, history.Document.OutputWidth);
    }

    [Fact]
    public void HistoryKeepsAtMostOneHundredSteps()
    {
        var history = new DocumentHistory(new RalberelDocument("a", 100, 100));
        // Only the newest 100 of these 105 steps stay undoable, so after 100 undos 5 boxes remain
        // in the base document.
        for (var i = 0; i < 105; i++)
        {
            var next = history.Document;
            next.Objects.Add(Box(i));
            history.Commit("步驟" + i, next);
        }
        for (var i = 0; i < 100; i++) history.Undo();
        Assert.Null(history.UndoName);
        Assert.Equal(5, history.Document.Objects.Count);
    }

    [Fact]
    public void CropSelectionClampsRoundsAndKeepsTheMinimum()
    {
        var document = new RalberelDocument("a", 100, 50) { OutputWidth = 200, OutputHeight = 100 };
        var crop = new CropSelection(document);
        // The output is twice the source on each axis, and the expected minimum is (2,2).
        Assert.Equal(new PointD(2, 2), crop.Minimum);
        Assert.Equal(new RectD(0, 0, 200, 100), crop.Rect);

        // 20.4 rounds to 20, -5 clamps to 0, x=500 clamps to the 200 edge and 80.5 becomes 81,
        // giving (20,0,180,81).
        crop.Resize(CropHandle.TopLeft, new(20.4, -5));
        crop.Resize(CropHandle.Right, new(500, 50));
        crop.Resize(CropHandle.Bottom, new(7, 80.5));
        Assert.Equal(new RectD(20, 0, 180, 81), crop.Rect);
        // Width 1 and height 0 would fall below the minimum, so the rect is held at 2x2 against
        // the right edge, from x=198.
        crop.Resize(CropHandle.BottomLeft, new(199, 0));
        Assert.Equal(new RectD(198, 0, 2, 2), crop.Rect);
        crop.Resize(CropHandle.Top, new(double.NaN, 1));
        Assert.Equal(new RectD(198, 0, 2, 2), crop.Rect);

        // A 50-wide rect from x=198 would pass 200, so it starts at 150; Move then clamps x to 0
        // and y to 100-40=60.
        crop.SetSize(50, 40);
        Assert.Equal(new RectD(150, 0, 50, 40), crop.Rect);
        crop.Move(new(-1000, 75));
        Assert.Equal(new RectD(0, 60, 50, 40), crop.Rect);
        // Corners may come in either order, and the zero height is raised to the minimum of 2.
        crop.Draw(new(120, 90), new(100, 90));
        Assert.Equal(new RectD(100, 90, 20, 2), crop.Rect);
        crop.Draw(new(40, 20), new(140, 80));
        // The output rect (40,20,100,60) maps to source pixels at half scale.
        Assert.Equal(new RectD(20, 10, 50, 30), crop.SourceRect(document));
    }

    [Fact]
    public void ExpansionGrowsTheCanvasForMarksPastTheEdge()
    {
        var document = new RalberelDocument("a", 100, 100);
        var pen = new Annotation { Tool = ToolKind.Pen, Points = [new(50, 50), new(120, 60)], Style = { Width = 4 } };
        // The 4-wide stroke ending at x=120 grows the width to 124, and ImageClip then records the
        // original 100x100 image area.
        CanvasExpansion.Expand(document, pen);
        Assert.Equal(new RectD(0, 0, 124, 100), document.Crop);
        Assert.Equal(new RectD(0, 0, 100, 100), document.ImageClip);

        foreach (var tool in new[] { ToolKind.Pixelate, ToolKind.Crop, ToolKind.Select })
        {
            var other = new RalberelDocument("a", 100, 100);
            CanvasExpansion.Expand(other, new Annotation { Tool = tool, Points = [new(50, 50), new(300, 300)] });
            Assert.Null(other.ImageClip);
        }
    }

    [Fact]
    public void ExpansionUsesTheArrowOutline()
    {
        var arrow = new Annotation { Tool = ToolKind.Arrow, Points = [new(0, 50), new(100, 50)], Style = { Width = 12 } };
        // Width 12 gives a head half-width of 21.6 (1.8 times 12) and a shaft half-width of 0.96
        // (0.08 times 12), with the tip at index 3.
        var outline = CanvasExpansion.ArrowPoints(arrow);
        Assert.Equal(7, outline.Length);
        Assert.Equal(new PointD(100, 50), outline[3]);
        Assert.Equal(50 + 21.6, outline[2].Y, 6);
        Assert.Equal(62, outline[2].X, 6);
        Assert.Equal(50 + 0.96, outline[0].Y, 6);

        var document = new RalberelDocument("a", 100, 60);
        CanvasExpansion.Expand(document, arrow);
        // The crop reaches 2 units past both ends of the arrow and down to 74, below the head
        // point at y=71.6.
        Assert.Equal(new RectD(-2, 0, 104, 74), document.Crop);
    }

    [Fact]
    public void PreviewLeavesTheCallerAloneAndRefusesWhatCannotBeKept()
    {
        var document = new RalberelDocument("a", 100, 100);
        var draft = new Annotation { Tool = ToolKind.Rectangle, Points = [new(50, 50), new(150, 150)] };
        var preview = CanvasExpansion.Preview(document, draft, false, 1);
        Assert.NotNull(preview);
        Assert.Contains(preview!.Objects, o => o.Id == draft.Id);
        Assert.True(preview.OutputWidth > 150);
        // The caller's document keeps no objects and keeps its 100 width.
        Assert.Empty(document.Objects);
        Assert.Equal(100, document.OutputWidth);

        // A mark reaching x=20,000 yields null; the short arrow is refused with a last argument of
        // 2 and accepted with 3.
        Assert.Null(CanvasExpansion.Preview(document, new Annotation { Tool = ToolKind.Rectangle, Points = [new(50, 50), new(20_000, 60)] }, false, 1));
        Assert.Null(CanvasExpansion.Preview(document, new Annotation { Tool = ToolKind.Arrow, Points = [new(50, 50), new(53, 50)] }, false, 2));
        Assert.NotNull(CanvasExpansion.Preview(document, new Annotation { Tool = ToolKind.Arrow, Points = [new(50, 50), new(53, 50)] }, false, 3));
    }

    /// <summary>
    /// Each row gives a key code, a modifier mask and the expected message, where null means the
    /// combination is allowed.
    /// </summary>
    [Theory]
    [InlineData(0x4B, 0x0004u, "請至少選擇 Ctrl 或 Alt。")]
    [InlineData(0x4B, 0x0013u, "請至少選擇 Ctrl 或 Alt。")]
    [InlineData(0x4B, 0x000Au, "Windows 鍵組合保留給系統。")]
    [InlineData(0x20, 0x0003u, "只支援英文字母、數字或 F1–F12。")]
    [InlineData(0x73, 0x0001u, "Alt+F4 是 Windows 關閉視窗快捷鍵。")]
    [InlineData(0x53, 0x0002u, "此 Ctrl 組合已用於編輯或檔案操作。")]
    [InlineData(0x53, 0x0006u, "此 Ctrl+Shift 字母組合可能用於常見編輯操作。")]
    [InlineData(0x41, 0x0003u, "此組合已用於工具切換。")]
    [InlineData(0x4B, 0x0003u, null)]
    [InlineData(0x35, 0x0002u, null)]
    [InlineData(0x7B, 0x0001u, null)]
    [InlineData(0x41, 0x0007u, null)]
    public void ShortcutRules(uint key, uint modifiers, string? error) =>
        Assert.Equal(error, BackgroundDecisions.ShortcutError(key, modifiers, ["a", "T"]));

    [Fact]
    public void MovedStartupIsRepairedOnlyWhenTheEntryIsStillOurs()
    {
        // Repair needs two command lines that are equal apart from letter case, plus a true flag;
        // null or blank entries do not qualify.
        Assert.True(BackgroundDecisions.ShouldRepairMovedStartup("\"C:\\OLD\\R.exe\" --background", "\"c:\\old\\r.exe\" --background", true));
        Assert.False(BackgroundDecisions.ShouldRepairMovedStartup(null, "\"c:\\old\\r.exe\" --background", true));
        Assert.False(BackgroundDecisions.ShouldRepairMovedStartup("x", "x", false));
        Assert.False(BackgroundDecisions.ShouldRepairMovedStartup("", " ", true));
    }
}
