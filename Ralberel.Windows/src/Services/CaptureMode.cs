/*
 * Names the three capture modes that callers pass to the capture service.
 */
namespace Ralberel.Windows.Services;

public enum CaptureMode
{
    Crosshair,
    FullScreen,
    Window,
}
