/*
 * Builds a small horizontal strip with a "⠿" drag handle and minus, plus and close buttons, and
 * turns user input into parameterless events for the mascot panel to act on. Button clicks map
 * directly to MinusClicked, PlusClicked and CloseClicked. A left-button press anywhere else on the
 * strip starts a drag that is reported as DragStarted, then DragMoved for each move, then
 * DragCompleted on release. The events carry no coordinates, so a listener that moves the mascot
 * must read pointer positions itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.Shell;

/// <summary>
/// แถบช่วย Mac ใน mascot panel เรียงแนวนอน: [⠿] [–] [+] [✕] (เท่า Windows).
/// ⠿ = "ลากแถบนี้" → ลากได้ทั้งแถบ (ยกเว้นปุ่ม) รายงานการลากผ่าน event
/// </summary>
public sealed class MacMascotStripWindow : OverlayWindowBase
{
    public event Action? MinusClicked;
    public event Action? PlusClicked;
    public event Action? CloseClicked;
    public event Action? DragStarted;
    public event Action? DragMoved;
    public event Action? DragCompleted;
    /// <summary>
    /// True from a left-button press outside any button until the next release; move and release
    /// handlers do nothing while it is false.
    /// </summary>
    private bool _dragging;

    // แต่ละปุ่ม compact (24×22 ต่อปุ่ม + กึ่งกลาง)
    public MacMascotStripWindow() : this(null) { }
    public MacMascotStripWindow(Action<string>? log)
        : base(new MacOverlayStyle(false, MacWindowLevel.Status, true, false,
               MacCollectionBehavior.Overlay, true, true), log, "CyvoVik mascot strip")
    {
        // Fixed size of 118 × 30 (3 * 30 + 28), enough for the handle and three 24-wide buttons
        // plus padding.
        Width = 3 * 30 + 28; Height = 30;
        // Every button built by StripButton carries the "strip" class, so this style and the hover
        // style below apply to all three; Focusable is false so a click does not take keyboard
        // focus.
        Styles.Add(new Style(x => x.OfType<Button>().Class("strip")) {
            Setters = { new Setter(WidthProperty, 24.0), new Setter(HeightProperty, 22.0),
                new Setter(PaddingProperty, new Thickness(0)), new Setter(BackgroundProperty, Brushes.Transparent),
                new Setter(BorderBrushProperty, Brushes.Transparent), new Setter(FontSizeProperty, 13.0),
                new Setter(FontWeightProperty, FontWeight.Bold), new Setter(FocusableProperty, false),
                new Setter(CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        // Mac: สี hover แสดง "ชั้น" (surface) แทน scale Windows (กัน size state loop)
        Styles.Add(new Style(x => x.OfType<Button>().Class("strip").Class(":pointerover")
            .Template().OfType<Border>().Name("ActionSurface")) {
            Setters = { new Setter(Border.BackgroundProperty,
                                   Brush.Parse("#3322D3EE")), new Setter(RenderTransformProperty, null) },
        });

        // "ลากเพื่อย้าย Mascot" = ถือ "⠿" อันเดียว; ลากได้ทั้งแถบ (ยกเว้นปุ่ม)
        var hint = new TextBlock { Text = "⠿", Foreground = Brush.Parse("#94A3B8"), FontSize = 12,
            Width = 18, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.SizeAll) };
        ToolTip.SetTip(hint, "ลากเพื่อย้าย Mascot");
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(hint);
        row.Children.Add(StripButton("–", "ย่อ Mascot", "#E2E8F0", () => MinusClicked?.Invoke()));
        row.Children.Add(StripButton("+", "ขยาย Mascot", "#E2E8F0", () => PlusClicked?.Invoke()));
        row.Children.Add(StripButton("✕", "ซ่อน Mascot (เปิดใหม่ได้ที่ ตั้งค่า → Mascot)", "#FB7185",
            () => CloseClicked?.Invoke()));
        var root = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(4, 2),
            Background = Brush.Parse("#D80E1422"), BorderBrush = Brush.Parse("#552A4080"),
            BorderThickness = new Thickness(1), Child = row };
        // The button test runs first so a press on a button reaches the Button and fires its Click
        // instead of starting a drag.
        root.PointerPressed += (_, e) =>
        {
            // กดบนปุ่ม → ให้ปุ่มทำงาน อย่าแย่ง event ไป setup การลาก
            if (e.Source is Visual v && IsInButton(v)) return;
            // Only the left button starts a drag; right or middle presses fall through unhandled.
            if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed) return;
            _dragging = true;
            // Capturing the pointer keeps move and release events coming to root even after the
            // cursor leaves this small window during the drag.
            e.Pointer.Capture(root);
            DragStarted?.Invoke();
            e.Handled = true;
        };
        root.PointerMoved += (_, e) =>
        {
            if (!_dragging) return;
            DragMoved?.Invoke();
            e.Handled = true;
        };
        root.PointerReleased += (_, e) =>
        {
            if (!_dragging) return;
            _dragging = false;
            // Releases the capture taken on press so later pointer input routes normally again.
            e.Pointer.Capture(null);
            DragCompleted?.Invoke();
            e.Handled = true;
        };
        Content = root;
    }

    private static bool IsInButton(Visual v)
    {
        // Walks from the event source up through visual parents, so a press on the glyph text
        // inside a button's template still counts as a button press.
        for (Visual? cur = v; cur is not null; cur = cur.GetVisualParent())
            if (cur is Button) return true;
        return false;
    }

    /// <summary>
    /// The click action invokes the event with a null-conditional call, so a click with no
    /// subscriber does nothing.
    /// </summary>
    private static Button StripButton(string glyph, string tip, string color, Action click)
    {
        var b = new Button { Content = glyph, Foreground = Brush.Parse(color) };
        b.Classes.Add("strip");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>inspect ปุ่มภายในแถบ</summary>
    internal IReadOnlyList<Button> Buttons => ((StackPanel)((Border)Content!).Child!)
        .Children.OfType<Button>().ToList();
}
