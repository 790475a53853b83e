/*
 * Builds the mode's whole layout in code: page styles, a settings card with frame, translation,
 * voice and outline options, a hidden install-help card, a preview card with sample sentences and
 * a result box, and a bottom action bar. Named controls are then registered in a name scope, so
 * they can be found by name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class ScreenReaderModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Each control field stays null until InitializeComponent assigns it.
    /// </summary>
    internal TextBlock FrameStatusText = null!;
    internal TextBlock HotkeyHintText = null!;
    internal CheckBox TranslateCheck = null!;
    internal ComboBox TargetLangCombo = null!;
    internal ComboBox StyleCombo = null!;
    internal ComboBox VoiceCombo = null!;
    private CheckBox DetectGenderCheck = null!;
    private CheckBox ShowFrameCheck = null!;
    internal Border FixCard = null!;
    internal TextBlock FixTitleText = null!;
    private TextBlock FixStepsText = null!;
    private Button OpenSpokenContentButton = null!;
    private ScrollViewer PreviewScroll = null!;
    private TextBox SourceText = null!;
    private TextBlock PreviewPendingText = null!;
    private Border ResultBox = null!;
    private TextBlock ResultText = null!;
    private Button DebugCaptureButton = null!;
    internal Button TranslateButton = null!;
    internal Button StopButton = null!;

    /// <summary>
    /// The alpha byte leads, so 0xFF… colours are fully opaque.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// The preview grid's minimum height is bound to the scroll viewport, so its star row fills the
    /// card yet still scrolls when content is taller.
    /// </summary>
    private void InitializeComponent()
    {
        // ── สไตล์ของหน้า ────────────────────────────────
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("srLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.ForegroundProperty, Solid(0xFFDCE6F5)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("sr"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF0D1525)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF21345D)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFE8EEF9)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(Layoutable.MinHeightProperty, 32d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.45),
            }
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("sr"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFDCE6F5)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // ── การ์ดซ้าย: ตั้งค่า ──────────────────────────
        var hintButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            [ToolTip.TipProperty] = "ดูวิธีใช้โหมดนี้",
            Classes = { "hint" },
            Content = "ⓘ",
        };
        hintButton.Click += ModeHint_Click;

        FrameStatusText = new TextBlock
        {
            Name = "FrameStatusText",
            Text = "ยังไม่ได้เลือกกรอบ",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        HotkeyHintText = new TextBlock
        {
            Name = "HotkeyHintText",
            Opacity = 0.75,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 14),
            Text = "คีย์ลัด ⌃⌥⇧Q — เลือกกรอบ (กดซ้ำเพื่อหยุด) · ⌃⌥⇧H — ซ่อน/แสดงกรอบ",
        };

        TranslateCheck = new CheckBox
        {
            Name = "TranslateCheck",
            Classes = { "sr" },
            Content = "แปลก่อนพูด",
        };
        TranslateCheck.IsCheckedChanged += TranslateCheck_Changed;

        TargetLangCombo = new ComboBox
        {
            Name = "TargetLangCombo",
            Classes = { "sr" },
            MinWidth = 130,
        };
        TargetLangCombo.SelectionChanged += TargetLangCombo_SelectionChanged;

        StyleCombo = new ComboBox
        {
            Name = "StyleCombo",
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            Classes = { "sr" },
            MinWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10),
        };
        StyleCombo.SelectionChanged += StyleCombo_SelectionChanged;

        VoiceCombo = new ComboBox
        {
            Name = "VoiceCombo",
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 1,
            Classes = { "sr" },
            MinWidth = 340,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10),
        };
        VoiceCombo.SelectionChanged += VoiceCombo_SelectionChanged;

        DetectGenderCheck = new CheckBox
        {
            Name = "DetectGenderCheck",
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 1,
            Classes = { "sr" },
            Margin = new Thickness(0, 0, 0, 10),
            Content = new TextBlock
            {
                Text = "ระบุเพศตัวละครด้วย (ต้องเลือกกรอบตำแหน่งตัวละครเพิ่มอีก 1 กรอบ)",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
            },
        };
        DetectGenderCheck.IsCheckedChanged += DetectGenderCheck_Changed;

        ShowFrameCheck = new CheckBox
        {
            Name = "ShowFrameCheck",
            [Grid.RowProperty] = 4,
            [Grid.ColumnProperty] = 1,
            Classes = { "sr" },
            Content = "แสดงเส้นกรอบที่กำลังอ่านบนจอ",
        };
        ShowFrameCheck.IsCheckedChanged += ShowFrameCheck_Changed;

        var frameCard = new Border
        {
            BorderBrush = Solid(0xFF1E3159),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Background = Solid(0xFF0C1324),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "กรอบอ่านอัตโนมัติ",
                        FontSize = 13,
                        FontWeight = FontWeight.Bold,
                        Margin = new Thickness(0, 0, 0, 8),
                    },
                    FrameStatusText,
                    HotkeyHintText,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("110,*"),
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                        Children =
                        {
                            new TextBlock { [Grid.RowProperty] = 0, Classes = { "srLabel" }, Text = "การแปล" },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 0,
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 0, 0, 10),
                                Children =
                                {
                                    TranslateCheck,
                                    new TextBlock
                                    {
                                        Text = "ภาษาปลายทาง",
                                        FontSize = 13,
                                        Foreground = Solid(0xFFDCE6F5),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(16, 0, 8, 0),
                                    },
                                    TargetLangCombo,
                                },
                            },
                            new TextBlock { [Grid.RowProperty] = 1, Classes = { "srLabel" }, Text = "สำนวนแปล" },
                            StyleCombo,
                            new TextBlock { [Grid.RowProperty] = 2, Classes = { "srLabel" }, Text = "เสียงพากย์" },
                            VoiceCombo,
                            new TextBlock { [Grid.RowProperty] = 3, Classes = { "srLabel" }, Text = "ระบุเพศ" },
                            DetectGenderCheck,
                            new TextBlock
                            {
                                [Grid.RowProperty] = 4,
                                Classes = { "srLabel" },
                                Text = "กรอบบนจอ",
                                Margin = new Thickness(0),
                            },
                            ShowFrameCheck,
                        },
                    },
                },
            },
        };

        FixTitleText = new TextBlock
        {
            Name = "FixTitleText",
            Text = "อยากได้เสียงไทย? ติดตั้งตามนี้",
            FontSize = 14,
            FontWeight = FontWeight.Bold,
        };
        FixStepsText = new TextBlock
        {
            Name = "FixStepsText",
            Text = "-",
            FontSize = 13,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap,
        };
        OpenSpokenContentButton = new Button
        {
            Name = "OpenSpokenContentButton",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            Content = "เปิด Spoken Content",
        };
        OpenSpokenContentButton.Click += OpenSpokenContent_Click;

        FixCard = new Border
        {
            Name = "FixCard",
            BorderBrush = Solid(0xFF1E3159),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Background = Solid(0xFF0C1324),
            IsVisible = false,
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { FixTitleText, FixStepsText, OpenSpokenContentButton },
            },
        };

        var settingsCard = new Border
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "card" },
            Padding = new Thickness(16),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Spacing = 10,
                    Margin = new Thickness(0, 0, 12, 0),
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = Title,
                                    FontSize = 17,
                                    FontWeight = FontWeight.Bold,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                hintButton,
                            },
                        },
                        frameCard,
                        FixCard,
                    },
                },
            },
        };

        // ── การ์ดขวา: Preview คำแปล ──────────────────────
        SourceText = new TextBox
        {
            Name = "SourceText",
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 15, 0, 8),
            Height = 64,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "พิมพ์ข้อความตัวอย่างที่นี่ เช่น Hi, how are you? — หรือกดประโยคตัวอย่างด้านล่าง",
        };

        Button Sample(string text)
        {
            var sample = new Button
            {
                Classes = { "sample" },
                Margin = new Thickness(0, 0, 6, 6),
                Content = text,
            };
            sample.Click += Sample_Click;
            return sample;
        }

        PreviewPendingText = new TextBlock
        {
            Name = "PreviewPendingText",
            [Grid.RowProperty] = 3,
            Text = "กำลังแปลตัวอย่าง…",
            IsVisible = false,
            Foreground = Solid(0xFF1ECDEB),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 4),
        };

        ResultText = new TextBlock
        {
            Name = "ResultText",
            Text = "",
            FontSize = 28,
            LineHeight = 38,
            Foreground = Solid(0xFFE5ECF8),
            Margin = new Thickness(14, 10, 14, 10),
            TextWrapping = TextWrapping.Wrap,
        };
        ResultBox = new Border
        {
            Name = "ResultBox",
            [Grid.RowProperty] = 4,
            MinHeight = 96,
            MaxHeight = 220,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Solid(0xFF090F1D),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 6, 0, 0),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = ResultText,
            },
        };

        var previewGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Preview คำแปล",
                            FontSize = 17,
                            FontWeight = FontWeight.Bold,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Background = Solid(0xFF0E1B2E),
                            BorderBrush = Solid(0xFF1B3C62),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(8, 3, 8, 3),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new Ellipse
                                    {
                                        Width = 6,
                                        Height = 6,
                                        Fill = Solid(0xFF1ECDEB),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new TextBlock
                                    {
                                        Text = "LIVE",
                                        FontSize = 11,
                                        FontWeight = FontWeight.Bold,
                                        Foreground = Solid(0xFF1ECDEB),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                },
                            },
                        },
                    },
                },
                SourceText,
                new WrapPanel
                {
                    [Grid.RowProperty] = 2,
                    Margin = new Thickness(0, 0, 0, 4),
                    Children =
                    {
                        Sample("Hi, how are you?"),
                        Sample("Press any key to start"),
                        Sample("こんにちは、元気ですか？"),
                        Sample("你好，很高兴见到你"),
                        Sample("안녕하세요, 반갑습니다"),
                    },
                },
                PreviewPendingText,
                ResultBox,
            },
        };

        PreviewScroll = new ScrollViewer
        {
            Name = "PreviewScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = previewGrid,
        };
        previewGrid.Bind(Layoutable.MinHeightProperty, new Binding("Viewport.Height") { Source = PreviewScroll });

        var previewCard = new Border
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "card" },
            Child = PreviewScroll,
        };

        // ── แถบปุ่มด้านล่าง ──────────────────────────────
        DebugCaptureButton = new Button
        {
            Name = "DebugCaptureButton",
            [Grid.ColumnProperty] = 1,
            MinWidth = 130,
            Content = "Debug Capture",
        };
        DebugCaptureButton.Click += DebugCapture_Click;

        TranslateButton = new Button
        {
            Name = "TranslateButton",
            [Grid.ColumnProperty] = 3,
            Classes = { "primary" },
            MinWidth = 140,
            Content = "เริ่มแปล",
        };
        TranslateButton.Click += Translate_Click;

        StopButton = new Button
        {
            Name = "StopButton",
            [Grid.ColumnProperty] = 5,
            Classes = { "danger" },
            MinWidth = 120,
            Content = "หยุด",
            IsEnabled = false,
        };
        StopButton.Click += Stop_Click;

        var actionBar = new Border
        {
            [Grid.RowProperty] = 1,
            Background = Solid(0xFF11182B),
            BorderBrush = Solid(0xFF1E3159),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 7, 10, 7),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,10,Auto,10,Auto"),
                Children = { DebugCaptureButton, TranslateButton, StopButton },
            },
        };

        Content = new Grid
        {
            Margin = new Thickness(14, 16, 18, 10),
            RowDefinitions = new RowDefinitions("*,72"),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,12,1.2*"),
                    Children = { settingsCard, previewCard },
                },
                actionBar,
            },
        };

        var names = new NameScope();
        foreach (var named in new Control[]
                 {
                     FrameStatusText, HotkeyHintText, TranslateCheck, TargetLangCombo, StyleCombo, VoiceCombo,
                     DetectGenderCheck, ShowFrameCheck, FixCard, FixTitleText, FixStepsText, OpenSpokenContentButton,
                     PreviewScroll, SourceText, PreviewPendingText, ResultBox, ResultText,
                     DebugCaptureButton, TranslateButton, StopButton,
                 })
        {
            names.Register(named.Name!, named);
        }
        NameScope.SetNameScope(this, names);
        names.Complete();
    }
}
