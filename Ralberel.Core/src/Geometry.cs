/*
 * Small immutable-style geometry helpers in doubles: a point type with vector addition,
 * subtraction and Euclidean distance, and an axis-aligned rectangle stored as origin plus size.
 */
namespace Ralberel.Core;
public readonly record struct PointD(double X, double Y) {
    public static PointD operator +(PointD a, PointD b) => new(a.X + b.X, a.Y + b.Y);
    public static PointD operator -(PointD a, PointD b) => new(a.X - b.X, a.Y - b.Y);
    public double DistanceTo(PointD p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
}
public record struct RectD(double X, double Y, double Width, double Height) {
    /// <summary>
    /// Accepts opposite corners in any order; (5,1) and (2,4) give X=2, Y=1, Width=3, Height=3, so
    /// sizes are never negative.
    /// </summary>
    public RectD(PointD a, PointD b) : this(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)) { }
    public bool Contains(PointD p, double padding = 0) => p.X >= X - padding && p.Y >= Y - padding && p.X <= X + Width + padding && p.Y <= Y + Height + padding;
    public PointD[] Corners => [new(X, Y), new(X + Width, Y), new(X + Width, Y + Height), new(X, Y + Height)];
    /// <summary>
    /// Disjoint rectangles yield zero width or height instead of a negative size.
    /// </summary>
    public RectD Intersection(RectD r) { double l = Math.Max(X, r.X), t = Math.Max(Y, r.Y); return new(l, t, Math.Max(0, Math.Min(X + Width, r.X + r.Width) - l), Math.Max(0, Math.Min(Y + Height, r.Y + r.Height) - t)); }
}
