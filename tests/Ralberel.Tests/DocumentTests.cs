/*
 * xUnit tests for RalberelDocument: coordinate mapping through a crop, canvas expansion, deep
 * cloning, the limits Validate enforces, the JSON format, and PNG header validation. Each theory
 * case pairs a label, used only to name the case, with a mutation or a byte array that must be
 * rejected.
 */
using System.Text;
using System.Text.Json;
using Ralberel.Core;

namespace Ralberel.Tests;

public class DocumentTests
{
    /// <summary>
    /// The default mark is a rectangle from (10,10) to (30,20); any points passed in replace the
    /// default pair.
    /// </summary>
    static Annotation Mark(ToolKind tool = ToolKind.Rectangle, params PointD[] points) =>
        new() { Tool = tool, Points = points.Length > 0 ? [.. points] : [new(10, 10), new(30, 20)] };

    [Fact]
    public void CoordinatesMapThroughTheCropAndItsScale()
    {
        // A 200×100 source drawn at 400×200 is a 2× output scale.
        var document = new RalberelDocument("shot.png", 200, 100) { OutputWidth = 400, OutputHeight = 200 };
        document.Objects.Add(Mark());
        // Cropping to 100×50 keeps the 2× scale, giving 200×100. Source (60,30) is offset (10,10)
        // from the crop origin, doubled to (20,20), and SourcePoint inverts that. Object points
        // stay in source coordinates.
        document.ApplyCrop(new(50, 20, 100, 50));

        Assert.Equal((200, 100), (document.OutputWidth, document.OutputHeight));
        Assert.Equal(new PointD(20, 20), document.OutputPoint(new(60, 30)));
        Assert.Equal(new PointD(60, 30), document.SourcePoint(new(20, 20)));
        Assert.Equal(new PointD(100, 50), document.RotatedSize);
        Assert.Equal(new PointD(10, 10), document.Objects[0].Points[0]);
    }

    [Fact]
    public void ExpandCanvasGrowsOutwardAndHidesWhatWasCroppedAway()
    {
        var document = new RalberelDocument("shot.png", 200, 100);
        document.ApplyCrop(new(50, 20, 100, 50));
        // This rectangle lies inside the crop (x 50–150, y 20–70), so nothing grows and no clip is
        // set.
        document.ExpandCanvas(new(60, 30, 10, 10));
        Assert.Null(document.ImageClip);

        // The right edge 160.5 is rounded up to 161, widening the crop to 111. ImageClip keeps the
        // old crop so the area cropped away stays hidden.
        document.ExpandCanvas(new(140.5, 30, 20, 10));
        Assert.Equal(new RectD(50, 20, 111, 50), document.Crop);
        Assert.Equal((111, 50), (document.OutputWidth, document.OutputHeight));
        Assert.Equal(new RectD(50, 20, 100, 50), document.ImageClip);

        // The left edge -10.2 is rounded down to -11, so the width becomes 161 - (-11) = 172. Top
        // 0 makes the height 70 - 0 = 70. The clip still holds the first crop.
        document.ExpandCanvas(new(-10.2, 0, 5, 5));
        Assert.Equal(new RectD(-11, 0, 172, 70), document.Crop);
        Assert.Equal(new RectD(50, 20, 100, 50), document.ImageClip);
    }

    [Fact]
    public void CloneIsDeepAndKeepsTheId()
    {
        var document = new RalberelDocument("shot.png", 200, 100);
        document.Objects.Add(Mark());
        var copy = document.Clone();
        // Changing the copy's point and list must leave the original untouched, which proves both
        // levels are copied.
        copy.Objects[0].Points[0] = new(0, 0);
        copy.Objects.Add(Mark());

        Assert.Equal(document.Id, copy.Id);
        Assert.Single(document.Objects);
        Assert.Equal(new PointD(10, 10), document.Objects[0].Points[0]);
    }

    /// <summary>
    /// Each entry breaks one rule from a valid baseline. 16_001 probes a per-side limit, while
    /// 8000×6000 has both sides under that limit but 48,000,000 pixels in total.
    /// </summary>
    public static TheoryData<string, Action<RalberelDocument>> Invalid => new()
    {
        { "output too wide", d => d.OutputWidth = 16_001 },
        { "output too many pixels", d => { d.OutputWidth = 8000; d.OutputHeight = 6000; } },
        { "empty crop", d => d.Crop = new(0, 0, 0, 10) },
        { "non-finite crop", d => d.Crop = new(double.NaN, 0, 10, 10) },
        { "empty clip", d => d.ImageClip = new(0, 0, 10, 0) },
        { "jpeg quality", d => d.JpegQuality = 1.5 },
        { "background colour", d => d.JpegBackground = new(2, 0, 0, 1) },
        { "duplicate id", d => d.Objects.Add(new() { Id = d.Objects[0].Id, Tool = ToolKind.Pen, Points = [new(1, 1)] }) },
        { "tool draws nothing", d => d.Objects[0].Tool = ToolKind.Eraser },
        { "no points", d => d.Objects[0].Points.Clear() },
        { "non-finite point", d => d.Objects[0].Points[0] = new(double.PositiveInfinity, 0) },
        { "stroke width", d => d.Objects[0].Style.Width = 65 },
        { "font size", d => d.Objects[0].Style.FontSize = 0.05 },
        { "colour", d => d.Objects[0].Style.Color = new(0, 0, 0, double.NaN) },
        { "text length", d => d.Objects[0].Text = new string('x', 100_001) },
    };

