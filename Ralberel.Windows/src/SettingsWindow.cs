/*
 * Shows a modal WPF dialog that edits a copy of the user's Preferences. The constructor fills
 * every control from the current values. The shortcut field records its key through PreviewKeyDown
 * into virtualKey. OK runs Accept, which parses the numbers, builds a new Preferences and
 * validates it. Result and DialogResult are set only when validation passes; closing by any other
 * route leaves Result null.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralberel.Core;
using Ralberel.Windows.Services;

namespace Ralberel.Windows;

/// <summary>
/// Default style, tool letters, the global capture shortcut and launch at login. OK checks the
/// rules Preferences.Load applies and keeps the window open on an error.
/// </summary>
sealed class SettingsWindow : Window
{
    /// <summary>
    /// Kept so Accept can copy StartupPreferenceApplied and StartupAppliedCommand into the result
    /// unchanged, since this dialog does not edit them.
    /// </summary>
    readonly Preferences current;
    readonly ComboBox colour = new() { Width = 90 };
    /// <summary>
    /// The key box is read-only, so typing inserts no text; its text is written only by SetKey.
    /// </summary>
    readonly TextBox width = new() { Width = 60 }, fontSize = new() { Width = 60 }, key = new() { Width = 120, IsReadOnly = true };
    readonly CheckBox filled = new() { Content = "填滿" }, launch = new() { Content = "登入 Windows 時在背景啟動" };
    readonly Dictionary<ToolKind, TextBox> letters = [];
    readonly Dictionary<HotkeyModifiers, CheckBox> modifiers = [];
    /// <summary>
    /// The chosen shortcut key as a Windows virtual-key code; 0 means no shortcut. The key box only
    /// displays it.
    /// </summary>
    uint virtualKey;

    /// <summary>
    /// Stays null unless Accept succeeds, so callers should read it only after a true dialog
    /// result.
    /// </summary>
    public Preferences? Result { get; private set; }

    public SettingsWindow(Window owner, Preferences current, IReadOnlyDictionary<ToolKind, string> toolNames, IEnumerable<RgbaColor> palette)
    {
        this.current = current;
        Owner = owner; Title = "Ralberel 設定"; Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new(16) };

        panel.Children.Add(Heading(EditorIcons.Settings, "預設樣式"));
        // The saved colour is appended so it can be selected even when the palette lacks it;
        // Distinct drops the extra copy when the palette already has it.
        foreach (var c in palette.Append(current.Style.Color).Distinct())
            colour.Items.Add(new ComboBoxItem { Tag = c, Content = new Border { Width = 40, Height = 14, Background = new System.Windows.Media.SolidColorBrush(WindowsRenderer.ColorOf(c)) } });
        // First throws when nothing matches; appending the saved colour above guarantees an item
        // to find.
        colour.SelectedItem = colour.Items.Cast<ComboBoxItem>().First(i => (RgbaColor)i.Tag == current.Style.Color);
        // ToString and the double.TryParse in Accept both use the current culture, so an untouched
        // value parses back.
        width.Text = current.Style.Width.ToString();
        fontSize.Text = current.Style.FontSize.ToString();
        filled.IsChecked = current.Style.Filled;
        panel.Children.Add(Row(Label("顏色"), colour, Label("線寬"), width, Label("字級"), fontSize, filled));

        panel.Children.Add(Heading(EditorIcons.ForTool(ToolKind.Select), "工具快捷鍵"));
        var grid = new WrapPanel();
        foreach (var tool in Enum.GetValues<ToolKind>())
        {
            // An empty box means the tool has no letter; MaxLength keeps each entry to a single
            // character.
            var box = new TextBox { Width = 30, MaxLength = 1, Text = current.ToolKeys.GetValueOrDefault(tool, ""), CharacterCasing = CharacterCasing.Upper };
            letters[tool] = box;
            // The indexer throws if toolNames lacks any ToolKind value, so the caller must name
            // every tool.
            grid.Children.Add(Row(new TextBlock { Text = toolNames[tool], Width = 70, VerticalAlignment = VerticalAlignment.Center }, box));
        }
        panel.Children.Add(grid);

        panel.Children.Add(Heading(EditorIcons.Keyboard, "全域速拍快捷鍵"));
        var shortcut = Row();
        foreach (var (flag, name) in new[] { (HotkeyModifiers.Control, "Ctrl"), (HotkeyModifiers.Alt, "Alt"), (HotkeyModifiers.Shift, "Shift"), (HotkeyModifiers.Windows, "Win") })
        {
            // Each box shows whether its flag bit is set in the stored mask; a mask of
            // Control|Shift checks just those two.
            modifiers[flag] = new CheckBox { Content = name, IsChecked = (current.GlobalCaptureModifiers & (uint)flag) != 0, Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            shortcut.Children.Add(modifiers[flag]);
        }
        SetKey(current.GlobalCaptureVirtualKey);
        // The field records the pressed key as its virtual key; Delete or Backspace clears it.
        key.PreviewKeyDown += (_, e) =>
        {
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+F yields F here.
            var pressed = e.Key == Key.System ? e.SystemKey : e.Key;
            // Tab is not handled, so focus can still move out of the field.
            if (pressed is Key.Tab) return;
            e.Handled = true;
            // Modifier keys alone change nothing, so pressing Ctrl before a letter keeps the old
            // key; modifiers come only from the check boxes.
            if (pressed is Key.Delete or Key.Back) SetKey(0);
            else if (pressed is not (Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin))
                SetKey((uint)KeyInterop.VirtualKeyFromKey(pressed));
        };
        shortcut.Children.Add(key);
        panel.Children.Add(shortcut);
        panel.Children.Add(new TextBlock { Text = "按下按鍵以設定；Delete 清除（無快捷鍵）。", Foreground = System.Windows.Media.Brushes.Gray, Margin = new(0, 2, 0, 8) });

        launch.IsChecked = current.LaunchAtLogin;
        panel.Children.Add(launch);

        var ok = new Button { Content = "確定", IsDefault = true, Width = 80, Margin = new(0, 0, 8, 0) };
        // IsCancel closes the window without calling Accept, so Result stays null.
        var cancel = new Button { Content = "取消", IsCancel = true, Width = 80 };
        // OK does not close the window itself; Accept closes it only when the values pass.
        ok.Click += (_, _) => Accept();
        var buttons = Row(ok, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new(0, 16, 0, 0);
        panel.Children.Add(buttons);
        Content = panel;
    }

    static FrameworkElement Heading(string icon, string title) => new ContentControl { Content = EditorIcons.Content(icon, title), FontWeight = FontWeights.Bold, Margin = new(0, 10, 0, 6) };
    static TextBlock Label(string text) => new() { Text = text, Margin = new(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 8, 2) };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    void SetKey(uint value)
    {
        virtualKey = value;
        // The box shows the WPF Key name for the code, or nothing when it is 0.
        key.Text = value == 0 ? "" : KeyInterop.KeyFromVirtualKey((int)value).ToString();
    }

    void Accept()
    {
        // Only the parsing is checked here; range limits are left to Validate.
        if (!double.TryParse(width.Text, out var strokeWidth) || !double.TryParse(fontSize.Text, out var size))
        {
            MessageBox.Show(this, "線寬與字級必須是數字。", "Ralberel");
            return;
        }
        // Empty letter boxes are left out of ToolKeys. The checked modifier flags are OR'ed into
        // one mask, so Ctrl and Alt give Control|Alt.
        var next = new Preferences
        {
            Style = new() { Color = (RgbaColor)((ComboBoxItem)colour.SelectedItem).Tag, Width = strokeWidth, FontSize = size, Filled = filled.IsChecked == true },
            ToolKeys = letters.Where(l => l.Value.Text.Length > 0).ToDictionary(l => l.Key, l => l.Value.Text),
            GlobalCaptureVirtualKey = virtualKey,
            GlobalCaptureModifiers = modifiers.Where(m => m.Value.IsChecked == true).Aggregate(0u, (bits, m) => bits | (uint)m.Key),
            LaunchAtLogin = launch.IsChecked == true,
            StartupPreferenceApplied = current.StartupPreferenceApplied,
            StartupAppliedCommand = current.StartupAppliedCommand,
        };
        // Validate applies the same rules as Preferences.Load. On an InvalidDataException the
        // message is shown and the dialog stays open; other exception types propagate.
        try { next.Validate(); }
        catch (InvalidDataException ex)
        {
            MessageBox.Show(this, ex.Message, "Ralberel");
            return;
        }
        // Result is set before DialogResult because setting DialogResult closes the dialog, and
        // the caller reads Result after ShowDialog returns.
        Result = next;
        DialogResult = true;
    }
}
