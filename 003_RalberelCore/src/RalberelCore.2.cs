using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Ralberel.Core;

public static class BackgroundDecisions {
 public static string? ShortcutError(uint key, uint modifiers, IEnumerable<string> toolLetters) {
  // Modifiers outside the low four bits are refused, and at least one of bits 1 and 2 must be set.
  if((modifiers & ~0xFu)!=0||(modifiers&3)==0)return "請至少選擇 Ctrl 或 Alt。";
  if((modifiers & 8)!=0)return "Windows 鍵組合保留給系統。";
  if((key is < 0x41 or > 0x5A)&&(key is < 0x30 or > 0x39)&&(key is < 0x70 or > 0x7B))return "只支援英文字母、數字或 F1–F12。";
  if(modifiers==1&&key==0x73)return "Alt+F4 是 Windows 關閉視窗快捷鍵。";
  if(modifiers==2&&key is>= 0x41 and<= 0x5A)return "此 Ctrl 組合已用於編輯或檔案操作。";
  if(modifiers==6&&key is>= 0x41 and<= 0x5A)return "此 Ctrl+Shift 字母組合可能用於常見編輯操作。";
  // With modifiers equal to 3, a single-letter tool key compares its upper-case char code with the
  // virtual key, so a tool letter "a" blocks key 0x41.
  if(modifiers==3&&toolLetters.Any(s=>s.Length==1&&char.ToUpperInvariant(s[0])==key))return "此組合已用於工具切換。";
  return null;
 }
 public static bool ShouldRepairMovedStartup(string? existing, string? recorded, bool desired)
  => desired && !string.IsNullOrWhiteSpace(recorded) && string.Equals(existing, recorded, StringComparison.OrdinalIgnoreCase);
}

