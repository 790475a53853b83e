/*
 * Builds the capture mode view's whole control tree in code: it adds styles, creates each control,
 * wires its events to the class's handlers, and nests the controls into a settings card, a preview
 * card, a history card and an action bar under a root grid. Named sets each control's Name and
 * registers it in a new name scope. That scope is attached to the view and completed only after
 * Content is set.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    internal TextBlock ModeTitle, TargetWindowText, ModeLabel, FontSizeText, FontSampleText, OcrLanguageText,
        LanguageDetectorStatusText, DebugFilesText, PreviewPendingText;
    internal ThaiTextBlock FrameStatusText, BrowseInfoText, ModeHintText, ResultText;
    internal Button ModeHintButton, RefreshButton, BrowseGameButton, CropRegionButton, ClearFrameButton,
        FontSizeMinusButton, FontSizePlusButton, ClearHistoryButton, DebugCaptureButton, StartButton, StopButton;
    internal ComboBox TargetCombo, StyleCombo, TargetLangCombo, ModeCombo, FontCombo, OcrEngineCombo, OcrScaleCombo,
        TranslationQualityCombo, PostProcessModeCombo, CloudVisionModeCombo, LanguageDetectorCombo;
    internal CheckBox ShowAllWindowsCheckBox, OcrIgnoreBrowserCheckBox, OcrShowSkippedCheckBox, DebugBoxesCheckBox,
        DebugSourceCheckBox, DebugConfidenceCheckBox, DebugSaveCaptureCheckBox, DebugSaveOcrCheckBox,
        DebugVerboseSkippedCheckBox, DebugAllowDevWindowCheckBox, DebugOverlayBoundsCheckBox;
    internal WrapPanel CropRow;
    internal ExtensionChip ExtensionChipView;
    /// <summary>
    /// Starts hidden and holds the engine, quality, detector and debug controls.
    /// </summary>
    internal StackPanel AdvancedOcrSection;
    internal ScrollViewer PreviewScroll;
    internal TextBox SourceText;
    internal Border ResultBox;
    /// <summary>
    /// The ListBoxItem style selects this list by its registered name, so renaming it drops the row
    /// padding.
    /// </summary>
    internal ListBox HistoryList;

    /// <summary>
    /// Assigns every field declared above, so code that reads them must run after this method.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

        TextBlock Label(string text) => new TextBlock { Classes = { "label" }, Text = text };

        // ---- Styles -------------------------------------------------------------
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, Solid(0xFF9EAFCA)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 5)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF090F1E)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF21345D)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover").Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF0D1628)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF3580D3)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.45),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF0B1326)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF1F2A3F)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 4)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)),
                new Setter(Layoutable.MinHeightProperty, 26d),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 34d),
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 16d),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("inset"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF0B1326)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF1B2A44)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Name("HistoryList").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            }
        });

        // ---- Settings card: header ----------------------------------------------
        ModeTitle = Named(new TextBlock
        {
            Text = Title,
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        }, "ModeTitle");

        ModeHintButton = Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "hint" },
            Content = "ⓘ",
            [ToolTip.TipProperty] = Title
        }, "ModeHintButton");
        ModeHintButton.Click += ModeHint_Click;

        // ---- Settings card: target window ---------------------------------------
        TargetCombo = Named(new ComboBox
        {
            MaxDropDownHeight = 420,
            ItemTemplate = TargetItemTemplate
        }, "TargetCombo");
        TargetCombo.SelectionChanged += TargetCombo_SelectionChanged;

        RefreshButton = Named(new Button { [Grid.ColumnProperty] = 2, Content = "↻ Refresh" }, "RefreshButton");
        RefreshButton.Click += Refresh_Click;

        var browseGameFileItem = new MenuItem { Header = "เลือกไฟล์เกม..." };
        browseGameFileItem.Click += BrowseGameFile_Click;
        var browseGameFolderItem = new MenuItem { Header = "เลือกโฟลเดอร์เกม..." };
        browseGameFolderItem.Click += BrowseGameFolder_Click;

        BrowseGameButton = Named(new Button { [Grid.ColumnProperty] = 4, Content = "Browse" }, "BrowseGameButton");
        BrowseGameButton.Click += Browse_Click;
        FlyoutBase.SetAttachedFlyout(BrowseGameButton, new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Items = { browseGameFileItem, browseGameFolderItem }
        });

        TargetWindowText = Named(new TextBlock { IsVisible = false }, "TargetWindowText");

        ShowAllWindowsCheckBox = Named(new CheckBox
        {
            Content = "แสดงหน้าต่างทั้งหมด",
            Margin = new Thickness(0, 0, 0, 10),
            [ToolTip.TipProperty] = "ปิดตัวกรอง: แสดงหน้าต่างที่มองเห็นทั้งหมด (สำหรับดีบัก)"
        }, "ShowAllWindowsCheckBox");
        ShowAllWindowsCheckBox.IsCheckedChanged += ShowAll_Changed;

        // ---- Settings card: crop row --------------------------------------------
        CropRegionButton = Named(new Button
        {
            Margin = new Thickness(0, 0, 8, 6),
            [ToolTip.TipProperty] = "ลากกรอบบนหน้าต่างเป้าหมาย — แปลเฉพาะในกรอบนี้ทุกครั้งที่กดเริ่มแปล\nไม่ครอป = กดเริ่มแปลแล้วลากกรอบทุกครั้งเหมือนเดิม",
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M7,17V1H5V5H1V7H5V17A2,2 0 0,0 7,19H17V23H19V19H23V17M17,15H19V7C19,5.89 18.1,5 17,5H9V7H17V15Z"),
                        Fill = Solid(0xFF18CBE8),
                        Width = 14,
                        Height = 14,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock { Text = "Crop เฉพาะโซน", VerticalAlignment = VerticalAlignment.Center }
                }
            }
        }, "CropRegionButton");
        CropRegionButton.Click += Crop_Click;

        ClearFrameButton = Named(new Button
        {
            Content = "ล้างกรอบ",
            Margin = new Thickness(0, 0, 8, 6)
        }, "ClearFrameButton");
        ClearFrameButton.Click += ClearFrame_Click;

        ExtensionChipView = Named(new ExtensionChip { Margin = new Thickness(4, 0, 0, 6) }, "ExtensionChipView");
        ExtensionChipView.ActionRequested += ExtensionChip_Action;

        CropRow = Named(new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { CropRegionButton, ClearFrameButton, ExtensionChipView }
        }, "CropRow");

        FrameStatusText = Named(new ThaiTextBlock
        {
            Foreground = Solid(0xFF8FA4C1),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        }, "FrameStatusText");

        BrowseInfoText = Named(new ThaiTextBlock
        {
            Foreground = Solid(0xFF79BFE9),
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        }, "BrowseInfoText");

        // ---- Settings card: style, language, mode, font -------------------------
        StyleCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 12),
            ItemTemplate = NameItemTemplate
        }, "StyleCombo");
        StyleCombo.SelectionChanged += Style_Changed;

        TargetLangCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 12),
            [ToolTip.TipProperty] = "แปลข้อความที่อ่านได้เป็นภาษานี้ — ไทย = ค่าเริ่มต้น · ภาษาอื่นใช้ AI ล้วน (ไม่ใช้ความจำคำแปล/คำล็อกภาษาไทย)"
        }, "TargetLangCombo");
        TargetLangCombo.SelectionChanged += TargetLang_Changed;

        ModeLabel = Named(new TextBlock
        {
            Classes = { "label" },
            Text = "โหมด OCR / แปล",
            Margin = new Thickness(0, 4, 0, 5)
        }, "ModeLabel");

        ModeCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 4),
            [ToolTip.TipProperty] = "ทั่วไป 0 เครดิต (ไม่เกิน 500 ตัวอักษร) • ฉลาด 1 เครดิต • ฉลาด+เร็ว 2 เครดิต"
        }, "ModeCombo");
        ModeCombo.SelectionChanged += Mode_Changed;

        ModeHintText = Named(new ThaiTextBlock
        {
            FontSize = 12,
            Foreground = Solid(0xFF6E7F9C),
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        }, "ModeHintText");

        FontCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 12),
            MaxDropDownHeight = 360
        }, "FontCombo");
        FontCombo.SelectionChanged += Font_Changed;

        FontSizeMinusButton = Named(new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "icon" },
            Content = "−"
        }, "FontSizeMinusButton");
        FontSizeMinusButton.Click += FontSizeMinus_Click;

        FontSizeText = Named(new TextBlock
        {
            Text = "28",
            MinWidth = 30,
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeight.Bold,
            Foreground = Solid(0xFF18CBE8)
        }, "FontSizeText");

        FontSizePlusButton = Named(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "icon" },
            Content = "+"
        }, "FontSizePlusButton");
        FontSizePlusButton.Click += FontSizePlus_Click;

        FontSampleText = Named(new TextBlock
        {
            Text = "กา",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold
        }, "FontSampleText");

        OcrLanguageText = Named(new TextBlock
        {
            Text = "OCR: Auto language",
            Foreground = Solid(0xFF6E7F9C),
            FontSize = 12,
            Margin = new Thickness(0, 12, 0, 0)
        }, "OcrLanguageText");

        LanguageDetectorStatusText = Named(new TextBlock
        {
            Text = "Language detector: -",
            Foreground = Solid(0xFF6E7F9C),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0)
        }, "LanguageDetectorStatusText");

        // ---- Settings card: advanced OCR ----------------------------------------
        OcrEngineCombo = Named(new ComboBox { Margin = new Thickness(0, 0, 0, 8) }, "OcrEngineCombo");
        OcrEngineCombo.SelectionChanged += Advanced_Changed;

        OcrScaleCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            [ToolTip.TipProperty] = "ตั้งค่าจะมีผลหลังเริ่มแอปใหม่ — บน macOS Apple Vision อ่านที่ความละเอียดจริงของจอ (ค่านี้ใช้กับ OCR ของ Windows)"
        }, "OcrScaleCombo");
        OcrScaleCombo.SelectionChanged += AdvancedField_Changed;

        TranslationQualityCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            [ToolTip.TipProperty] = "เร็วที่สุด = ฉบับร่างเท่านั้น  /  สมดุล = ปรับสำนวนเฉพาะแนววรรณกรรม  /  ปรับสำนวนด้วย AI = ปรับทุก Run"
        }, "TranslationQualityCombo");
        TranslationQualityCombo.SelectionChanged += AdvancedField_Changed;

        PostProcessModeCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            [ToolTip.TipProperty] = "ปรับสำนวนด้วย ChatGPT หลังแปลฉบับร่างเสร็จ — ใช้คีย์บนเซิร์ฟเวอร์ ผู้ใช้ไม่ต้องตั้งค่าคีย์"
        }, "PostProcessModeCombo");
        PostProcessModeCombo.SelectionChanged += AdvancedField_Changed;

        CloudVisionModeCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            [ToolTip.TipProperty] = "นโยบาย Cloud Vision OCR fallback"
        }, "CloudVisionModeCombo");
        CloudVisionModeCombo.SelectionChanged += Advanced_Changed;

        OcrIgnoreBrowserCheckBox = Named(new CheckBox
        {
            Content = "Ignore browser toolbar",
            Margin = new Thickness(0, 0, 0, 4),
            [ToolTip.TipProperty] = "ตั้งค่าจะมีผลหลังเริ่มแอปใหม่"
        }, "OcrIgnoreBrowserCheckBox");
        OcrIgnoreBrowserCheckBox.IsCheckedChanged += AdvancedField_Changed;

        OcrShowSkippedCheckBox = Named(new CheckBox
        {
            Content = "Show skipped OCR rows",
            Margin = new Thickness(0, 0, 0, 6),
            [ToolTip.TipProperty] = "แสดงรายการที่ตัดทิ้ง (AlreadyThai, OcrGibberish ฯลฯ) ในประวัติ Debug"
        }, "OcrShowSkippedCheckBox");
        OcrShowSkippedCheckBox.IsCheckedChanged += Advanced_Changed;

        LanguageDetectorCombo = Named(new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            [ToolTip.TipProperty] = "ตั้งค่าจะมีผลหลังเริ่มแอปใหม่ — Auto ใช้ FastGame (กฎตามชุดตัวอักษร) · Heuristic = ตัวตรวจแบบเดิม"
        }, "LanguageDetectorCombo");
        LanguageDetectorCombo.SelectionChanged += Advanced_Changed;

        CheckBox DebugCheck(string name, string content, string tip)
        {
            var check = Named(new CheckBox
            {
                Content = content,
                Margin = new Thickness(0, 0, 14, 4),
                [ToolTip.TipProperty] = tip
            }, name);
            check.IsCheckedChanged += Advanced_Changed;
            return check;
        }

        DebugBoxesCheckBox = DebugCheck("DebugBoxesCheckBox", "OCR boxes", "แสดงกรอบสีรอบข้อความที่ OCR ตรวจเจอ");
        DebugSourceCheckBox = DebugCheck("DebugSourceCheckBox", "Source text", "แสดงข้อความต้นฉบับ");
        DebugConfidenceCheckBox = DebugCheck("DebugConfidenceCheckBox", "Confidence", "แสดงค่าความมั่นใจของ OCR");
        DebugSaveCaptureCheckBox = DebugCheck("DebugSaveCaptureCheckBox", "Save capture", "บันทึก last_capture.png");
        DebugSaveOcrCheckBox = DebugCheck("DebugSaveOcrCheckBox", "Save OCR JSON", "บันทึก last_ocr.json");
        DebugVerboseSkippedCheckBox = DebugCheck("DebugVerboseSkippedCheckBox", "Show skipped",
            "แสดงรายการที่ตัดทิ้ง (FileName, FilePath, UiLayerName ฯลฯ) ในประวัติ Debug");
        DebugAllowDevWindowCheckBox = DebugCheck("DebugAllowDevWindowCheckBox", "Translate dev windows",
            "แปลหน้าต่าง Developer / Code Editor (ถ้าปิด: จะตัด code/literal/gibberish ออกอย่างเข้มงวด)");
        DebugOverlayBoundsCheckBox = DebugCheck("DebugOverlayBoundsCheckBox", "Overlay debug bounds",
            "กรอบเขียวรอบ overlay และกรอบแดงรอบโซนที่เลือก");

        DebugFilesText = Named(new TextBlock
        {
            FontSize = 11,
            Foreground = Solid(0xFF6E7F9C),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        }, "DebugFilesText");

        AdvancedOcrSection = Named(new StackPanel
        {
            IsVisible = false,
            Margin = new Thickness(0, 18, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "ADVANCED OCR",
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = Solid(0xFF18CBE8),
                    Margin = new Thickness(0, 0, 0, 6)
                },
                Label("Engine"),
                OcrEngineCombo,
                Label("OCR scale"),
                OcrScaleCombo,
                Label("Translation quality"),
                TranslationQualityCombo,
                Label("GPT polish"),
                PostProcessModeCombo,
                Label("Cloud Vision"),
                CloudVisionModeCombo,
                OcrIgnoreBrowserCheckBox,
                OcrShowSkippedCheckBox,
                Label("Language detector"),
                LanguageDetectorCombo,
                new TextBlock
                {
                    Text = "DEBUG",
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = Solid(0xFF18CBE8),
                    Margin = new Thickness(0, 10, 0, 6)
                },
                new WrapPanel
                {
                    Children =
                    {
                        DebugBoxesCheckBox,
                        DebugSourceCheckBox,
                        DebugConfidenceCheckBox,
                        DebugSaveCaptureCheckBox,
                        DebugSaveOcrCheckBox,
                        DebugVerboseSkippedCheckBox,
                        DebugAllowDevWindowCheckBox,
                        DebugOverlayBoundsCheckBox
                    }
                },
                DebugFilesText
            }
        }, "AdvancedOcrSection");

        var settingsCard = new Border
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "card" },
            Padding = new Thickness(20, 16, 8, 12),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 0, 12, 6),
                        Children = { ModeTitle, ModeHintButton }
                    },
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 1,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new StackPanel
                        {
                            Margin = new Thickness(0, 0, 12, 4),
                            Children =
                            {
                                Label("หน้าต่างเกม / แอปที่ต้องการแปล"),
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,8,Auto,8,Auto"),
                                    Margin = new Thickness(0, 0, 0, 8),
                                    Children = { TargetCombo, RefreshButton, BrowseGameButton }
                                },
                                TargetWindowText,
                                ShowAllWindowsCheckBox,
                                CropRow,
                                FrameStatusText,
                                BrowseInfoText,
                                new TextBlock
                                {
                                    Classes = { "label" },
                                    Text = "หมวดแปล",
                                    Margin = new Thickness(0, 22, 0, 5)
                                },
                                StyleCombo,
                                Label("ภาษาปลายทาง"),
                                TargetLangCombo,
                                ModeLabel,
                                ModeCombo,
                                ModeHintText,
                                Label("ฟอนต์"),
                                FontCombo,
                                Label("ขนาดตัวอักษร"),
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
                                    Margin = new Thickness(0, 0, 0, 12),
                                    Children =
                                    {
                                        FontSizeMinusButton,
                                        new Border
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Classes = { "inset" },
                                            Margin = new Thickness(8, 0, 8, 0),
                                            Padding = new Thickness(14, 6, 14, 6),
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Child = FontSizeText
                                        },
                                        FontSizePlusButton,
                                        new Border
                                        {
                                            [Grid.ColumnProperty] = 4,
                                            Classes = { "inset" },
                                            Padding = new Thickness(12, 4, 12, 4),
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Child = FontSampleText
                                        }
                                    }
                                },
                                OcrLanguageText,
                                LanguageDetectorStatusText,
                                AdvancedOcrSection
                            }
                        }
                    }
                }
            }
        };

        // ---- Preview card -------------------------------------------------------
        SourceText = Named(new TextBox
        {
            Height = 64,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "พิมพ์ข้อความตัวอย่างที่นี่ เช่น Hi, how are you? — หรือกดประโยคตัวอย่างด้านล่าง"
        }, "SourceText");
        SourceText.TextChanged += SourceText_Changed;

        Button Chip(string text)
        {
            var chip = new Button { Classes = { "chip" }, Content = text };
            chip.Click += Sample_Click;
            return chip;
        }

        PreviewPendingText = Named(new TextBlock
        {
            Text = "กำลังแปลตัวอย่าง…",
            IsVisible = false,
            Foreground = Solid(0xFF18CBE8),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0)
        }, "PreviewPendingText");

        ResultText = Named(new ThaiTextBlock
        {
            Text = "",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 28,
            Foreground = Solid(0xFFE8EEF9)
        }, "ResultText");

        ResultBox = Named(new Border
        {
            Classes = { "inset" },
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 6, 0, 0),
            MinHeight = 96,
            MaxHeight = 190,
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = ResultText
            }
        }, "ResultBox");

        PreviewScroll = Named(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 420,
            Content = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 0, 0, 10),
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Preview คำแปล",
                                FontSize = 17,
                                FontWeight = FontWeight.Bold,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new Border
                            {
                                [Grid.ColumnProperty] = 1,
                                Background = Solid(0xFF0E1B2E),
                                BorderBrush = Solid(0xFF1E3159),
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
                                        new Avalonia.Controls.Shapes.Ellipse
                                        {
                                            Width = 6,
                                            Height = 6,
                                            Fill = Solid(0xFF18CBE8),
                                            VerticalAlignment = VerticalAlignment.Center
                                        },
                                        new TextBlock
                                        {
                                            Text = "LIVE",
                                            FontSize = 11,
                                            FontWeight = FontWeight.Bold,
                                            Foreground = Solid(0xFF18CBE8),
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            }
                        }
                    },
                    SourceText,
                    new WrapPanel
                    {
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            Chip("Hi, how are you?"),
                            Chip("Press any key to start"),
                            Chip("こんにちは、元気ですか？"),
                            Chip("你好，很高兴见到你"),
                            Chip("안녕하세요, 반갑습니다")
                        }
                    },
                    PreviewPendingText,
                    ResultBox
                }
            }
        }, "PreviewScroll");

        // ---- History card -------------------------------------------------------
        ClearHistoryButton = Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Content = "ล้างประวัติ",
            Padding = new Thickness(10, 4, 10, 4),
            MinHeight = 28,
            VerticalAlignment = VerticalAlignment.Top
        }, "ClearHistoryButton");
        ClearHistoryButton.Click += ClearHistory_Click;

        TextBlock ColumnHeader(string text, int column) => new TextBlock
        {
            [Grid.ColumnProperty] = column,
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = Solid(0xFF8FA4C1)
        };

        var durationHeader = ColumnHeader("ใช้เวลา", 4);
        durationHeader.FontSize = 13;
        durationHeader.HorizontalAlignment = HorizontalAlignment.Right;

        HistoryList = Named(new ListBox
        {
            [Grid.RowProperty] = 2,
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
            [ToolTip.TipProperty] = "คลิกแถวเพื่อคัดลอกข้อความ (หรือ ⌘C)",
            ItemsPanel = VirtualizingItemsPanel,
            ItemTemplate = BuildHistoryItemTemplate()
        }, "HistoryList");
        HistoryList.SelectionChanged += History_SelectionChanged;
        HistoryList.KeyDown += History_KeyDown;

        var historyCard = new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "card" },
            Padding = new Thickness(20, 14, 20, 12),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 0, 0, 14),
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "OCR + Translation History",
                                        FontSize = 15,
                                        FontWeight = FontWeight.SemiBold
                                    },
                                    new TextBlock
                                    {
                                        Text = "แสดงประวัติ OCR และคำแปลล่าสุด สูงสุด 300 รายการ",
                                        FontSize = 12,
                                        Foreground = Solid(0xFF8FA4C1),
                                        Margin = new Thickness(0, 2, 0, 0)
                                    }
                                }
                            },
                            ClearHistoryButton
                        }
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        Classes = { "inset" },
                        Padding = new Thickness(10, 6, 10, 6),
                        Margin = new Thickness(0, 0, 0, 4),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("80,80,*,*,90"),
                            Children =
                            {
                                ColumnHeader("เวลา", 0),
                                ColumnHeader("ประเภท", 1),
                                ColumnHeader("ข้อความต้นฉบับ", 2),
                                ColumnHeader("คำแปล", 3),
                                durationHeader
                            }
                        }
                    },
                    HistoryList
                }
            }
        };

        // ---- Action bar ---------------------------------------------------------
        DebugCaptureButton = Named(new Button
        {
            Content = "Debug Capture",
            MinWidth = 130,
            IsVisible = false
        }, "DebugCaptureButton");
        DebugCaptureButton.Click += DebugCapture_Click;

        StartButton = Named(new Button
        {
            Classes = { "primary" },
            Content = "เริ่มแปล",
            MinWidth = 140
        }, "StartButton");
        StartButton.Click += Start_Click;

        StopButton = Named(new Button
        {
            Classes = { "danger" },
            Content = "หยุด",
            MinWidth = 118,
            IsEnabled = false
        }, "StopButton");
        StopButton.Click += Stop_Click;

        var actionBar = new Border
        {
            [Grid.RowProperty] = 1,
            Background = Solid(0xFF11182B),
            BorderBrush = Solid(0xFF1E3159),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 10, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10,
                Children = { DebugCaptureButton, StartButton, StopButton }
            }
        };

        // ---- Root ---------------------------------------------------------------
        Content = new Grid
        {
            Margin = new Thickness(14, 16, 18, 10),
            RowDefinitions = new RowDefinitions("*,72"),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,12,1.2*"),
                    Children =
                    {
                        settingsCard,
                        new Grid
                        {
                            [Grid.ColumnProperty] = 2,
                            RowDefinitions = new RowDefinitions("Auto,12,*"),
                            Children =
                            {
                                new Border
                                {
                                    Classes = { "card" },
                                    Padding = new Thickness(20, 14, 20, 16),
                                    Child = PreviewScroll
                                },
                                historyCard
                            }
                        }
                    }
                },
                actionBar
            }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
