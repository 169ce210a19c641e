/*
 * Lays out, fits, resizes and draws text annotations in bold Segoe UI. Make builds the
 * FormattedText that the other methods use. Fit binary-searches the largest font size whose text
 * fits inside the annotation's text box, and Resize moves one corner of that box and then calls
 * Fit. Draw renders the text with a white halo, clipped to the box when there is one.
 */
using Ralberel.Core; using System.Windows; using System.Windows.Media;
namespace Ralberel.Windows;
public static class TextLayout
{
public static Brush BrushOf(double size, RgbaColor color) => new SolidColorBrush(WindowsRenderer.ColorOf(color));
public static FormattedText Make(string text, Brush brush, double size = 32, double width = double.PositiveInfinity)
{ var f = new FormattedText((string.IsNullOrEmpty(text) ? " " : text + (text.EndsWith('\n') ? " " : ""))
    ,System.Globalization.CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),size,brush,1);
  if (double.IsFinite(width)) f.MaxTextWidth = Math.Max(.01, width);
  return f; }
/// <summary>
/// Padding grows with font size: size 32 gives 2 + 1.92 = 3.92 on each side.
/// </summary>
public static double Padding(double fontSize) => 2 + fontSize * .06;
public static Annotation Fit(Annotation o)
{ if (o.TextBox is not {} b) return o; double lo=.1,hi=512;
  // Sixteen halvings narrow [.1, 512] to about 512/65536 ≈ .008, and lo keeps the largest size
  // that fitted; if none fits, the result stays at .1.
  for(int i=0;i<16;i++){double mid=(lo+hi)/2,p=Padding(mid);var f=Make(o.Text,Brushes.Black,mid,b.Width-2*p);if(f.Width<=b.Width-2*p&&f.Height<=b.Height-2*p)lo=mid;else hi=mid;}
  o.Style.FontSize=lo; return o; }
public static Annotation Resize(Annotation o,int corner,PointD to)
{ var bounds=WindowsRenderer.Bounds(o); var anchor=bounds.Corners[(corner+2)%4];
  bool xLeft = corner is 0 or 3, yTop = corner is 0 or 1;
  // The dragged edge stays at least 8 and at most MaximumSide units from the anchor, so the box never
  // collapses or flips.
  double x=xLeft?Math.Min(anchor.X-8,Math.Max(anchor.X-RalberelDocument.MaximumSide,to.X)):Math.Max(anchor.X+8,Math.Min(anchor.X+RalberelDocument.MaximumSide,to.X));
  double y=yTop?Math.Min(anchor.Y-8,Math.Max(anchor.Y-RalberelDocument.MaximumSide,to.Y)):Math.Max(anchor.Y+8,Math.Min(anchor.Y+RalberelDocument.MaximumSide,to.Y));
  // The box is stored as corners 0 and 2 of the new rectangle, and the font is then refitted to
  // the new size.
  var r=new RectD(anchor,new PointD(x,y)); o.Points=[r.Corners[0],r.Corners[2]]; return Fit(o); }
public static void Draw(DrawingContext dc,Annotation o)
{ if(o.Points.Count==0)return; var box=o.TextBox; var size=o.Style.FontSize; var pad=Padding(size);
  var fmt=Make(o.Text,BrushOf(size,o.Style.Color),size,box is null?double.PositiveInfinity:box.Value.Width-pad*2);
  var p=box is null?WindowsRenderer.PointOf(o.Points[0]):new Point(box.Value.X+pad,box.Value.Y+pad);
  // The clip is pushed only when a box exists, matching the conditional Pop after the text is
  // drawn.
  if(box is {} b)dc.PushClip(new RectangleGeometry(WindowsRenderer.RectOf(b)));
  // The halo wraps at the same width as the visible text, so its lines break in the same places.
  var halo=Make(o.Text,Brushes.White,size,box is null?double.PositiveInfinity:box.Value.Width-pad*2); halo.SetTextDecorations(null);
  // White halo drawn as four offset copies behind the text.
  dc.DrawText(halo,new Point(p.X-2,p.Y));dc.DrawText(halo,new Point(p.X+2,p.Y));dc.DrawText(halo,new Point(p.X,p.Y-2));dc.DrawText(halo,new Point(p.X,p.Y+2));
  dc.DrawText(fmt,p); if(box.HasValue)dc.Pop(); }
}