public sealed class CropSelection {
 public RectD Rect { get; private set; }
 public RectD Limit { get; }
 public PointD Minimum { get; }
 public CropSelection(RalberelDocument document) {
  Limit = new(0,0,document.OutputWidth,document.OutputHeight);
  // The minimum crop size is the output size divided by the rotated size, rounded up and never
  // below 1. For an output of 2000 over a rotated 1000, that gives 2.
  Minimum = new(Math.Max(1,Math.Ceiling(Limit.Width/document.RotatedSize.X)),Math.Max(1,Math.Ceiling(Limit.Height/document.RotatedSize.Y)));
  Rect = Limit;
 }
 public PointD[] Handles { get {
  var r=Rect;var mx=r.X+r.Width/2;var my=r.Y+r.Height/2;
  return new[]{new PointD(r.X,r.Y),new(mx,r.Y),new(r.X+r.Width,r.Y),new(r.X+r.Width,my),new(r.X+r.Width,r.Y+r.Height),new(mx,r.Y+r.Height),new(r.X,r.Y+r.Height),new(r.X,my)}; } }
 public void Resize(CropHandle handle,PointD point) {
  if(!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
  double left=Rect.X,right=Rect.X+Rect.Width,top=Rect.Y,bottom=Rect.Y+Rect.Height;
  // Each edge is rounded to a whole number and clamped to the limit, and it always stays at least
  // Minimum away from the opposite edge, so the box can never invert.
  if(handle is CropHandle.TopLeft or CropHandle.Left or CropHandle.BottomLeft) left=Math.Min(right-Minimum.X,Math.Max(0,Math.Round(point.X,MidpointRounding.AwayFromZero)));
  if(handle is CropHandle.TopRight or CropHandle.Right or CropHandle.BottomRight) right=Math.Max(left+Minimum.X,Math.Min(Limit.Width,Math.Round(point.X,MidpointRounding.AwayFromZero)));
  if(handle is CropHandle.TopLeft or CropHandle.Top or CropHandle.TopRight) top=Math.Min(bottom-Minimum.Y,Math.Max(0,Math.Round(point.Y,MidpointRounding.AwayFromZero)));
  if(handle is CropHandle.BottomLeft or CropHandle.Bottom or CropHandle.BottomRight) bottom=Math.Max(top+Minimum.Y,Math.Min(Limit.Height,Math.Round(point.Y,MidpointRounding.AwayFromZero)));
  Rect=new(left,top,right-left,bottom-top);
 }
 public void Move(PointD delta) {
  if(!double.IsFinite(delta.X) || !double.IsFinite(delta.Y)) return;
  // The new position is clamped against the current width and height, so a move never resizes the
  // box and it stays inside Limit.
  var r=Rect;r.X=Math.Min(Limit.Width-Rect.Width,Math.Max(0,Math.Round(Rect.X+delta.X,MidpointRounding.AwayFromZero)));r.Y=Math.Min(Limit.Height-Rect.Height,Math.Max(0,Math.Round(Rect.Y+delta.Y,MidpointRounding.AwayFromZero)));Rect=r;
 }
 public void SetSize(double width,double height) {
  if(!double.IsFinite(width) || !double.IsFinite(height)) return;
  // Once the size is clamped, the origin shifts left or up only as far as the new size needs to
  // fit.
  var w=Math.Min(Limit.Width,Math.Max(Minimum.X,Math.Round(width,MidpointRounding.AwayFromZero)));var h=Math.Min(Limit.Height,Math.Max(Minimum.Y,Math.Round(height,MidpointRounding.AwayFromZero)));Rect=new(Math.Min(Rect.X,Limit.Width-w),Math.Min(Rect.Y,Limit.Height-h),w,h);
 }
 public void Draw(PointD a,PointD b) {
  if(!new[]{a.X,a.Y,b.X,b.Y}.All(double.IsFinite)) return;
  a=new(Math.Clamp(Math.Round(a.X,MidpointRounding.AwayFromZero),0,Limit.Width),Math.Clamp(Math.Round(a.Y,MidpointRounding.AwayFromZero),0,Limit.Height));b=new(Math.Clamp(Math.Round(b.X,MidpointRounding.AwayFromZero),0,Limit.Width),Math.Clamp(Math.Round(b.Y,MidpointRounding.AwayFromZero),0,Limit.Height));
  // Both points are clamped first, and SetSize then raises a degenerate drag up to Minimum, which
  // shifts the origin back in if needed.
  Rect=new(a,b);SetSize(Rect.Width,Rect.Height);
 }
 public RectD SourceRect(RalberelDocument document)=>new(document.SourcePoint(Rect.Corners[0]),document.SourcePoint(Rect.Corners[2]));
}
public sealed class DocumentHistory {
 public RalberelDocument Document => current.Clone();
 public string? UndoName => past.LastOrDefault()?.Name;
 public string? RedoName => future.LastOrDefault()?.Name;
 public long RetainedUndoBytes => past.Sum(e=>(long)e.Bytes);
 private sealed record Entry(string Name,RalberelDocument Document,int Bytes);
 private readonly List<Entry> past=new(),future=new();
 private RalberelDocument current;
 public DocumentHistory(RalberelDocument document)=>current=document.Clone();
 /// <summary>
 /// Each entry keeps a round-tripped copy so later edits to the caller's document cannot change
 /// history, and it records the serialized length for the size cap.
 /// </summary>
 private static Entry Make(string name,RalberelDocument doc){var b=RalberelJson.WriteDocument(doc);return new(name,RalberelJson.ReadDocument(b),b.Length);}
 public void Commit(string name,RalberelDocument next)
 { next.Validate();var nb=RalberelJson.WriteDocument(next);if(nb.AsSpan().SequenceEqual(RalberelJson.WriteDocument(current)))return;past.Add(Make(name,current));current=RalberelJson.ReadDocument(nb);future.Clear();while(past.Count>100 || past.Sum(e=>(long)e.Bytes)>32*1024*1024)past.RemoveAt(0);}
 public void Undo()
 { if(past.Count==0)return;var e=past[^1];past.RemoveAt(past.Count-1);future.Add(Make(e.Name,current));current=e.Document; }
 public void Redo()
 { if(future.Count==0)return;var e=future[^1];future.RemoveAt(future.Count-1);past.Add(Make(e.Name,current));current=e.Document; }
}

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
 [JsonIgnore] public RectD? TextBox => Tool == ToolKind.Text && Points.Count == 2 ? new RectD(Points[0], Points[1]) : null;
 public string Text { get; set; } = "";
 public string Stamp { get; set; } = "✓";
 /// <summary>
 /// Text with two points uses its stored box; otherwise text and stamps estimate their size from
 /// FontSize. For example, one line of 5 chars at 32 gives a box 160 wide and 41.6 high.
 /// </summary>
 [JsonIgnore] public RectD Bounds { get { if(Points.Count==0) return new(0,0,0,0); if(TextBox is { }box) return box; var p=Points[0];
   if(Tool==ToolKind.Text){var lines=Text.Split('\n');return new(p.X,p.Y,Math.Max(Style.FontSize,lines.Max(x=>x.Length)*Style.FontSize),lines.Length*Style.FontSize*1.3);} if(Tool==ToolKind.Stamp){var d=Style.FontSize*1.8;return new(p.X,p.Y,d+Text.Length*Style.FontSize*.7,d*1.4);} var left=Points.Min(x=>x.X);var top=Points.Min(x=>x.Y);return new(left,top,Points.Max(x=>x.X)-left,Points.Max(x=>x.Y)-top);} }
 /// <summary>
 /// Stroke tools hit-test against the distance to each segment, widened by the stroke width. A
 /// zero-length segment projects onto its start point, which avoids dividing by zero. Other tools
 /// hit-test against their bounds instead.
 /// </summary>
 public bool Hit(PointD p,double tolerance) { if(Tool is ToolKind.Arrow or ToolKind.Line or ToolKind.Pen or ToolKind.Highlight) { for(int i=1;i<Points.Count;i++){var a=Points[i-1];var b=Points[i];var dx=b.X-a.X;var dy=b.Y-a.Y;var ls=dx*dx+dy*dy;var t=ls==0?0:Math.Clamp(((p.X-a.X)*dx+(p.Y-a.Y)*dy)/ls,0,1);if(p.DistanceTo(new(a.X+t*dx,a.Y+t*dy))<=tolerance+Style.Width)return true;}return false;} return Bounds.Contains(p,tolerance);} 
 public void Move(PointD delta) { for(int i=0;i<Points.Count;i++)Points[i]+=delta; }
}
