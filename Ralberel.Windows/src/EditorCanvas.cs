/*
 * An editing surface that shows a document's bitmap at the current zoom, draws annotations and a
 * crop frame over it, and turns left-button drags into new, moved or resized annotations, crop
 * changes or panning. Pointer positions move between three spaces: view pixels on the control,
 * output units (view offset by ImageRect and divided by Zoom) and source points (output mapped
 * through the document's SourcePoint). Annotations are kept in source points and the crop
 * rectangle in output units. A press sets up drag state, moves rebuild Draft or CropRect from that
 * state, and the release decides whether to raise Commit with an edited clone of the document. The
 * canvas never changes its Document in place: only SetDocument and Refresh replace it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralberel.Core;
namespace Ralberel.Windows;
public sealed class EditorCanvas : FrameworkElement
{
 /// <summary>
 /// Decoded from Source in SetDocument; when null, OnRender draws only the empty-state text.
 /// </summary>
 BitmapSource? _bitmap;
 /// <summary>
 /// Crop rectangle at the press, so each resize or move is computed from this value and not added
 /// onto the last one.
 /// </summary>
 RectD? _cropStart;
 /// <summary>
 /// Press position in view pixels and in source points; moves and the release measure from these.
 /// </summary>
 Point _viewStart;
 PointD _sourceStart;
 /// <summary>
 /// The annotation as it was when pressed; when set, Draft is an edit of it, not a new annotation.
 /// </summary>
 Annotation? _original;
 /// <summary>
 /// _handle indexes WindowsRenderer.Handles of the selection; _cropHandle indexes CropHandles (0
 /// top-left, clockwise, 7 left-middle).
 /// </summary>
 int? _handle, _cropHandle;
 bool _cropMove, _dragging, _editTextOnClick, _moved, _pan;
 Point _panStart;

 public RalberelDocument? Document { get; private set; }
 public byte[]? Source { get; private set; }
 public Guid? Selected { get; private set; }
 public Annotation? Draft { get; private set; }
 public RectD? CropRect { get; private set; }
 public ToolKind Tool { get; private set; } = ToolKind.Arrow;
 public AnnotationStyle CurrentStyle { get; set; } = new();
 public double Zoom { get; set; } = 1;

 /// <summary>
 /// Commit carries a short action label and a new document; the canvas does not apply it to itself.
 /// </summary>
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
  RestoreToolCursor();
 }

 public void RestoreToolCursor()
 {
  Cursor = Tool switch
  {
   ToolKind.Text => Cursors.IBeam,
   ToolKind.Pen or ToolKind.Highlight => Cursors.Pen,
   ToolKind.Select or ToolKind.Arrow => Cursors.Arrow,
   _ => Cursors.Cross
  };
 }

 public void SetDocument(RalberelDocument document, byte[]? source)
 {
  // Selection, draft and crop are cleared because ids and coordinates from the old document need
  // not fit the new one.
  Document = document; Source = source; _bitmap = source == null ? null : WindowsRenderer.Decode(source); Selected = null; Draft = null; ResetCrop(); InvalidateVisual();
 }
 public void Select(Guid id) { Selected = id; SelectionChanged?.Invoke(id); InvalidateVisual(); }
 public void Refresh(RalberelDocument document) { Document = document; Draft = null; ResetCrop(); InvalidateVisual(); }
 public void SetTool(ToolKind tool) { Tool = tool; Draft = null; Selected = null; RestoreToolCursor(); SelectionChanged?.Invoke(null); ResetCrop(); InvalidateVisual(); }
 public void CancelDraft() { Draft = null; _original = null; _handle = null; _dragging = false; _pan = false; ReleaseMouseCapture(); RestoreToolCursor(); InvalidateVisual(); }
 /// <summary>
 /// In crop mode the crop starts as the whole output area; in any other mode it is cleared.
 /// Listeners hear either way.
 /// </summary>
 public void ResetCrop() { CropRect = Tool == ToolKind.Crop && Document != null ? new(0,0,Document.OutputWidth,Document.OutputHeight) : null; CropChanged?.Invoke(CropRect); }
 /// <summary>
 /// Sizes are rounded and kept between CropMinimum and the output size; the origin shifts left or
 /// up only as far as needed to stay inside. Example: output width 800, X 700, width 300 gives X =
 /// min(700, 500) = 500.
 /// </summary>
 public void SetCropSize(double width, double height)
 {
  if (Document == null || CropRect is not { } r) return;
  var minimum = CropMinimum();
  width = Math.Clamp(Math.Round(width), minimum.X, Document.OutputWidth);
  height = Math.Clamp(Math.Round(height), minimum.Y, Document.OutputHeight);
  CropRect = new(
   Math.Min(r.X, Document.OutputWidth - width),
   Math.Min(r.Y, Document.OutputHeight - height),
   width,
   height);
  CropChanged?.Invoke(CropRect);
  InvalidateVisual();
 }
 public void CancelCrop() { SetTool(ToolKind.Arrow); CropDone?.Invoke(); }
 public void ApplyCrop()
 {
  if (Document == null || CropRect is not { } r) return;
  var document = Document.Clone();
  // The output-space corners are mapped to source points, and the crop is applied to a clone, so
  // the current document is untouched until a listener takes the commit.
  document.ApplyCrop(new(document.SourcePoint(new(r.X, r.Y)), document.SourcePoint(new(r.X + r.Width, r.Y + r.Height))));
  Commit?.Invoke("裁剪", document); SetTool(ToolKind.Arrow); CropDone?.Invoke();
 }

 /// <summary>
 /// Smallest crop per axis, as the ceiling of output size over rotated size and at least 1.
 /// Example: output width 2000 over rotated width 1000 gives 2.
 /// </summary>
 PointD CropMinimum()
  => Document == null
   ? new(1, 1)
   : new(
    Math.Max(1, Math.Ceiling(Document.OutputWidth / Document.RotatedSize.X)),
    Math.Max(1, Math.Ceiling(Document.OutputHeight / Document.RotatedSize.Y)));

 /// <summary>
 /// Centres the scaled output, but never closer than 20 pixels to the top-left. Example: width
 /// 1000, output 400 at zoom 1.5 gives a 600-wide rect at X 200.
 /// </summary>
 public Rect ImageRect => Document == null ? Rect.Empty : new(Math.Max(20, (ActualWidth - Document.OutputWidth * Zoom) / 2), Math.Max(20, (ActualHeight - Document.OutputHeight * Zoom) / 2), Document.OutputWidth * Zoom, Document.OutputHeight * Zoom);
 public Point View(PointD source) { var p = Document!.OutputPoint(source); var r = ImageRect; return new(r.X + p.X * Zoom, r.Y + p.Y * Zoom); }
 PointD SourcePoint(Point view) { var r = ImageRect; return Document!.SourcePoint(new((view.X - r.X) / Zoom, (view.Y - r.Y) / Zoom)); }
 PointD OutputPoint(Point view) { var r = ImageRect; return new((view.X - r.X) / Zoom, (view.Y - r.Y) / Zoom); }
 Point CropView(PointD p) { var r = ImageRect; return new(r.X + p.X * Zoom, r.Y + p.Y * Zoom); }
 static PointD[] CropHandles(RectD r) => new[] { new PointD(r.X, r.Y), new(r.X + r.Width/2, r.Y), new(r.X + r.Width, r.Y), new(r.X + r.Width, r.Y + r.Height/2), new(r.X + r.Width, r.Y + r.Height), new(r.X + r.Width/2, r.Y + r.Height), new(r.X, r.Y + r.Height), new(r.X, r.Y + r.Height/2) };
 /// <summary>
 /// Hit radius is 10 view pixels for crop handles and 12 for annotation handles; the lowest
 /// matching index wins.
 /// </summary>
 int? FindCropHandle(Point p) { if (CropRect is not { } r) return null; var handles = CropHandles(r); for(int i=0;i<handles.Length;i++) if((CropView(handles[i])-p).Length<=10) return i; return null; }
 int? FindHandle(Annotation o, Point p) { var handles = WindowsRenderer.Handles(o); for (int i=0;i<handles.Length;i++) if ((View(handles[i])-p).Length<=12) return i; return null; }

 protected override void OnRender(DrawingContext dc)
 {
  dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(29,34,40)), null, new Rect(RenderSize));
  if (Document == null || _bitmap == null)
  {
   var hero=TextLayout.Make("截圖、標註，然後分享。",Brushes.White,26,double.PositiveInfinity);
   dc.DrawText(hero,new Point((ActualWidth-hero.Width)/2,ActualHeight/2-55));
   var hint = TextLayout.Make("螢幕速拍  ·  開啟圖片  ·  Ctrl+V 貼上\n也可以把圖片拖到這裡", Brushes.Gray, 14, double.PositiveInfinity);
   dc.DrawText(hint, new Point((ActualWidth-hint.Width)/2, ActualHeight/2)); return;
  }
  var image = ImageRect; dc.DrawRectangle(Brushes.White, null, image);
  dc.PushClip(new RectangleGeometry(image));
  // Checkerboard of 12-pixel cells under the image, alternating by column plus row parity and
  // trimmed at the right and bottom edges.
  for(double y=image.Y;y<image.Bottom;y+=12)for(double x=image.X;x<image.Right;x+=12)if((((int)((x-image.X)/12)+(int)((y-image.Y)/12))&1)==0)dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(228,228,228)),null,new Rect(x,y,Math.Min(12,image.Right-x),Math.Min(12,image.Bottom-y)));
  dc.PushTransform(new TranslateTransform(image.X,image.Y)); dc.PushTransform(new ScaleTransform(Zoom,Zoom));
  // Three pops undo the scale, the translate and the clip pushed above.
  WindowsRenderer.Draw(dc,Document,_bitmap,false,null); dc.Pop(); dc.Pop(); dc.Pop();
  // When the draft would expand the canvas, the preview document is drawn over the area its crop
  // corners take up in view space, scaled to fit that box.
  if (Draft is { } previewObject && CanvasExpansion.Preview(Document, previewObject, _original != null, Zoom,
   WindowsRenderer.Bounds(previewObject)) is { } previewDocument)
  {
   var previewBox = previewDocument.Crop;
   var pc = previewBox.Corners.Select(View).ToArray();
   var pr = new Rect(new Point(pc.Min(p=>p.X),pc.Min(p=>p.Y)),new Point(pc.Max(p=>p.X),pc.Max(p=>p.Y)));
   dc.DrawRectangle(Brushes.White,null,pr); dc.PushClip(new RectangleGeometry(pr));
   dc.PushTransform(new TranslateTransform(pr.X,pr.Y));dc.PushTransform(new ScaleTransform(pr.Width/previewDocument.OutputWidth,pr.Height/previewDocument.OutputHeight));
   WindowsRenderer.Draw(dc,previewDocument,_bitmap,false,null);dc.Pop();dc.Pop();dc.Pop();
  }
  if (Selected is { } id && Document.Objects.FirstOrDefault(x=>x.Id==id) is { } selected)
  {
   // While the selected annotation is being dragged, the outline and handles follow the draft, not
   // the stored copy.
   var selection=Draft?.Id==id?Draft:selected;
   var box = WindowsRenderer.Bounds(selection); var bc=box.Corners.Select(View).ToArray();
   var fill=new SolidColorBrush(Color.FromRgb(115,179,255));
   var pen=new Pen(fill,1){DashStyle=new DashStyle(new[]{5d,3d},0)};
   dc.DrawGeometry(null,pen,WindowsRenderer.Polygon(bc.Select(p=>new PointD(p.X,p.Y)).ToArray()));
   foreach(var h in WindowsRenderer.Handles(selection)){var p=View(h);dc.DrawEllipse(fill,new Pen(Brushes.White,2),p,5,5);}
  }
  if (CropRect is { } c)
  {
   var cv=CropView(new PointD(c.X,c.Y)); var cv2=CropView(new PointD(c.X+c.Width,c.Y+c.Height)); var q=new Rect(cv,cv2);
   dc.PushClip(new RectangleGeometry(image));
   var overlay = new SolidColorBrush(Color.FromArgb(115,0,0,0));
   // Four bands darken everything outside the crop; Math.Max keeps their sizes at zero or more
   // when the crop touches an edge.
   dc.DrawRectangle(overlay,null,new Rect(image.X,image.Y,image.Width,Math.Max(0,q.Y-image.Y)));
   dc.DrawRectangle(overlay,null,new Rect(image.X,q.Bottom,image.Width,Math.Max(0,image.Bottom-q.Bottom)));
   dc.DrawRectangle(overlay,null,new Rect(image.X,q.Y,Math.Max(0,q.X-image.X),q.Height));
   dc.DrawRectangle(overlay,null,new Rect(q.Right,q.Y,Math.Max(0,image.Right-q.Right),q.Height));
   dc.DrawRectangle(null,new Pen(Brushes.White,1.5),q);
   // Two lines each way split the crop frame into thirds.
   for(int i=1;i<3;i++){var pen=new Pen(new SolidColorBrush(Color.FromArgb(100,255,255,255)),1);
    dc.DrawLine(pen,new Point(q.X+q.Width*i/3,q.Y),new Point(q.X+q.Width*i/3,q.Bottom));
    dc.DrawLine(pen,new Point(q.X,q.Y+q.Height*i/3),new Point(q.Right,q.Y+q.Height*i/3));}
   foreach(var h in CropHandles(c)){var p=CropView(h);dc.DrawRectangle(Brushes.White,new Pen(Brushes.Black,1),new Rect(p.X-4,p.Y-4,8,8));}
   dc.Pop();
  }
 }

 protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
 {
  base.OnMouseDown(e); if (Document==null||e.ChangedButton!=System.Windows.Input.MouseButton.Left) return; Focus();
  var p=e.GetPosition(this);
  Annotation? current = Selected is { } selectedId
   ? Document.Objects.FirstOrDefault(o => o.Id == selectedId) : null;
  _handle = current is null ? null : FindHandle(current,p);
  // Presses outside the image are ignored unless they hit a handle, the tool can expand the
  // canvas, or Left Alt is held.
  if(!ImageRect.Contains(p)&&_handle is null&&!CanvasExpansion.CanExpand(Tool)
   &&!System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt)) return;
  // Mouse capture keeps moves and the release coming to this control while the pointer is outside
  // it.
  e.Handled=true; _editTextOnClick=false; _moved=false; _viewStart=p; _sourceStart=SourcePoint(p); _dragging=true; CaptureMouse();
  // Left Alt turns the drag into panning, ahead of every tool.
  if(System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt)){_pan=true;_panStart=p;Cursor=Cursors.Hand;return;}
  // The eraser removes the topmost annotation under the press and draws nothing.
  if(Tool==ToolKind.Eraser){_dragging=false;ReleaseMouseCapture();if(Document.Objects.AsEnumerable().Reverse().FirstOrDefault(o=>WindowsRenderer.Hit(o,_sourceStart,Document,Zoom)) is {} erased){var next=Document.Clone();next.Objects.RemoveAll(o=>o.Id==erased.Id);Commit?.Invoke("刪除標註",next);}return;}
  // A press on a crop handle resizes, one inside the frame moves it, and one elsewhere starts a
  // 1×1 crop at the pointer to be stretched by the drag.
  if(Tool==ToolKind.Crop&&CropRect is {} c){_cropStart=c;_cropHandle=FindCropHandle(p);var q=new Rect(CropView(new(c.X,c.Y)),CropView(new(c.X+c.Width,c.Y+c.Height)));_cropMove=_cropHandle==null&&q.Contains(p);if(!_cropMove&&_cropHandle==null){var s=OutputPoint(p);CropRect=new(s.X,s.Y,1,1); _cropStart=CropRect.Value;}return;}
  // Hit testing walks the objects in reverse so the topmost one wins; a press on a handle keeps
  // the current selection.
  Annotation? selection = _handle is null
   ? ImageRect.Contains(p) ? Document.Objects.AsEnumerable().Reverse().FirstOrDefault(o => WindowsRenderer.Hit(o, _sourceStart, Document, Zoom)) : null
   : current;
  if(selection is not null)
  {
   _editTextOnClick = TextClickInteraction.ShouldEdit(
    Selected == selection.Id, selection.Tool == ToolKind.Text,
    _handle is not null, false, selection.Bounds.Contains(_sourceStart));
   // Draft is a deep copy, so moves change it and not the document's object until the release
   // commits.
   Selected=selection.Id;SelectionChanged?.Invoke(Selected);_original=selection;Draft=Clone(selection);InvalidateVisual();return;
  }
  Selected=null;SelectionChanged?.Invoke(null);_original=null;
  if(Tool==ToolKind.Text){_dragging=false;ReleaseMouseCapture();EditText?.Invoke(null,_sourceStart);return;}
  if (Tool==ToolKind.Select) return;
  // New shapes start with two equal points; moves update the last point, or for pens add more.
  Draft=new Annotation{Tool=Tool,Points=new(){_sourceStart,_sourceStart},
   Style=Clone(CurrentStyle)};InvalidateVisual();
 }
 protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
 {
  base.OnMouseMove(e); if(!_dragging||Document==null)return;var p=e.GetPosition(this);
  // _moved records any move of a pixel or more and blocks the click-to-edit text path on release.
  if((p-_viewStart).Length>=1) _moved=true;
  // The pan origin is reset after each event, so listeners get step deltas, not totals.
  if(_pan){Pan?.Invoke(p.X-_panStart.X,p.Y-_panStart.Y);_panStart=p;return;}
  if(Tool==ToolKind.Crop&&CropRect is {} r){var q=OutputPoint(p);if(_cropHandle is {} h)CropRect=ResizeCrop(_cropStart!.Value,h,q);else if(_cropMove){var d=q-OutputPoint(_viewStart);CropRect=new(Math.Clamp(Math.Round(_cropStart!.Value.X+d.X),0,Document.OutputWidth-_cropStart.Value.Width),Math.Clamp(Math.Round(_cropStart!.Value.Y+d.Y),0,Document.OutputHeight-_cropStart.Value.Height),_cropStart.Value.Width,_cropStart.Value.Height);}else CropRect=DrawCrop(OutputPoint(_viewStart),q);CropChanged?.Invoke(CropRect);InvalidateVisual();return;}
  if(Draft==null)return;var s=SourcePoint(p);
  // Every move starts again from a fresh clone of _original, so offsets and scales do not add up
  // across events.
  if(_original!=null){Draft=Clone(_original);if(_handle is {} h)
  {
   if(Draft.Tool==ToolKind.Text)Draft=TextLayout.Resize(Draft,h,s);
   else if(Draft.Tool is ToolKind.Line or ToolKind.Arrow)Draft.Points[h==0?0:^1]=s;
   else
   {
    // Handle 0 anchors at Corners[2], any other handle at Corners[0]; points are remapped in
    // proportion into the box from that anchor to the pointer. Example: old X 10 width 20, new
    // width 40: a point at 20 goes to 30.
    var before=_original.Bounds;var anchor=before.Corners[h==0?2:0];var box=new RectD(anchor,s);
    // The tiny floor avoids division by zero for a flat box, such as a horizontal line.
    double oldWidth=Math.Max(.0001,before.Width),oldHeight=Math.Max(.0001,before.Height);
    Draft.Points=Draft.Points.Select(pt=>new PointD(box.X+(pt.X-before.X)*box.Width/oldWidth,
     box.Y+(pt.Y-before.Y)*box.Height/oldHeight)).ToList();
   }
  }
  else Draft.Move(s-_sourceStart);}
  else if(Draft.Tool is ToolKind.Pen or ToolKind.Highlight)Draft.Points.Add(s);
  else Draft.Points[^1]=s;
  InvalidateVisual();
 }
 protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
 {
  // Capture is released and the tool cursor restored before any branch, so pan and crop drags also
  // end cleanly.
  base.OnMouseUp(e);if(e.ChangedButton!=System.Windows.Input.MouseButton.Left||!_dragging||Document==null)return;e.Handled=true;_dragging=false;ReleaseMouseCapture();RestoreToolCursor();
  if(_pan){_pan=false;return;}
  if(Tool==ToolKind.Crop){_cropHandle=null;_cropMove=false;return;}
  // A new arrow takes its end from the release position.
  if(Draft is {} o){if(_original==null&&o.Tool==ToolKind.Arrow)o.Points[^1]=SourcePoint(e.GetPosition(this));
   // Edits need a move of 1 view pixel, arrows defer to CanvasExpansion, pen and highlight strokes
   // need more than two points and 8 view pixels of length, and other shapes need 2 pixels between
   // press and release.
   var distance=(_viewStart-e.GetPosition(this)).Length; var create=_original!=null?distance>=1:(o.Tool==ToolKind.Arrow?CanvasExpansion.CanCreateArrow(o,Document,Zoom):o.Tool is ToolKind.Pen or ToolKind.Highlight?o.Points.Count>2&&PathLength(o,Document)*Zoom>=8:distance>=2);
   // A still click on a text annotation that was already selected opens text editing and commits
   // nothing.
   if (!create && _editTextOnClick && !_moved && _original?.Tool == ToolKind.Text && _handle is null)
   {
    EditText?.Invoke(_original.Id, _sourceStart);
    Draft = null; _original = null; InvalidateVisual(); return;
   }
   // An edit replaces the object with the same id in place, keeping its stacking order; a new
   // annotation goes on top.
   if(create){var next=Document.Clone();if(_original!=null){var index=next.Objects.FindIndex(x=>x.Id==_original.Id);if(index>=0)next.Objects[index]=o;}else next.Objects.Add(o);
    WindowsRenderer.ExpandCanvas(next, o);
    Commit?.Invoke(_original==null?"新增標註":"調整標註",next);Selected=o.Id;SelectionChanged?.Invoke(Selected);}}
  Draft=null;_original=null;_handle=null;InvalidateVisual();
 }
 RectD DrawCrop(PointD a,PointD b){
  // Both corners are rounded and clamped to the output area, and each side grows to the minimum
  // only as far as room remains. Example: X 799 in an 800-wide output keeps width 1 even if the
  // minimum is 2.
  var d=Document!;a=new(Math.Clamp(Math.Round(a.X),0,d.OutputWidth),Math.Clamp(Math.Round(a.Y),0,d.OutputHeight));b=new(Math.Clamp(Math.Round(b.X),0,d.OutputWidth),Math.Clamp(Math.Round(b.Y),0,d.OutputHeight));var r=new RectD(a,b);
  var minimum=CropMinimum();
  return new(r.X,r.Y,Math.Min(d.OutputWidth-r.X,Math.Max(minimum.X,r.Width)),Math.Min(d.OutputHeight-r.Y,Math.Max(minimum.Y,r.Height)));}
 RectD ResizeCrop(RectD r,int h,PointD q){
  var d=Document!;
  var minimum=CropMinimum();
  double minX=r.X,maxX=r.X+r.Width,minY=r.Y,maxY=r.Y+r.Height;
  // Left-side handles (0, 6, 7) move minX and right-side ones (2, 3, 4) move maxX; handles 0 to 2
  // move minY and 4 to 6 move maxY. The opposite edge stays put, and the minimum is kept between
  // them.
  if(h==0||h==6||h==7)minX=Math.Min(maxX-minimum.X,Math.Max(0,Math.Round(q.X)));
  if(h==2||h==3||h==4)maxX=Math.Max(minX+minimum.X,Math.Min(d.OutputWidth,Math.Round(q.X)));
  if(h<=2)minY=Math.Min(maxY-minimum.Y,Math.Max(0,Math.Round(q.Y)));
  if(h>=4&&h<=6)maxY=Math.Max(minY+minimum.Y,Math.Min(d.OutputHeight,Math.Round(q.Y)));
  return new(minX,minY,maxX-minX,maxY-minY);}
 /// <summary>
 /// Length is summed in output units, so multiplying by Zoom gives view pixels.
 /// </summary>
 static double PathLength(Annotation o,RalberelDocument d){double sum=0;for(int i=1;i<o.Points.Count;i++)sum+=d.OutputPoint(o.Points[i-1]).DistanceTo(d.OutputPoint(o.Points[i]));return sum;}
 /// <summary>
 /// A JSON round trip gives a deep copy, so the point list of the copy is separate from the
 /// original.
 /// </summary>
 static Annotation Clone(Annotation a)=>System.Text.Json.JsonSerializer.Deserialize<Annotation>(System.Text.Json.JsonSerializer.Serialize(a))!;
 internal static AnnotationStyle Clone(AnnotationStyle s)=>new(){Color=s.Color,Width=s.Width,FontSize=s.FontSize,Filled=s.Filled};
}
