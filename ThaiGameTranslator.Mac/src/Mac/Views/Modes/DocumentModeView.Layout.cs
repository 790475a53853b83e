/*
 * Builds the document-translation mode's whole visual tree in code. It adds shared styles, then a
 * left card holding the drop zone and, once something is picked, the selected-item options. A
 * right card holds the preview, a footer holds the main action button, and two overlays cover the
 * view for confirmation and loading. Controls that the rest of the class touches are kept in
 * fields and registered by name in one NameScope. Most panels start hidden. The confirm overlay's
 * ZIndex of 20 puts it above the loading overlay's 10 when both show.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class DocumentModeView : UserControl, global::ThaiGameTranslator.Mac.Shell.IModeView, global::ThaiGameTranslator.Mac.Shell.IModeRunState
{
    /// <summary>
    /// These stay unset until InitializeComponent runs; null! only silences nullable warnings.
    /// </summary>
    private Grid DocDropPanel = null!;
    private Border DocDropZone = null!;
    private Rectangle DocDropZoneFrame = null!;
    private TextBlock DocFileText = null!;
    private Button DocPickFileButton = null!;
    private Button DocPickFolderButton = null!;
    private Border DocDropErrorPanel = null!;
    private TextBlock DocDropErrorTitle = null!;
    private SelectableTextBlock DocDropErrorBody = null!;
    private ScrollViewer DocSelectedScroll = null!;
    private StackPanel DocSelectedPanel = null!;
    private Button DocBackButton = null!;
    private TextBlock DocSelectedPathText = null!;
    private Border DocErrorPanel = null!;
    private TextBlock DocErrorTitle = null!;
    private SelectableTextBlock DocErrorBody = null!;
    private Button DocCopyErrorButton = null!;
    private StackPanel DocOptionsPanel = null!;
    private RadioButton DocKindDocRadio = null!;
    private RadioButton DocKindMangaRadio = null!;
    private RadioButton DocKindWebtoonRadio = null!;
    private RadioButton DocKindComicRadio = null!;
    private ComboBox DocOutputFormatComboBox = null!;
    private ComboBox DocOcrModeComboBox = null!;
    private TextBlock DocSourceLangText = null!;
    private StackPanel DocLangPanel = null!;
    private CheckBox DocWantTranslateCheckBox = null!;
    private StackPanel DocTargetPanel = null!;
    private ComboBox DocTargetLangComboBox = null!;
    private ComboBox DocStyleComboBox = null!;
    private CheckBox DocTrimHeaderFooterCheckBox = null!;
    private StackPanel DocCropPanel = null!;
    /// <summary>
    /// Both crop sliders run from 0 to 30 and snap to whole steps of 1, and their value texts start
    /// at "0%".
    /// </summary>
    private Slider DocCropTopSlider = null!;
    private TextBlock DocCropTopValueText = null!;
    private Slider DocCropBottomSlider = null!;
    private TextBlock DocCropBottomValueText = null!;
    private ComboBox DocFontModeComboBox = null!;
    private ComboBox DocFontFamilyComboBox = null!;
    private Border DocReportCard = null!;
    private SelectableTextBlock DocReportText = null!;
    private Button DocDeepRescanButton = null!;
    private TextBlock DocProgressText = null!;
    private TextBlock DocPreviewInfoText = null!;
    private ScrollViewer DocPreviewScroll = null!;
    private Grid DocPreviewImageHost = null!;
    private Image DocPreviewImage = null!;
    /// <summary>
    /// The crop bands share the image's grid cell, one pinned top and one bottom, so a band with a
    /// non-zero Height shades that edge of the preview.
    /// </summary>
    private Rectangle DocPreviewTopCropBand = null!;
    private Rectangle DocPreviewBottomCropBand = null!;
    private SelectableTextBlock DocPreviewText = null!;
    private StackPanel DocFolderListPanel = null!;
    private ListBox DocFolderList = null!;
    private TextBlock DocFolderSelectionText = null!;
    private StackPanel DocMergeOrderPanel = null!;
    private ListBox DocMergeOrderList = null!;
    private Button DocManageButton = null!;
    private Grid DocConfirmOverlay = null!;
    private TextBlock DocConfirmTitleText = null!;
    private StackPanel DocConfirmRowsPanel = null!;
    private Border DocConfirmNoteBox = null!;
    private TextBlock DocConfirmNoteText = null!;
    private Button DocConfirmCancelButton = null!;
    private Button DocConfirmOkButton = null!;
    private Grid DocLoadingOverlay = null!;
    private TextBlock DocLoadingText = null!;
    private ProgressBar DocLoadingBar = null!;
    private TextBlock DocLoadingPercentText = null!;

    /// <summary>
    /// Wraps a packed ARGB value in an immutable brush.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// KindRadio sets IsChecked before subscribing, so the default kind fires no change handler.
    /// The OCR and font-mode combo boxes subscribe before SelectedIndex = 0, so their handlers do
    /// run during construction. Name lookups work only after the NameScope is set and completed at
    /// the end.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("docLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Solid(4287931320u)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("doc"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.FontSizeProperty, 13.5d),
                new Setter(TemplatedControl.BackgroundProperty, Solid(4278915104u)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(4280232522u)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(4293060848u)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class("free").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid(4283226468u)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class("paid").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid(4294922834u)),
            },
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("doc"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13.5d),
                new Setter(TemplatedControl.ForegroundProperty, Solid(4293060848u)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("docKind"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>((radio, scope) => new Border
                {
                    Name = "KindRoot",
                    Padding = new Thickness(14, 12, 14, 12),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1.5),
                    Child = new ContentPresenter
                    {
                        Name = "PART_ContentPresenter",
                        [!ContentPresenter.ContentProperty] = radio[!ContentControl.ContentProperty],
                    },
                }.RegisterInNameScope(scope))),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("docKind").Class(":checked").Template().OfType<Border>().Name("KindRoot"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Solid(4280472558u)),
                new Setter(Border.BackgroundProperty, Solid(4279575611u)),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("docKind").Class(":pointerover").Template().OfType<Border>().Name("KindRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(4279575611u)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Path>().Class("docKindIcon"))
        {
            Setters =
            {
                new Setter(Shape.StrokeProperty, Solid(4280472558u)),
                new Setter(Shape.StrokeThicknessProperty, 1.6d),
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(Shape.StretchProperty, Stretch.Uniform),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("docKindLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, Solid(4293060848u)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("docList"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(16777215u)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(4280232522u)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
            },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("docList").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                new Setter(Layoutable.MinHeightProperty, 26d),
            },
        });

        var root = new Grid();
        Content = root;

        var body = new Grid
        {
            Margin = new Thickness(14, 16, 18, 10),
            RowDefinitions = new RowDefinitions("*,72"),
        };
        root.Children.Add(body);

        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,1.2*") };
        body.Children.Add(columns);

        // Left card: drop zone and document options
        var leftCard = new Border { [Grid.ColumnProperty] = 0, Classes = { "card" } };
        columns.Children.Add(leftCard);

        var leftGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        leftCard.Child = leftGrid;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 12),
        };
        leftGrid.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = "โหมดแปลเอกสาร",
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var hintButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "hint" },
            Content = "ⓘ",
            [ToolTip.TipProperty] = "แปลเอกสารที่ไม่ใช่ภาพ: docx, xlsx, pdf, epub, txt และไฟล์ข้อความอื่น ระบบรักษารูปแบบเดิม แปลเฉพาะข้อความ",
        };
        hintButton.Click += ModeHint_Click;
        header.Children.Add(hintButton);

        DocDropPanel = Named(new Grid
        {
            [Grid.RowProperty] = 1,
            RowDefinitions = new RowDefinitions("*,Auto"),
        }, "DocDropPanel");
        leftGrid.Children.Add(DocDropPanel);

        DocDropZone = Named(new Border
        {
            [DragDrop.AllowDropProperty] = true,
            Background = Solid(16777215u),
            CornerRadius = new CornerRadius(8),
            BoxShadow = BoxShadows.Parse("0 0 0 0 #0022D3EE"),
        }, "DocDropZone");
        DocDropPanel.Children.Add(DocDropZone);

        var dropZoneGrid = new Grid();
        DocDropZone.Child = dropZoneGrid;

        DocDropZoneFrame = Named(new Rectangle
        {
            Stroke = Solid(4281287264u),
            StrokeDashArray = new AvaloniaList<double> { 5, 4 },
            StrokeThickness = 1,
            RadiusX = 8,
            RadiusY = 8,
            Fill = Solid(4278849044u),
        }, "DocDropZoneFrame");
        dropZoneGrid.Children.Add(DocDropZoneFrame);

        var dropPrompt = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 26),
        };
        dropZoneGrid.Children.Add(dropPrompt);

        dropPrompt.Children.Add(new Path
        {
            Data = Geometry.Parse("M6,2A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2H6M6,4H13V9H18V20H6V4M8,12V14H16V12H8M8,16V18H13V16H8Z"),
            Fill = Solid(4280472558u),
            Width = 30,
            Height = 30,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.9,
        });
        dropPrompt.Children.Add(new TextBlock
        {
            Text = "ลากไฟล์หรือโฟลเดอร์มาวางที่นี่",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        DocFileText = Named(new TextBlock
        {
            Text = "ยังไม่ได้เลือกไฟล์",
            Foreground = Solid(4289311942u),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "DocFileText");
        dropPrompt.Children.Add(DocFileText);

        var pickButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
            Spacing = 8,
        };
        dropPrompt.Children.Add(pickButtons);

        DocPickFileButton = Named(new Button
        {
            Content = "เลือกไฟล์…",
            Padding = new Thickness(12, 6, 12, 6),
        }, "DocPickFileButton");
        DocPickFileButton.Click += DocPickFileButton_Click;
        pickButtons.Children.Add(DocPickFileButton);

        DocPickFolderButton = Named(new Button
        {
            Content = "เลือกโฟลเดอร์…",
            Padding = new Thickness(12, 6, 12, 6),
        }, "DocPickFolderButton");
        DocPickFolderButton.Click += DocPickFolderButton_Click;
        pickButtons.Children.Add(DocPickFolderButton);

        dropPrompt.Children.Add(new TextBlock
        {
            Text = "docx · pdf · xlsx · epub · txt · srt · rtf · odt · md · pages",
            Foreground = Solid(4284773515u),
            FontSize = 12,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        DocDropErrorPanel = Named(new Border
        {
            [Grid.RowProperty] = 1,
            Padding = new Thickness(14, 11),
            CornerRadius = new CornerRadius(10),
            Background = Solid(4279896850u),
            BorderBrush = Solid(4293216333u),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 10, 0, 0),
            IsVisible = false,
        }, "DocDropErrorPanel");
        DocDropPanel.Children.Add(DocDropErrorPanel);

        var dropErrorStack = new StackPanel();
        DocDropErrorPanel.Child = dropErrorStack;

        DocDropErrorTitle = Named(new TextBlock
        {
            Text = "เกิดข้อผิดพลาด",
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(4293216333u),
        }, "DocDropErrorTitle");
        dropErrorStack.Children.Add(DocDropErrorTitle);

        DocDropErrorBody = Named(new SelectableTextBlock
        {
            Text = "",
            Foreground = Solid(4293060848u),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        }, "DocDropErrorBody");
        dropErrorStack.Children.Add(DocDropErrorBody);

        DocSelectedScroll = Named(new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }, "DocSelectedScroll");
        leftGrid.Children.Add(DocSelectedScroll);

        DocSelectedPanel = Named(new StackPanel { Margin = new Thickness(0, 0, 10, 0) }, "DocSelectedPanel");
        DocSelectedScroll.Content = DocSelectedPanel;

        var selectedHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 10),
        };
        DocSelectedPanel.Children.Add(selectedHeader);

        DocBackButton = Named(new Button
        {
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 10, 0),
            [ToolTip.TipProperty] = "ยกเลิกไฟล์ที่เลือก กลับสู่โหมดแปลเอกสาร",
            Content = new Path
            {
                Data = Geometry.Parse("M20,11V13H8L13.5,18.5L12.08,19.92L4.16,12L12.08,4.08L13.5,5.5L8,11H20Z"),
                Fill = Solid(4280472558u),
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
            },
        }, "DocBackButton");
        DocBackButton.Click += DocBackButton_Click;
        selectedHeader.Children.Add(DocBackButton);

        DocSelectedPathText = Named(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = "-",
            Foreground = Solid(4280472558u),
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "DocSelectedPathText");
        selectedHeader.Children.Add(DocSelectedPathText);

        DocErrorPanel = Named(new Border
        {
            Padding = new Thickness(14, 11),
            CornerRadius = new CornerRadius(10),
            Background = Solid(4279896850u),
            BorderBrush = Solid(4293216333u),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 10),
            IsVisible = false,
        }, "DocErrorPanel");
        DocSelectedPanel.Children.Add(DocErrorPanel);

        var errorStack = new StackPanel();
        DocErrorPanel.Child = errorStack;

        DocErrorTitle = Named(new TextBlock
        {
            Text = "เกิดข้อผิดพลาด",
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(4293216333u),
        }, "DocErrorTitle");
        errorStack.Children.Add(DocErrorTitle);

        DocErrorBody = Named(new SelectableTextBlock
        {
            Text = "",
            Foreground = Solid(4293060848u),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        }, "DocErrorBody");
        errorStack.Children.Add(DocErrorBody);

        DocCopyErrorButton = Named(new Button
        {
            Content = "คัดลอกข้อความ",
            Padding = new Thickness(10, 5, 10, 5),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        }, "DocCopyErrorButton");
        DocCopyErrorButton.Click += DocCopyErrorButton_Click;
        errorStack.Children.Add(DocCopyErrorButton);

        DocOptionsPanel = Named(new StackPanel { IsVisible = false }, "DocOptionsPanel");
        DocSelectedPanel.Children.Add(DocOptionsPanel);

        DocOptionsPanel.Children.Add(new TextBlock { Classes = { "docLabel" }, Text = "ประเภทเอกสาร (กำหนดทิศทางการอ่าน/แปล)" });

        var kindGrid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 10) };
        DocOptionsPanel.Children.Add(kindGrid);

        RadioButton KindRadio(string name, bool isChecked, string tip, string icon, string label)
        {
            var radio = Named(new RadioButton { Classes = { "docKind" }, GroupName = "DocKind" }, name);
            kindGrid.Children.Add(radio);
            if (isChecked)
            {
                radio.IsChecked = true;
            }
            radio.IsCheckedChanged += DocKindRadio_Changed;
            ToolTip.SetTip(radio, tip);
            radio.Content = new StackPanel
            {
                Children =
                {
                    new Path { Classes = { "docKindIcon" }, Data = Geometry.Parse(icon) },
                    new TextBlock { Classes = { "docKindLabel" }, Text = label },
                },
            };
            return radio;
        }

        DocKindDocRadio = KindRadio("DocKindDocRadio", true,
            "เอกสารทั่วไป — อ่านตามลำดับหน้า",
            "M7,2 L15,2 L19,6 L19,22 L7,22 Z M15,2 L15,6 L19,6 M10,11 H16 M10,15 H16 M10,18 H14",
            "เอกสารทั่วไป");
        DocKindMangaRadio = KindRadio("DocKindMangaRadio", false,
            "มังงะ — อ่านขวาไปซ้าย บนลงล่าง",
            "M3,3 H23 V21 H3 Z M13,3 V21 M20,12 H6 M9,9 L6,12 L9,15",
            "มังงะ\nขวา→ซ้าย");
        DocKindWebtoonRadio = KindRadio("DocKindWebtoonRadio", false,
            "เว็บตูน / มังฮวา — เลื่อนอ่านบนลงล่าง",
            "M8,1 H18 V23 H8 Z M13,5 V19 M10,16 L13,19 L16,16",
            "เว็บตูน\nบน→ล่าง");
        DocKindComicRadio = KindRadio("DocKindComicRadio", false,
            "คอมิก — อ่านซ้ายไปขวา บนลงล่าง",
            "M3,3 H23 V21 H3 Z M13,3 V21 M6,12 H20 M17,9 L20,12 L17,15",
            "คอมิก\nซ้าย→ขวา");

        DocOptionsPanel.Children.Add(new TextBlock { Classes = { "docLabel" }, Text = "รูปแบบไฟล์ผลลัพธ์" });

        DocOutputFormatComboBox = Named(new ComboBox { Classes = { "doc" } }, "DocOutputFormatComboBox");
        DocOutputFormatComboBox.SelectionChanged += DocOutputFormatComboBox_SelectionChanged;
        DocOptionsPanel.Children.Add(DocOutputFormatComboBox);

        DocOptionsPanel.Children.Add(new TextBlock { Classes = { "docLabel" }, Text = "โหมดสแกนรูป / หน้าเอกสารที่เป็นรูป" });

        DocOcrModeComboBox = Named(new ComboBox { Classes = { "doc" } }, "DocOcrModeComboBox");
        DocOptionsPanel.Children.Add(DocOcrModeComboBox);
        DocOcrModeComboBox.SelectionChanged += DocOcrModeComboBox_SelectionChanged;
        DocOcrModeComboBox.Items.Add(new ComboBoxItem
        {
            Classes = { "free" },
            Content = "ธรรมดา — สแกนในเครื่อง (ฟรี)",
            FontWeight = FontWeight.SemiBold,
        });
        DocOcrModeComboBox.Items.Add(new ComboBoxItem
        {
            Classes = { "paid" },
            Content = "ละเอียด — สแกนเอกสารอย่างละเอียด (1 เครดิต/รูป)",
            FontWeight = FontWeight.SemiBold,
        });
        DocOcrModeComboBox.SelectedIndex = 0;

        DocSourceLangText = Named(new TextBlock
        {
            Text = "ภาษาต้นทาง: กำลังตรวจ…",
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 6),
        }, "DocSourceLangText");
        DocOptionsPanel.Children.Add(DocSourceLangText);

        DocLangPanel = Named(new StackPanel(), "DocLangPanel");
        DocOptionsPanel.Children.Add(DocLangPanel);

        DocWantTranslateCheckBox = Named(new CheckBox
        {
            Classes = { "doc" },
            Content = "ต้องการแปลเอกสาร",
            IsChecked = false,
        }, "DocWantTranslateCheckBox");
        DocWantTranslateCheckBox.IsCheckedChanged += DocWantTranslateCheckBox_Toggled;
        DocLangPanel.Children.Add(DocWantTranslateCheckBox);

        DocTargetPanel = Named(new StackPanel { IsVisible = false }, "DocTargetPanel");
        DocLangPanel.Children.Add(DocTargetPanel);

        DocTargetPanel.Children.Add(new TextBlock { Classes = { "docLabel" }, Text = "ภาษาปลายทางที่จะแปล" });
        DocTargetLangComboBox = Named(new ComboBox { Classes = { "doc" } }, "DocTargetLangComboBox");
        DocTargetPanel.Children.Add(DocTargetLangComboBox);
        DocTargetPanel.Children.Add(new TextBlock { Classes = { "docLabel" }, Text = "สำนวนการแปล" });
        DocStyleComboBox = Named(new ComboBox { Classes = { "doc" } }, "DocStyleComboBox");
        DocTargetPanel.Children.Add(DocStyleComboBox);

        DocTrimHeaderFooterCheckBox = Named(new CheckBox
        {
            Classes = { "doc" },
            Content = "ตัด Header / Footer อัตโนมัติ",
            IsChecked = false,
        }, "DocTrimHeaderFooterCheckBox");
        DocTrimHeaderFooterCheckBox.IsCheckedChanged += DocTrimHeaderFooterCheckBox_Toggled;
        DocOptionsPanel.Children.Add(DocTrimHeaderFooterCheckBox);

        DocCropPanel = Named(new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            IsVisible = false,
        }, "DocCropPanel");
        DocOptionsPanel.Children.Add(DocCropPanel);

        DocCropPanel.Children.Add(new TextBlock { Classes = { "docLabel" }, Text = "ครอบตัดหน้า (เลือกส่วนที่จะตัดเอง)" });

        var cropGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        DocCropPanel.Children.Add(cropGrid);

        cropGrid.Children.Add(new TextBlock
        {
            Text = "ตัดขอบบน",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 13.5,
        });

        DocCropTopSlider = Named(new Slider
        {
            [Grid.ColumnProperty] = 1,
            Minimum = 0,
            Maximum = 30,
            Value = 0,
            Margin = new Thickness(0, -10, 0, -10),
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
        }, "DocCropTopSlider");
        DocCropTopSlider.ValueChanged += DocCropSlider_ValueChanged;
        cropGrid.Children.Add(DocCropTopSlider);

        DocCropTopValueText = Named(new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            Text = "0%",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 13.5,
            MinWidth = 34,
        }, "DocCropTopValueText");
        cropGrid.Children.Add(DocCropTopValueText);

        cropGrid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 1,
            Text = "ตัดขอบล่าง",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 13.5,
        });

        DocCropBottomSlider = Named(new Slider
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            Minimum = 0,
            Maximum = 30,
            Value = 0,
            Margin = new Thickness(0, -10, 0, -10),
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
        }, "DocCropBottomSlider");
        DocCropBottomSlider.ValueChanged += DocCropSlider_ValueChanged;
        cropGrid.Children.Add(DocCropBottomSlider);

        DocCropBottomValueText = Named(new TextBlock
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 2,
            Text = "0%",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 13.5,
            MinWidth = 34,
        }, "DocCropBottomValueText");
        cropGrid.Children.Add(DocCropBottomValueText);

        DocOptionsPanel.Children.Add(new TextBlock { Classes = { "docLabel" }, Text = "ฟอนต์ของเอกสารผลลัพธ์" });

        DocFontModeComboBox = Named(new ComboBox
        {
            Classes = { "doc" },
            Margin = new Thickness(0, 0, 0, 4),
        }, "DocFontModeComboBox");
        DocOptionsPanel.Children.Add(DocFontModeComboBox);
        DocFontModeComboBox.SelectionChanged += DocFontModeComboBox_SelectionChanged;
        DocFontModeComboBox.Items.Add(new ComboBoxItem { Content = "ใช้ฟอนต์เดิมของเอกสาร" });
        DocFontModeComboBox.Items.Add(new ComboBoxItem { Content = "ใช้ฟอนต์ในเครื่องแทน" });
        DocFontModeComboBox.SelectedIndex = 0;

        DocFontFamilyComboBox = Named(new ComboBox
        {
            Classes = { "doc" },
            IsVisible = false,
            MaxDropDownHeight = 360,
        }, "DocFontFamilyComboBox");
        DocOptionsPanel.Children.Add(DocFontFamilyComboBox);

        DocReportCard = Named(new Border
        {
            BorderBrush = Solid(4280232522u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 4, 0, 8),
            IsVisible = false,
        }, "DocReportCard");
        DocOptionsPanel.Children.Add(DocReportCard);

        var reportStack = new StackPanel();
        DocReportCard.Child = reportStack;

        DocReportText = Named(new SelectableTextBlock
        {
            Text = "-",
            Foreground = Solid(4293060848u),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            FontSize = 13.5,
        }, "DocReportText");
        reportStack.Children.Add(DocReportText);

        DocDeepRescanButton = Named(new Button
        {
            Content = "สแกนเอกสารอย่างละเอียดอีกครั้ง (มีค่าใช้จ่าย)",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false,
        }, "DocDeepRescanButton");
        DocDeepRescanButton.Click += DocDeepRescanButton_Click;
        reportStack.Children.Add(DocDeepRescanButton);

        DocProgressText = Named(new TextBlock
        {
            Text = "",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            Margin = new Thickness(0, 2, 0, 0),
        }, "DocProgressText");
        DocSelectedPanel.Children.Add(DocProgressText);

        // Right card: preview
        var previewCard = new Border { [Grid.ColumnProperty] = 2, Classes = { "card" } };
        columns.Children.Add(previewCard);

        var previewGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        previewCard.Child = previewGrid;

        previewGrid.Children.Add(new TextBlock
        {
            Text = "Preview เอกสาร",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 10),
        });

        DocPreviewInfoText = Named(new TextBlock
        {
            [Grid.RowProperty] = 1,
            Text = "เลือกไฟล์เพื่อดูตัวอย่าง — แถบทึบด้านบน/ล่างคือส่วนที่จะถูกครอบตัด",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            Margin = new Thickness(0, 0, 0, 8),
        }, "DocPreviewInfoText");
        previewGrid.Children.Add(DocPreviewInfoText);

        DocPreviewScroll = Named(new ScrollViewer
        {
            [Grid.RowProperty] = 2,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }, "DocPreviewScroll");
        previewGrid.Children.Add(DocPreviewScroll);

        var previewContent = new Grid();
        DocPreviewScroll.Content = previewContent;

        DocPreviewImageHost = Named(new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
        }, "DocPreviewImageHost");
        previewContent.Children.Add(DocPreviewImageHost);

        DocPreviewImage = Named(new Image
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
        }, "DocPreviewImage");
        DocPreviewImageHost.Children.Add(DocPreviewImage);

        DocPreviewTopCropBand = Named(new Rectangle
        {
            Fill = Solid(2295944015u),
            VerticalAlignment = VerticalAlignment.Top,
            Height = 0,
            IsHitTestVisible = false,
            IsVisible = false,
        }, "DocPreviewTopCropBand");
        DocPreviewImageHost.Children.Add(DocPreviewTopCropBand);

        DocPreviewBottomCropBand = Named(new Rectangle
        {
            Fill = Solid(2295944015u),
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 0,
            IsHitTestVisible = false,
            IsVisible = false,
        }, "DocPreviewBottomCropBand");
        DocPreviewImageHost.Children.Add(DocPreviewBottomCropBand);

        DocPreviewText = Named(new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            FontSize = 13.5,
            IsVisible = false,
        }, "DocPreviewText");
        previewContent.Children.Add(DocPreviewText);

        DocFolderListPanel = Named(new StackPanel { IsVisible = false }, "DocFolderListPanel");
        previewContent.Children.Add(DocFolderListPanel);

        DocFolderListPanel.Children.Add(new TextBlock
        {
            Text = "เลือกไฟล์ที่จะใช้ (คลิก / ⌘ / ⇧ เหมือนเลือกไฟล์ใน Finder)",
            FontSize = 13.5,
            Margin = new Thickness(0, 0, 0, 6),
        });

        DocFolderList = Named(new ListBox
        {
            Classes = { "docList" },
            SelectionMode = SelectionMode.Multiple,
            MaxHeight = 420,
        }, "DocFolderList");
        DocFolderList.SelectionChanged += DocFolderList_SelectionChanged;
        DocFolderListPanel.Children.Add(DocFolderList);

        DocFolderSelectionText = Named(new TextBlock
        {
            Text = "ยังไม่ได้เลือกไฟล์",
            FontSize = 13,
            Margin = new Thickness(0, 6, 0, 6),
        }, "DocFolderSelectionText");
        DocFolderListPanel.Children.Add(DocFolderSelectionText);

        DocMergeOrderPanel = Named(new StackPanel { IsVisible = false }, "DocMergeOrderPanel");
        DocFolderListPanel.Children.Add(DocMergeOrderPanel);

        DocMergeOrderPanel.Children.Add(new TextBlock
        {
            Text = "ลำดับการรวมเอกสาร (ลากแถวเพื่อสลับลำดับ)",
            FontSize = 13.5,
            Margin = new Thickness(0, 4, 0, 4),
        });

        DocMergeOrderList = Named(new ListBox
        {
            Classes = { "docList" },
            MaxHeight = 220,
            [DragDrop.AllowDropProperty] = true,
        }, "DocMergeOrderList");
        DocMergeOrderPanel.Children.Add(DocMergeOrderList);

        // Footer bar
        var footer = new Border
        {
            [Grid.RowProperty] = 1,
            Background = Solid(4279310379u),
            BorderBrush = Solid(4280168793u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 12, 0, 0),
        };
        body.Children.Add(footer);

        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Child = footerGrid;

        DocManageButton = Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "primary" },
            Content = "จัดการเอกสาร",
            MinWidth = 140,
        }, "DocManageButton");
        DocManageButton.Click += DocManageButton_Click;
        footerGrid.Children.Add(DocManageButton);

        // Confirmation overlay
        DocConfirmOverlay = Named(new Grid
        {
            Background = Solid(3422948116u),
            IsVisible = false,
            ZIndex = 20,
        }, "DocConfirmOverlay");
        root.Children.Add(DocConfirmOverlay);

        var confirmCard = new Border
        {
            MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Solid(4279112738u),
            BorderBrush = Solid(4280232522u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16, 18, 16),
        };
        DocConfirmOverlay.Children.Add(confirmCard);

        var confirmStack = new StackPanel { MinWidth = 460 };
        confirmCard.Child = confirmStack;

        DocConfirmTitleText = Named(new TextBlock
        {
            Text = "สรุปก่อนเริ่ม",
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 4),
        }, "DocConfirmTitleText");
        confirmStack.Children.Add(DocConfirmTitleText);

        confirmStack.Children.Add(new TextBlock
        {
            Text = "ระบบยังไม่หักเครดิตและยังไม่เริ่มทำงาน จนกว่าจะกดยืนยัน",
            Foreground = Solid(4287931320u),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        });

        var rowsBox = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(8),
            Background = Solid(4278915104u),
            BorderBrush = Solid(4280232522u),
            BorderThickness = new Thickness(1),
        };
        confirmStack.Children.Add(rowsBox);

        DocConfirmRowsPanel = Named(new StackPanel(), "DocConfirmRowsPanel");
        rowsBox.Child = DocConfirmRowsPanel;

        DocConfirmNoteBox = Named(new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(8),
            Background = Solid(4278916648u),
            BorderBrush = Solid(4282090230u),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 12, 0, 0),
        }, "DocConfirmNoteBox");
        confirmStack.Children.Add(DocConfirmNoteBox);

        DocConfirmNoteText = Named(new TextBlock
        {
            Text = "",
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
        }, "DocConfirmNoteText");
        DocConfirmNoteBox.Child = DocConfirmNoteText;

        var confirmButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Spacing = 10,
        };
        confirmStack.Children.Add(confirmButtons);

        DocConfirmCancelButton = Named(new Button
        {
            Content = "ยกเลิก",
            Padding = new Thickness(16, 7, 16, 7),
        }, "DocConfirmCancelButton");
        DocConfirmCancelButton.Click += DocConfirmCancelButton_Click;
        confirmButtons.Children.Add(DocConfirmCancelButton);

        DocConfirmOkButton = Named(new Button
        {
            Classes = { "primary" },
            Content = "ยืนยัน",
            Padding = new Thickness(16, 7, 16, 7),
        }, "DocConfirmOkButton");
        DocConfirmOkButton.Click += DocConfirmOkButton_Click;
        confirmButtons.Children.Add(DocConfirmOkButton);

        // Loading overlay
        DocLoadingOverlay = Named(new Grid
        {
            Background = Solid(3422948116u),
            IsVisible = false,
            ZIndex = 10,
        }, "DocLoadingOverlay");
        root.Children.Add(DocLoadingOverlay);

        var loadingStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DocLoadingOverlay.Children.Add(loadingStack);

        loadingStack.Children.Add(new Border
        {
            Width = 96,
            Height = 96,
            CornerRadius = new CornerRadius(48),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Solid(4279114542u),
            BorderBrush = Solid(4280472558u),
            BorderThickness = new Thickness(2),
            ClipToBounds = true,
            Child = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://ThaiGameTranslator.Mac/Assets/logo.png"))),
                Margin = new Thickness(10),
                Stretch = Stretch.Uniform,
            },
        });

        DocLoadingText = Named(new TextBlock
        {
            Text = "กำลังสแกนเอกสาร กรุณารอสักครู่…",
            Foreground = Solid(4280472558u),
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            TextAlignment = TextAlignment.Center,
        }, "DocLoadingText");
        loadingStack.Children.Add(DocLoadingText);

        DocLoadingBar = Named(new ProgressBar
        {
            IsIndeterminate = true,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Width = 280,
            Height = 8,
            MinHeight = 8,
            Foreground = Solid(4280472558u),
            Background = Solid(4278915104u),
        }, "DocLoadingBar");
        loadingStack.Children.Add(DocLoadingBar);

        DocLoadingPercentText = Named(new TextBlock
        {
            Text = "0%",
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Foreground = Solid(4280472558u),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
        }, "DocLoadingPercentText");
        loadingStack.Children.Add(DocLoadingPercentText);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
