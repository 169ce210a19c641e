/*
 * Captures screen pixels as PNG bytes in three modes: the whole monitor under the cursor, a region
 * picked on a frozen copy of that monitor, or one top-level window chosen from a list.
 * CaptureAsync runs every mode. It hides the owner window, reads pixels through GDI into a 32-bit
 * DIB via ReadPixels, and restores the owner in its finally block. Region mode grabs the full
 * monitor first and shows it in RegionOverlay, so the crop comes from that frozen image. Window
 * capture runs on a worker thread with a timeout, and the busy and pendingWindowCapture fields
 * refuse overlapping calls.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralberel.Core;

namespace Ralberel.Windows.Services;

public sealed class WindowsCaptureService : ICaptureService
{
    /// <summary>
    /// Stays set for the whole of CaptureAsync, so a second call fails at once instead of hiding
    /// and restoring the owner a second time.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Outlives a timed-out call. After the 8-second wait gives up, the worker task keeps running,
    /// and later window captures are refused until it finishes.
    /// </summary>
    private Task<byte[]>? pendingWindowCapture;

    /// <summary>
    /// Returns PNG bytes, or null when the user dismisses the picker or the overlay. Cancelling ct
    /// before or during the waits throws. Cancelling it while the overlay is open closes the
    /// overlay, and the method returns null.
    /// </summary>
    public async Task<byte[]?> CaptureAsync(CaptureMode mode, Window owner, CancellationToken ct = default)
    {
        if (busy) throw new InvalidOperationException("正在進行另一個速拍。");
        busy = true;
        // Recorded before any hiding so finally can put the owner back as it was. A hidden owner
        // stays hidden, and a minimized one is shown again in its minimized state.
        var wasVisible = owner.IsVisible; var wasActive = owner.IsActive; var previousState = owner.WindowState;
        try
        {
            ct.ThrowIfCancellationRequested();
            if (mode == CaptureMode.Window)
            {
                if (pendingWindowCapture is { IsCompleted: false })
                {
                    throw new IOException("上一個視窗仍未回應擷取。可以改用全螢幕／框選，或稍後再試。");
                }
                var picker = new WindowPicker(owner);
                if (picker.ShowDialog() != true || picker.Selected == 0)
                {
                    return null;
                }
                // The 180 ms pause after Hide lets the owner leave the screen before pixels are
                // read. A cancelled ct ends the wait with an exception, and finally shows the
                // owner again.
                owner.Hide(); await Task.Delay(180, ct);
                var target = picker.Selected;
                pendingWindowCapture = Task.Run(() => CaptureWindow(target), ct);
                try
                {
                    // WaitAsync only stops waiting. On timeout or cancellation the capture itself
                    // keeps running, which is what the IsCompleted check above guards against.
                    return await pendingWindowCapture.WaitAsync(TimeSpan.FromSeconds(8), ct);
                }
                catch (TimeoutException ex)
                {
                    throw new IOException("視窗擷取逾時；目前文件未改動。請改用全螢幕／框選。", ex);
                }
            }
            // Full-screen and region modes work on the monitor under the pointer, using its
            // rectangle in screen coordinates.
            Native.GetCursorPos(out var point);
            var monitor = Native.MonitorFromPoint(point, 2);
            var info = new Native.MonitorInfo { Size = Marshal.SizeOf<Native.MonitorInfo>() };
            if (!Native.GetMonitorInfo(monitor, ref info)) throw Native.Error("無法讀取螢幕座標。");

            owner.Hide(); await Task.Delay(180, ct);
            var bounds = info.Monitor;
            // The monitor is grabbed even in region mode, so the overlay shows a still picture and
            // the crop below uses that same image.
            var full = CaptureScreen(bounds);
            if (mode == CaptureMode.FullScreen) return full;

            var image = Decode(full);
            var overlay = new RegionOverlay(bounds, image);
            // Cancellation closes the overlay through its dispatcher, so ShowDialog returns
            // without a selection. Disposing tie removes the registration once the dialog ends.
            using var tie = ct.Register(() => overlay.Dispatcher.BeginInvoke(overlay.Close));
            if (overlay.ShowDialog() != true || overlay.Selection is not { } region) return null;
            // region is in pixels relative to the monitor, which is the decoded image's own pixel
            // grid, so it crops directly.
            var crop = new CroppedBitmap(image, region);
            return Encode(crop);
        }
        finally
        {
            busy = false;
            if (wasVisible)
            {
                owner.Show();
                owner.WindowState = previousState;
                if (wasActive) owner.Activate();
            }
        }
    }

    /// <summary>
    /// OnLoad reads every pixel before the stream is disposed. Freeze makes the frame usable from
    /// other threads, such as the pool thread in CaptureWindow.
    /// </summary>
    public static BitmapSource Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0]; frame.Freeze(); return frame;
    }

    private static byte[] Encode(BitmapSource bitmap)
    {
        using var stream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Copies the monitor rectangle from the desktop DC into a new bitmap. The desktop DC is
    /// released even when ReadPixels throws.
    /// </summary>
    private static byte[] CaptureScreen(Native.Rect bounds)
    {
        var screen = Native.GetDC(0);
        if (screen == 0) throw Native.Error("無法取得螢幕擷取內容。");
        try
        {
            // Bitmap point 0,0 receives screen point bounds.Left,bounds.Top, so a monitor left of
            // the primary, with a negative Left, is read correctly.
            return ReadPixels(screen, bounds.Width, bounds.Height,
                hdc => Native.BitBlt(hdc, 0, 0, bounds.Width, bounds.Height, screen, bounds.Left, bounds.Top, 0x00CC0020 | 0x40000000));
        }
        finally { Native.ReleaseDC(0, screen); }
    }

    /// <summary>
    /// The checks run in order: window gone or minimized, then display affinity, then bounds. A
    /// failed affinity query does not count as blocked.
    /// </summary>
    private static byte[] CaptureWindow(nint hwnd)
    {
        if (!Native.IsWindow(hwnd) || Native.IsIconic(hwnd)) throw new IOException("視窗已關閉或最小化，請重新選擇。");
        if (Native.GetWindowDisplayAffinity(hwnd, out var affinity) && affinity != 0) throw new IOException("此視窗禁止擷取。");
        if (!Native.GetWindowRect(hwnd, out var bounds)) throw Native.Error("無法讀取視窗範圍。");
        var screen = Native.GetDC(0);
        if (screen == 0) throw Native.Error("無法建立視窗擷取。");
        try
        {
            // PrintWindow draws the whole window at the bitmap origin, so the DIB is sized from
            // GetWindowRect. rejectBlank turns an all-black result into an error.
            var bytes = ReadPixels(screen, bounds.Width, bounds.Height, hdc => Native.PrintWindow(hwnd, hdc, 0x2), true);
            // When the DWM query into frame succeeds, the image is trimmed to frame, taken
            // relative to the window rectangle. If the query fails, the uncropped image is
            // returned.
            if (Native.DwmGetWindowAttribute(hwnd, 9, out var frame, Marshal.SizeOf<Native.Rect>()) == 0)
            {
                // Example: bounds Left 100 and Width 800, frame Left 107 and Width 786. That gives
                // left 7 and width min(786, 793) = 786, which trims 7 pixels on the left. The
                // Math.Max and Math.Min calls keep the crop inside the bitmap.
                var left = Math.Max(0, frame.Left - bounds.Left); var top = Math.Max(0, frame.Top - bounds.Top);
                var width = Math.Min(frame.Width, bounds.Width - left); var height = Math.Min(frame.Height, bounds.Height - top);
                if (width > 0 && height > 0) bytes = Encode(new CroppedBitmap(Decode(bytes), new Int32Rect(left, top, width, height)));
            }
            return bytes;
        }
        finally { Native.ReleaseDC(0, screen); }
    }

    private static byte[] ReadPixels(nint screen, int width, int height, Func<nint, bool> capture, bool rejectBlank = false)
    {
        // Sizes are checked before any allocation. The long product keeps width*height from
        // overflowing int when both sides are large.
        if (width <= 0 || height <= 0 || width > RalberelDocument.MaximumSide || height > RalberelDocument.MaximumSide || (long)width * height > RalberelDocument.MaximumPixels)
        {
            throw new IOException("擷取超過支援的 40MP／16000 像素限制。");
        }
        var dc = Native.CreateCompatibleDC(screen); if (dc == 0) throw Native.Error("無法配置擷取記憶體。");
        nint dib = 0, oldObject = 0;
        try
        {
            // A negative height makes the DIB top-down. Its bytes are then already in row order
            // for BitmapSource.Create with stride width*4.
            var header = new Native.BitmapInfo { Header = new() { Size = (uint)Marshal.SizeOf<Native.BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 } };
            dib = Native.CreateDIBSection(screen, ref header, 0, out var pixels, 0, 0);
            if (dib == 0) throw Native.Error("無法配置擷取像素。");
            // The previous object is kept so finally can select it back before the DIB is deleted.
            oldObject = Native.SelectObject(dc, dib);
            // capture draws into the memory DC. A false result becomes an IOException carrying the
            // last Win32 error.
            if (!capture(dc)) throw Native.Error("此畫面無法擷取，可能受內容保護或應用程式不支援。請改用全螢幕或框選。");
            var pixelBytes = new byte[checked(width * height * 4)];
            Marshal.Copy(pixels, pixelBytes, 0, pixelBytes.Length);
            if (rejectBlank)
            {
                var hasColor = false;
                // Only the three colour bytes of each 4-byte pixel are tested, and the fourth is
                // ignored, like Bgr32 below. The loop stops at the first non-black pixel.
                for (var i = 0; i < pixelBytes.Length && !hasColor; i += 4) hasColor = pixelBytes[i] != 0 || pixelBytes[i + 1] != 0 || pixelBytes[i + 2] != 0;
                if (!hasColor) throw new IOException("視窗只回傳全黑影像；未取代目前文件。請改用全螢幕或框選。");
            }
            return Encode(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixelBytes, width * 4));
        }
        finally
        {
            // The old object is reselected, then the DIB is deleted, then the DC, so the DIB is no
            // longer selected when it is deleted.
            if (oldObject != 0) Native.SelectObject(dc, oldObject);
            if (dib != 0) Native.DeleteObject(dib);
            Native.DeleteDC(dc);
        }
    }

    /// <summary>
    /// A modal list of other top-level windows. The handle of the chosen entry is read through
    /// Selected after ShowDialog returns true.
    /// </summary>
    private sealed class WindowPicker : Window
    {
        private readonly ListBox list = new() { DisplayMemberPath = nameof(WindowEntry.Title), MinHeight = 260 };
        /// <summary>
        /// 0 means nothing is selected. The button and a double-click close with success only when
        /// the value is non-zero.
        /// </summary>
        public nint Selected => list.SelectedItem is WindowEntry entry ? entry.Handle : 0;
        public WindowPicker(Window owner)
        {
            Owner = owner; Title = "選擇視窗速拍"; Width = 480; Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var button = new Button { Content = "擷取選取視窗", Padding = new(14, 8, 14, 8), Margin = new(0, 12, 0, 0) };
            button.Click += (_, _) => { if (Selected != 0) DialogResult = true; };
            DockPanel.SetDock(button, Dock.Bottom);
            var panel = new DockPanel { Margin = new(16) };
            panel.Children.Add(button); panel.Children.Add(list);
            Content = panel;
            // Runs once in the constructor, so the list is a snapshot. It skips windows of this
            // process, hidden or minimized windows, windows whose DWM attribute read as cloaked is
            // non-zero, and untitled windows. Returning true continues enumeration.
            Native.EnumWindows((hwnd, _) =>
            {
                Native.GetWindowThreadProcessId(hwnd, out var pid);
                if (pid == Environment.ProcessId || !Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd)) return true;
                if (Native.DwmGetWindowAttributeInt(hwnd, 14, out var cloaked, 4) == 0 && cloaked != 0) return true;
                var text = new StringBuilder(512); Native.GetWindowText(hwnd, text, text.Capacity);
                if (text.Length > 0) list.Items.Add(new WindowEntry(hwnd, text.ToString()));
                return true;
            }, 0);
            list.MouseDoubleClick += (_, _) => { if (Selected != 0) DialogResult = true; };
            // Escape closes with no DialogResult, so ShowDialog returns false and CaptureAsync
            // returns null.
            PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        }
    }

    private sealed record WindowEntry(nint Handle, string Title);

    /// <summary>
    /// A borderless topmost window over the captured monitor. It supports a drag, or a click
    /// followed by a second click, and reports Selection in monitor pixels.
    /// </summary>
    private sealed class RegionOverlay : Window
    {
        private readonly Native.Rect bounds;
        private readonly RegionVisual surface;
        /// <summary>
        /// start is set by the first press. dragging tells a drag apart from click-then-click
        /// selection.
        /// </summary>
        private Point? start;
        private bool dragging;

        public Int32Rect? Selection { get; private set; }
        public RegionOverlay(Native.Rect bounds, BitmapSource image)
        {
            this.bounds = bounds; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false; Topmost = true; Background = Brushes.Black; Cursor = System.Windows.Input.Cursors.Cross;
            WindowStartupLocation = WindowStartupLocation.Manual;
            surface = new RegionVisual(image) { Selection = null }; Content = surface;
            // Placed and sized in pixels through SetWindowPos once the handle exists, so it covers
            // exactly the captured monitor.
            SourceInitialized += (_, _) => Native.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, new IntPtr(-1),
                bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x0040);
            PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); } };
            MouseLeftButtonDown += (_, e) =>
            {
                // A press while a start point exists and no drag is under way is the second click,
                // and it completes the selection.
                if (start is not null && !dragging) { Finish(Position()); return; }
                start = Position(); surface.Selection = new Rect(start.Value, start.Value); CaptureMouse();
            };
            MouseMove += (_, e) =>
            {
                if (start is not { } origin) return; var end = Position();
                // Moving more than 3 pixels with the button held marks a drag. The same move with
                // the button up clears dragging, which keeps click-then-click mode working.
                if ((end - origin).Length > 3) dragging = e.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
                surface.Selection = new Rect(origin, end); surface.InvalidateVisual();
            };
            MouseLeftButtonUp += (_, _) => { ReleaseMouseCapture(); if (dragging) Finish(Position()); };
        }

        /// <summary>
        /// Reads the cursor from the OS, not the event, so the point is in pixels relative to the
        /// monitor, clamped to 0..Width and 0..Height.
        /// </summary>
        private Point Position()
        {
            Native.GetCursorPos(out var point);
            return new(Math.Clamp(point.X - bounds.Left, 0, bounds.Width),
                Math.Clamp(point.Y - bounds.Top, 0, bounds.Height));
        }

        private void Finish(Point end)
        {
            if (start is not { } origin) return;
            var rect = new Rect(origin, end);
            // Rect normalises reversed corners. For example, origin (50,40) and end (10,10) give x
            // 10, y 10, width 40, height 30. Each side is capped so x+width stays within the
            // monitor.
            var x = (int)Math.Floor(rect.X); var y = (int)Math.Floor(rect.Y);
            var width = Math.Min(bounds.Width - x, (int)Math.Ceiling(rect.Width));
            var height = Math.Min(bounds.Height - y, (int)Math.Ceiling(rect.Height));
            // A selection under 2 pixels on either side is ignored, and the overlay stays open.
            if (width < 2 || height < 2) return;
            Selection = new Int32Rect(x, y, width, height);
            DialogResult = true;
        }
    }

    /// <summary>
    /// Draws the frozen image dimmed, with the selected area redrawn undimmed, outlined, and
    /// labelled with its size.
    /// </summary>
    private sealed class RegionVisual(BitmapSource image) : FrameworkElement
    {
        public Rect? Selection { get; set; }
        protected override void OnRender(DrawingContext dc)
        {
            // Selection is in image pixels and the element in device-independent units. For
            // example, a 1920-pixel image shown 1280 wide gives scaleX 0.667, so pixel X 300 is
            // drawn at 200.
            var scaleX = ActualWidth / image.PixelWidth; var scaleY = ActualHeight / image.PixelHeight;
            dc.DrawImage(image, new Rect(0, 0, ActualWidth, ActualHeight));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(95, 0, 0, 0)), null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (Selection is { } sel)
            {
                var screenRect = new Rect(sel.X * scaleX, sel.Y * scaleY, sel.Width * scaleX, sel.Height * scaleY);
                // The clip redraws the full image only inside the selection, which removes the
                // dark veil there.
                dc.PushClip(new RectangleGeometry(screenRect));
                dc.DrawImage(image, new Rect(0, 0, ActualWidth, ActualHeight));
                dc.Pop();
                dc.DrawRectangle(null, new Pen(Brushes.White, 1), screenRect);
                var text = new FormattedText($"{Math.Round(sel.Width)} × {Math.Round(sel.Height)}  •  Esc 取消", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Microsoft JhengHei UI"), 14, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The label sits 8 units under the selection but is clamped so it stays fully
                // inside the element, even for a selection at the bottom edge.
                var origin = new Point(Math.Clamp(screenRect.Left, 0, Math.Max(0, ActualWidth - text.Width - 12)),
                    Math.Clamp(screenRect.Bottom + 8, 0, Math.Max(0, ActualHeight - text.Height - 10)));
                dc.DrawRectangle(Brushes.Black, null, new Rect(origin.X - 4, origin.Y - 2, text.Width + 8, text.Height + 4));
                dc.DrawText(text, origin);
            }
        }
    }

    private static class Native
    {
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll")] public static extern nint MonitorFromPoint(Point point, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
        [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint dc);
        [DllImport("gdi32.dll", SetLastError = true)] public static extern nint CreateCompatibleDC(nint dc);
        [DllImport("gdi32.dll", SetLastError = true)] public static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint bits, nint section, uint offset);
        [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint dc);
        [DllImport("gdi32.dll", SetLastError = true)] public static extern bool BitBlt(nint dst, int x, int y, int width, int height, nint src, int sx, int sy, uint operation);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out Rect rect);
        [DllImport("user32.dll")] public static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);
        [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc callback, nint param);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(nint hwnd, StringBuilder text, int size);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(nint hwnd, int attr, out Rect value, int size);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] public static extern int DwmGetWindowAttributeInt(nint hwnd, int attr, out int value, int size);
        /// <summary>
        /// Wraps the last Win32 error, which is only meaningful right after a call declared with
        /// SetLastError.
        /// </summary>
        public static Exception Error(string message) => new IOException(message, new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
        public struct Point { public int X, Y; }
        public struct Rect { public int Left, Top, Right, Bottom; public readonly int Width => Right - Left; public readonly int Height => Bottom - Top; }
        /// <summary>
        /// Size must hold the struct size before GetMonitorInfo is called, as CaptureAsync sets it.
        /// </summary>
        public struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }
        public struct BitmapInfoHeader { public uint Size; public int Width, Height; public ushort Planes, BitCount; public uint Compression, SizeImage; public int XPelsPerMeter, YPelsPerMeter; public uint ClrUsed, ClrImportant; }
        public struct BitmapInfo { public BitmapInfoHeader Header; public uint Color; }
        public delegate bool EnumProc(nint hwnd, nint param);
    }
}