    [Theory, MemberData(nameof(Invalid))]
    public void ValidateRejectsBrokenDocuments(string _, Action<RalberelDocument> breakIt)
    {
        var document = new RalberelDocument("shot.png", 200, 100);
        // The points lie far outside the 200×100 image yet the document still validates, so points
        // need only be finite.
        document.Objects.Add(Mark(ToolKind.Rectangle, new(-500, -500), new(900, 900)));
        // Passing here shows the later failure comes only from breakIt.
        document.Validate();
        breakIt(document);
        Assert.Throws<InvalidDataException>(document.Validate);
    }

    [Fact]
    public void ValidateRejectsOversizedSources() =>
        Assert.Throws<InvalidDataException>(new RalberelDocument("big.png", 7000, 7000).Validate);

    [Fact]
    public void JsonRoundTripsWithItsOwnShape()
    {
        var document = new RalberelDocument("標註.png", 200, 100);
        document.Objects.Add(new() { Tool = ToolKind.Text, Points = [new(5, 5)], Text = "你好" });
        // This rectangle reaches past the 200×100 image, so ImageClip is set and must appear in
        // the JSON.
        document.ExpandCanvas(new(190, 90, 20, 20));
        var json = RalberelJson.WriteDocument(document);
        var text = Encoding.UTF8.GetString(json);

        Assert.Contains("\"objects\":[", text);
        Assert.Contains("\"tool\":\"Text\"", text);
        Assert.Contains("標註.png", text);
        Assert.Contains("\"imageClip\":", text);
        // Computed members must not be serialised.
        foreach (var hidden in new[] { "rotatedSize", "corners", "isValid", "bounds", "textBox" }) Assert.DoesNotContain(hidden, text);

        var back = RalberelJson.ReadDocument(json);
        Assert.Equal(document.Id, back.Id);
        Assert.Equal(document.Crop, back.Crop);
        Assert.Equal(document.ImageClip, back.ImageClip);
        Assert.Equal("你好", back.Objects[0].Text);
        // Writing the read-back document gives identical bytes, so the output is deterministic.
        Assert.Equal(json, RalberelJson.WriteDocument(back));
        // A null ImageClip is omitted entirely.
        Assert.DoesNotContain("imageClip", Encoding.UTF8.GetString(RalberelJson.WriteDocument(new RalberelDocument("a", 1, 1))));
    }

    [Fact]
    public void JsonReadingRejectsMalformedNullUnknownAndInvalid()
    {
        var valid = Encoding.UTF8.GetString(RalberelJson.WriteDocument(new RalberelDocument("a", 10, 10)));
        // Malformed JSON and an unknown property raise JsonException. A null root and an invalid
        // outputWidth raise InvalidDataException, and WriteDocument also validates before writing.
        Assert.ThrowsAny<JsonException>(() => RalberelJson.ReadDocument("{"u8.ToArray()));
        Assert.Throws<InvalidDataException>(() => RalberelJson.ReadDocument("null"u8.ToArray()));
        Assert.ThrowsAny<JsonException>(() => RalberelJson.ReadDocument(Encoding.UTF8.GetBytes(valid.Replace("\"objects\"", "\"extra\":1,\"objects\""))));
        Assert.Throws<InvalidDataException>(() => RalberelJson.ReadDocument(Encoding.UTF8.GetBytes(valid.Replace("\"outputWidth\":10", "\"outputWidth\":0"))));
        Assert.Throws<InvalidDataException>(() => RalberelJson.WriteDocument(new RalberelDocument("a", 0, 10)));
    }

    [Fact]
    public void PngValidationReadsTheSize() => Assert.Equal((30, 20), PngAsset.Validate(TestFiles.Png(30, 20)));

    public static TheoryData<string, byte[]> BadPngs()
    {
        var png = TestFiles.Png(4, 3);
        // Byte 20 lies inside the IHDR data (8 signature bytes, 4 length bytes, 4 type bytes, 4
        // width bytes), so the stored CRC no longer matches.
        var badCrc = png.ToArray(); badCrc[20] ^= 1;
        // Sized pairs a custom IHDR with a fixed 1×1 data chunk, so those cases differ only in the
        // header fields.
        byte[] Build(params byte[][] chunks) => [.. TestFiles.Signature, .. chunks.SelectMany(c => c)];
        byte[] Sized(int w, int h, byte depth = 8, byte colour = 6) => Build(TestFiles.Header(w, h, depth, colour), TestFiles.Data(1, 1), TestFiles.Chunk("IEND"));
        // Bit depth 4 with colour type 6 is a combination PNG does not allow, and 5 is not a
        // defined colour type.
        return new()
        {
            { "signature", png[1..] },
            { "crc", badCrc },
            { "truncated", png[..^4] },
            { "after IEND", [.. png, 0] },
            { "IHDR not first", Build(TestFiles.Data(4, 3), TestFiles.Header(4, 3), TestFiles.Chunk("IEND")) },
            { "no IDAT", Build(TestFiles.Header(4, 3), TestFiles.Chunk("IEND")) },
            { "no IEND", Build(TestFiles.Header(4, 3), TestFiles.Data(4, 3)) },
            { "zero width", Sized(0, 3) },
            { "too tall", Sized(1, 16_001) },
            { "too many pixels", Sized(7000, 7000) },
            { "bit depth", Sized(4, 3, 4) },
            { "colour type", Sized(4, 3, 8, 5) },
        };
    }

    /// <summary>
    /// Every case must fail with InvalidDataException specifically, not some other exception.
    /// </summary>
    [Theory, MemberData(nameof(BadPngs))]
    public void PngValidationRejectsBrokenFiles(string _, byte[] png) =>
        Assert.Throws<InvalidDataException>(() => PngAsset.Validate(png));
}
