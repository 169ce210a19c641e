namespace Ralberel.Core;
/// <summary>
/// Members number from zero, so default(ToolKind) is Select.
/// </summary>
public enum ToolKind { Select, Arrow, Text, Rectangle, RoundedRectangle, Ellipse, Line, Pen, Highlight, Stamp, Pixelate, Crop, Eraser }
/// <summary>
/// Handles run clockwise from TopLeft, alternating corners and edge midpoints.
/// </summary>
public enum CropHandle { TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
