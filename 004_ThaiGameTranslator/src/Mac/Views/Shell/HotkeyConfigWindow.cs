using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Views.Shell;

/// <summary>
/// The global-hotkey dialog: one key field per action beside its fixed modifiers. Save closes with
/// true and fills <see cref="Result"/> (action → key name) once every key is one macOS knows.
/// </summary>
public sealed class HotkeyConfigWindow : Window
{
    private readonly List<(MacHotkeySpec Spec, TextBox Key)> _rows = new();
    private readonly TextBlock _error = new() { Foreground = Brush.Parse("#FB7185"), FontSize = 12, TextWrapping = TextWrapping.Wrap };

    public HotkeyConfigWindow(IReadOnlyList<MacHotkeySpec> specs)
    {
        Title = "ตั้งคีย์ลัด";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        body.Children.Add(new TextBlock { Text = "ตั้งคีย์ลัดทั่วระบบ", FontSize = 18, FontWeight = FontWeight.Bold });
        foreach (var spec in specs)
        {
            var key = new TextBox { Text = spec.KeyName, Width = 90, MaxLength = 12 };
            var row = new DockPanel();
            DockPanel.SetDock(key, Dock.Right);
            row.Children.Add(key);
            row.Children.Add(new TextBlock
            {
                Text = $"{spec.Label}   ({MacGlobalHotkeys.DisplayFor(spec.Modifiers, string.Empty)} + ปุ่ม)",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            body.Children.Add(row);
            _rows.Add((spec, key));
        }
        body.Children.Add(_error);

        var save = new Button { Content = "บันทึก" };
        save.Classes.Add("primary");
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = "ยกเลิก" };
        cancel.Click += (_, _) => Close(false);
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, save },
        });
        Content = body;
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close(false);
        };
    }

    /// <summary>The saved key of every action; null until Save succeeds.</summary>
    public IReadOnlyDictionary<MacHotkeyAction, string>? Result { get; private set; }

    private void Save()
    {
        var keys = _rows.ToDictionary(r => r.Spec.Action, r => (r.Key.Text ?? string.Empty).Trim());
        var unknown = _rows.Where(r => !MacGlobalHotkeys.TryGetKeyCode(keys[r.Spec.Action], out _)).ToList();
        if (unknown.Count > 0)
        {
            _error.Text = "ไม่รู้จักปุ่ม: " + string.Join(", ", unknown.Select(r => r.Spec.Label));
            return;
        }
        Result = keys;
        Close(true);
    }
}
