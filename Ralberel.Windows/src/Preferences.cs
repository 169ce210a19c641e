/*
 * Holds the user's annotation style, tool shortcut letters, global capture shortcut and startup
 * flags, and stores them as JSON. Load returns defaults when the file is absent; otherwise it
 * deserializes with the shared options and runs Validate, which throws InvalidDataException on any
 * bad value. Validate can also fill the global shortcut's virtual key from an older single-letter
 * setting, so a later Save writes the filled values. Save writes through a temporary file.
 */
using System.IO;
using System.Text.Json;
using Ralberel.Core;

namespace Ralberel.Windows;

public sealed class Preferences
{
    public AnnotationStyle Style { get; set; } = new();
    public Dictionary<ToolKind, string> ToolKeys { get; set; } = new()
    {
        [ToolKind.Select] = "V",
        [ToolKind.Arrow] = "A",
        [ToolKind.Text] = "T",
        [ToolKind.Line] = "L",
        [ToolKind.Rectangle] = "R",
        [ToolKind.Ellipse] = "U",
        [ToolKind.Eraser] = "E",
        [ToolKind.Pen] = "P",
        [ToolKind.Highlight] = "H",
        [ToolKind.Stamp] = "X",
        [ToolKind.Pixelate] = "C"
    };
    public string GlobalCaptureKey { get; set; } = "";
    public uint GlobalCaptureVirtualKey { get; set; }
    public uint GlobalCaptureModifiers { get; set; }
    public bool LaunchAtLogin { get; set; } = true;
    public bool StartupPreferenceApplied { get; set; }
    public string StartupAppliedCommand { get; set; } = "";

    public static Preferences Load(string path)
    {
        // A missing file is not an error and yields the defaults, but JSON that deserializes to
        // null throws.
        if (!File.Exists(path)) return new();
        var preferences = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), RalberelJson.Options) ?? throw new InvalidDataException("偏好設定無效。");
        preferences.Validate();
        return preferences;
    }

    /// <summary>
    /// The rules Load applies, also used by the settings window before it saves.
    /// </summary>
    public void Validate()
    {
        // Width must lie in 1..64 and font size in .1..512, both inclusive; NaN and infinities are
        // rejected by the IsFinite checks.
        if (!double.IsFinite(Style.Width) || Style.Width < 1 || Style.Width > 64 ||
            !double.IsFinite(Style.FontSize) || Style.FontSize < .1 || Style.FontSize > 512 ||
            !Style.Color.IsValid) throw new InvalidDataException("樣式設定無效。");
        // Each tool key must be one ASCII letter, and the Distinct count must match the dictionary
        // count, so "v" and "V" on two tools collide.
        if (ToolKeys.Values.Any(s => s.Length != 1 || !char.IsAsciiLetter(s[0])) ||
            ToolKeys.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ToolKeys.Count)
            throw new InvalidDataException("工具快捷鍵設定無效。");
        // When only the letter form is stored, the virtual key becomes that letter's uppercase
        // code, for example "k" becomes 'K' (75), and the modifiers become 7.
        if (GlobalCaptureVirtualKey == 0 && GlobalCaptureKey.Length == 1 && char.IsAsciiLetter(GlobalCaptureKey[0]))
        {
            GlobalCaptureVirtualKey = char.ToUpperInvariant(GlobalCaptureKey[0]);
            GlobalCaptureModifiers = 7u;
        }
        // A zero virtual key means no global shortcut and skips this check; any non-null message
        // from ShortcutError, which also receives the tool letters, becomes the exception text.
        if (GlobalCaptureVirtualKey != 0 && BackgroundDecisions.ShortcutError(
                GlobalCaptureVirtualKey, GlobalCaptureModifiers, ToolKeys.Values) is { } error)
            throw new InvalidDataException("全域快捷鍵無效：" + error);
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name keeps concurrent saves from writing the same file; the move with
        // overwrite replaces the target only after the full write succeeds, and the finally
        // removes the temporary file if the move never happened.
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try { File.WriteAllText(tmp, JsonSerializer.Serialize(this, RalberelJson.Options)); File.Move(tmp, path, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
