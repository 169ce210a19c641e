/*
 * Adds screen capture and background running to the main window. The toolbar buttons, the mode
 * menu and a global shortcut all lead to Capture, which loads the returned PNG bytes as an image.
 * The shortcut is registered once the window handle exists and again after settings change, and a
 * message hook turns its WM_HOTKEY into a show-and-capture. While a shortcut is registered,
 * closing only hides the window, so ExitProgram sets a flag first to really close. At start the
 * per-user Run registry entry is matched to the launch-at-login preference, and the command
 * written is recorded.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using Ralberel.Core;
using Ralberel.Windows.Services;

namespace Ralberel.Windows;

/// <summary>
/// Screen capture, the global capture shortcut, the background mode, launch at login and the
/// settings window.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The same id is passed to RegisterHotKey and UnregisterHotKey and compared with wParam in
    /// WindowMessage, so all three must agree.
    /// </summary>
    const int HotkeyId = 0x5242;
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "Ralberel";
    readonly ICaptureService captureService = new WindowsCaptureService();
    bool hotkeyRegistered, hotkeyErrorShown, exiting;

    /// <summary>
    /// The path is quoted so a folder with spaces still parses. This exact string is written to the
    /// Run entry and recorded as StartupAppliedCommand.
    /// </summary>
    static string StartupCommand => $"\"{Environment.ProcessPath}\" --background";

    void InitializeCapture()
    {
        SourceInitialized += (_, _) =>
        {
            // The handle exists only from SourceInitialized on. Before that, RegisterHotkey sees
            // handle 0 and returns without registering.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessage);
            RegisterHotkey();
        };
        // While the shortcut can bring the window back, closing it only hides it.
        Closing += (_, e) =>
        {
            // When no shortcut is registered, there would be no way to bring a hidden window back,
            // so the close goes ahead.
            if (exiting || !hotkeyRegistered) return;
            e.Cancel = true;
            FinishText(true);
            Hide();
        };
        ApplyStartupPreference();
    }

    void AddCaptureButtons()
    {
        AddButton(EditorIcons.Capture, "速拍", "框選速拍", () => Capture(CaptureMode.Crosshair));
        var modes = new ContextMenu();
        foreach (var (mode, name) in new[] { (CaptureMode.Crosshair, "框選"), (CaptureMode.FullScreen, "全螢幕"), (CaptureMode.Window, "視窗") })
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => Capture(mode);
            modes.Items.Add(item);
        }
        // The chevron's own action is empty. Its Click handler opens the mode menu with the
        // chevron as its placement target.
        var chevron = AddButton(EditorIcons.Chevron, "", "選擇速拍方式", () => { });
        chevron.Click += (_, _) => { modes.PlacementTarget = chevron; modes.IsOpen = true; };
    }

    void AddMenuItem(string icon, string title, Action run)
    {
        var item = new MenuItem { Header = title, Icon = EditorIcons.Glyph(icon, 16) };
        item.Click += (_, _) => run();
        moreMenu.Items.Add(item);
    }

    /// <summary>A cancelled capture changes nothing; the picture opens like a pasted image.</summary>
    async void Capture(CaptureMode mode)
    {
        try
        {
            FinishText(true);
            // A null result means the capture was cancelled, and nothing is loaded.
            if (await captureService.CaptureAsync(mode, this) is not { } bytes) return;
            LoadImage(bytes, $"速拍 {DateTime.Now:yyyy-MM-dd HHmmss}.png");
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    void ExitProgram()
    {
        exiting = true;
        Close();
    }

    nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // WM_HOTKEY carries the shortcut id in wParam. Other messages return with handled still
        // false, so WPF keeps processing them.
        if (message != 0x0312 || wParam != HotkeyId) return 0;
        handled = true;
        ShowAndActivate();
        Capture(CaptureMode.Crosshair);
        return 0;
    }

    /// <summary>Registers the preference's shortcut on the window handle, replacing an earlier one.</summary>
    void RegisterHotkey()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == 0) return;
        // The old registration is removed first so a changed shortcut replaces it. The flag is
        // cleared whether or not that succeeds.
        if (hotkeyRegistered) Native.UnregisterHotKey(handle, HotkeyId);
        hotkeyRegistered = false;
        // A key of 0 means no shortcut. hotkeyRegistered stays false, so closing the window really
        // closes it.
        if (preferences.GlobalCaptureVirtualKey == 0) return;
        // 0x4000 is MOD_NOREPEAT: holding the keys captures once.
        hotkeyRegistered = Native.RegisterHotKey(handle, HotkeyId, preferences.GlobalCaptureModifiers | 0x4000, preferences.GlobalCaptureVirtualKey);
        if (hotkeyRegistered) return;
        // This is read straight after the call. That works because RegisterHotKey is declared with
        // SetLastError = true.
        var error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // While hidden in background mode, the failure goes only to diagnostics. Otherwise the
        // dialog is queued on the dispatcher and shown at most once per run.
        if (background && !IsVisible) diagnostics.Write("hotkey-register-failed", error);
        else if (!hotkeyErrorShown)
        {
            hotkeyErrorShown = true;
            Dispatcher.BeginInvoke(() => ShowError("無法註冊全域速拍快捷鍵，可能已被其他程式使用：" + error.Message));
        }
    }

    static string? ReadRunEntry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunValue) as string;
    }

    /// <summary>Writes the per-user Run entry, or removes it for null.</summary>
    static void WriteRunEntry(string? command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // With false, a missing value raises no error.
        if (command is null) key.DeleteValue(RunValue, false);
        else key.SetValue(RunValue, command);
    }

    /// <summary>
    /// The first start applies LaunchAtLogin; later starts rewrite an entry that still holds the
    /// recorded command when the portable folder has moved. An entry the user removed stays away.
    /// </summary>
    void ApplyStartupPreference()
    {
        if (smoke) return;
        try
        {
            var existing = ReadRunEntry();
            // On later starts, the entry is rewritten only when ShouldRepairMovedStartup allows it
            // and the entry differs from the current command, ignoring case. For example, an entry
            // still naming the old folder after the copy moved is replaced with the new path.
            if (!preferences.StartupPreferenceApplied) SetRunEntry(preferences.LaunchAtLogin);
            else if (BackgroundDecisions.ShouldRepairMovedStartup(existing, preferences.StartupAppliedCommand, preferences.LaunchAtLogin) &&
                     !string.Equals(existing, StartupCommand, StringComparison.OrdinalIgnoreCase))
                SetRunEntry(true);
        }
        catch (Exception ex) { diagnostics.Write("startup-entry-failed", ex); }
    }

    void SetRunEntry(bool launch)
    {
        WriteRunEntry(launch ? StartupCommand : null);
        preferences.StartupPreferenceApplied = true;
        // An empty recorded command marks that launch at login was turned off.
        preferences.StartupAppliedCommand = launch ? StartupCommand : "";
        preferences.Save(PreferencesPath);
    }

    void OpenSettings()
    {
        var dialog = new SettingsWindow(this, preferences, ToolNames, Palette);
        if (dialog.ShowDialog() != true || dialog.Result is not { } next) return;
        var launchChanged = next.LaunchAtLogin != preferences.LaunchAtLogin;
        // If Guard reports that saving failed, the old preferences stay in effect and nothing
        // below runs.
        if (!Guard(() => next.Save(PreferencesPath))) return;
        preferences = next;
        canvas.CurrentStyle = EditorCanvas.Clone(preferences.Style);
        // The toolbar is rebuilt so its style choices and tool tips show the new values.
        toolbar.Children.Clear();
        BuildToolbar();
        UpdateToolButtons();
        UpdateUndo();
        RegisterHotkey();
        // The Run entry is touched only when the launch-at-login choice itself changed.
        if (launchChanged) Guard(() => SetRunEntry(preferences.LaunchAtLogin));
    }

    static partial class Native
    {
        [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    }
}
