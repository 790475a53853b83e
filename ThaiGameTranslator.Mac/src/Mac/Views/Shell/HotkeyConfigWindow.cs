using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Views.Shell;

/// <summary>
/// The global-hotkey dialog: one row per action showing its chord. Clicking a chord waits for the
/// next key (Esc keeps the old one; a bare modifier or a key macOS cannot bind is ignored). Save
/// refuses two actions on one chord; otherwise it closes with true and fills <see cref="Result"/>.
/// </summary>
public sealed class HotkeyConfigWindow : Window
{
    private const string CapturePrompt = "กดปุ่มที่ต้องการ...";

    private readonly IReadOnlyList<MacHotkeySpec> _specs;
    private readonly Dictionary<MacHotkeyAction, string> _keys;
    private readonly Dictionary<MacHotkeyAction, Button> _buttons = new();
    private readonly TextBlock _warning = new() { Foreground = Brush.Parse("#FB7185"), FontSize = 12, TextWrapping = TextWrapping.Wrap };

    public HotkeyConfigWindow(IReadOnlyList<MacHotkeySpec> specs)
    {
        _specs = specs;
        _keys = specs.ToDictionary(s => s.Action, s => s.KeyName);
        Title = "ตั้งคีย์ลัด";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        body.Children.Add(new TextBlock { Text = "ตั้งคีย์ลัดทั่วระบบ", FontSize = 18, FontWeight = FontWeight.Bold });
        foreach (var spec in specs)
        {
            var chord = new Button { MinWidth = 110, Focusable = false };
            chord.Click += (_, _) => BeginCapture(spec.Action);
            _buttons[spec.Action] = chord;
            var row = new DockPanel();
            DockPanel.SetDock(chord, Dock.Right);
            row.Children.Add(chord);
            row.Children.Add(new TextBlock { Text = spec.Label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(row);
        }
        body.Children.Add(_warning);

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
            e.Handled = true;
            if (Capturing != null) HandleKey(Normalize(e.Key, e.PhysicalKey));
            else if (e.Key == Key.Escape) Close(false);
            else e.Handled = false;
        };
        Refresh();
    }

    /// <summary>The action waiting for its new key, or null.</summary>
    public MacHotkeyAction? Capturing { get; private set; }

    /// <summary>The duplicate-chord line; empty when every chord is distinct.</summary>
    public string Warning => _warning.Text ?? string.Empty;

    /// <summary>The saved key of every action; null until Save succeeds.</summary>
    public IReadOnlyDictionary<MacHotkeyAction, string>? Result { get; private set; }

    public string ButtonText(MacHotkeyAction action) => Capturing == action ? CapturePrompt : Display(action);

    public void BeginCapture(MacHotkeyAction action)
    {
        Capturing = action;
        Refresh();
    }

    /// <summary>The next key while capturing: Esc ends it and keeps the old key; a key macOS can bind
    /// becomes the action's key; anything else is ignored and capturing goes on.</summary>
    public void HandleKey(Key key)
    {
        if (Capturing is not { } action) return;
        if (key == Key.Escape)
        {
            Capturing = null;
            Refresh();
            return;
        }
        if (!MacGlobalHotkeys.TryGetKeyCode(key.ToString(), out _)) return;
        _keys[action] = key.ToString();
        Capturing = null;
        Refresh();
    }

    /// <summary>The key a press means: layouts that report no key fall back to the physical key.</summary>
    public static Key Normalize(Key key, PhysicalKey physical)
    {
        if (key != Key.None) return key;
        string name = physical.ToString();
        if (name.StartsWith("Digit", StringComparison.Ordinal)) name = "D" + name[5..];
        return Enum.TryParse(name, out Key mapped) ? mapped : Key.None;
    }

    public bool Save()
    {
        Refresh();
        if (Warning.Length > 0) return false;
        Result = new Dictionary<MacHotkeyAction, string>(_keys);
        Close(true);
        return true;
    }

    private string Display(MacHotkeyAction action) =>
        MacGlobalHotkeys.DisplayFor(_specs.First(s => s.Action == action).Modifiers, _keys[action]);

    private void Refresh()
    {
        foreach (var (action, button) in _buttons) button.Content = ButtonText(action);
        var clash = _specs.GroupBy(s => Display(s.Action)).FirstOrDefault(g => g.Count() > 1);
        _warning.Text = clash is null
            ? string.Empty
            : $"คีย์ลัดซ้ำ: {clash.Key} ใช้กับ {string.Join(" และ ", clash.Select(s => s.Label))}";
    }
}
