/*
 * Draws the subtitle cues active at a given time onto an Avalonia Canvas, in the logical
 * coordinates of the player overlay box. Configure must be called first with the box size, scale
 * and reference resolution, and Render does nothing while the box is under 4×4. Each Render picks
 * at most one cue per track and builds a key from those cues, the global style and the box size.
 * It calls Rebuild only when that key changes or the caller passes dirty = true. Rebuild creates
 * one Canvas per cue, holding per-word canvases of box, shadow, outline and fill shapes, and
 * records them in CueScene and WordScene. Every frame then only sets opacities, transforms and
 * brushes on those records from SubtitleEffectEvaluator values, while LibassFit font metrics are
 * cached in a static dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Layout;
using ThaiGameTranslator.Core.Services.Video;
using Path = Avalonia.Controls.Shapes.Path;

namespace ThaiGameTranslator.Mac.Views.Video;

/// <summary>
/// Scene แสดงซับไตเติ้ลบน player — แสดงให้ตรงกับที่ libass วาดจากไฟล์ .ass
/// <list type="bullet">
///   <item>effect ต่อ cue และต่อคำ มาจาก <see cref="SubtitleEffectEvaluator"/></item>
///   <item>ตัดบรรทัด / margin / ตำแหน่ง ผ่าน <see cref="SubtitleLineWrapper"/>
///     ในพิกัดเดียวกับ player overlay (BoxW×BoxH logical)</item>
///   <item><see cref="Render"/> = update existing child's opacity/Transform
///     + fill gradient — ไม่ clear+rebuild ทุก frame
///     (rebuild เมื่อ cue หรือ style เปลี่ยน เช็คผ่าน <see cref="StyleKey"/>)</item>
/// </list>
/// </summary>
public sealed class SubtitleOverlayScene
{
    /// <summary>
    /// Rebuild and Clear remove every child of this canvas, so anything else placed on it is lost
    /// at the next rebuild.
    /// </summary>
    private readonly Canvas _canvas;
    /// <summary>
    /// Logical overlay size in pixels; _scale converts style and reference-resolution units into
    /// this box, and _refH doubles as the play resolution height.
    /// </summary>
    private double _boxW;
    private double _boxH;
    private double _scale;
    private double _refH;
    private int _playResX;

    /// <summary>
    /// One entry per cue group built by the last Rebuild, in track order; Render walks this list
    /// every frame.
    /// </summary>
    private readonly List<CueScene> _cues = new();
    /// <summary>
    /// Render's key always contains '#' separators, so an empty value can never match and forces
    /// the next Render to rebuild.
    /// </summary>
    private string _builtKey = string.Empty;

    public SubtitleOverlayScene(Canvas canvas) { _canvas = canvas; }

    /// <summary>
    /// Until this sets a box of at least 4×4, Render returns without touching the canvas or the
    /// dirty flag.
    /// </summary>
    public void Configure(double boxW, double boxH, double scale, int playResX, double refH)
    {
        _boxW = boxW; _boxH = boxH; _scale = scale; _playResX = playResX; _refH = refH;
        _builtKey = string.Empty; // scale changed, force rebuild
    }

    /// <summary>
    /// Resetting the key makes the next Render rebuild even when the same cues are still active.
    /// </summary>
    public void Clear()
    {
        _canvas.Children.Clear();
        _cues.Clear();
        _builtKey = string.Empty;
    }

    /// <summary>
    /// Update scene — update existing child's Transform/Opacity, rebuild only
    /// if cue set or style key changed.
    /// </summary>
    public void Render(IReadOnlyList<SubtitleTrack> tracks, SubtitleStyle globalStyle,
        double tSec, ref bool dirty, IReadOnlyList<SubtitlePreset>? presets = null)
    {
        // A too-small box leaves dirty untouched, so a pending forced rebuild survives until a
        // usable size arrives.
        if (_boxW < 4 || _boxH < 4) return;

        var active = new List<(int TrackIdx, SubtitleCue Cue)>();
        for (int i = 0; i < tracks.Count; i++)
        {
            // Only the first cue in list order whose half-open range [StartSec, EndSec) holds tSec
            // is used; a cue ending exactly at tSec is already gone.
            var cue = tracks[i].Cues.FirstOrDefault(x => x.StartSec <= tSec && tSec < x.EndSec);
            if (cue != null) active.Add((i, cue));
        }

        // Key parts: track index, start time to three decimals, text hash and override key per
        // cue, then StyleKey and the box size rounded to whole pixels, e.g.
        // "0:1.5:<hash>:<ovr>#<style>#640x360". _scale is not part of it, which is why Configure
        // clears _builtKey.
        var key = string.Join("|", active.Select(a =>
            $"{a.TrackIdx}:{a.Cue.StartSec:0.###}:{a.Cue.Text.GetHashCode()}:{SubtitleCueFx.OverrideKey(a.Cue)}"))
            + "#" + StyleKey(globalStyle) + $"#{_boxW:0}x{_boxH:0}";
        // dirty is the caller's force flag; it is cleared here so one request causes exactly one
        // rebuild.
        if (dirty || key != _builtKey)
        {
            Rebuild(active, tracks.Count, globalStyle, presets);
            _builtKey = key;
            dirty = false;
        }

        foreach (var cs in _cues)
        {
            var s = cs.Style;
            // Uses the effective per-cue style stored at rebuild time, not globalStyle, so preset
            // overrides keep applying to effects.
            var cv = SubtitleEffectEvaluator.EvaluateCue(s, cs.Cue, tSec);
            cs.Group.Opacity = cv.Alpha;
            // OffsetY is in reference units and is multiplied by _scale into logical pixels.
            cs.Offset.Y = cv.OffsetY * _scale;
            cs.Squash.ScaleX = cv.ScaleX; cs.Squash.ScaleY = cv.ScaleY;
            foreach (var ws in cs.Words)
            {
                var wv = SubtitleEffectEvaluator.EvaluateWord(s, cs.Cue, ws.Word, tSec);
                ws.Group.Opacity = wv.Alpha;
                ws.Scale.ScaleX = ws.Scale.ScaleY = wv.Scale;
                ws.Fill.Fill = FillBrush(s, wv);
                // Box exists only in word-box mode; once BoxAlpha passes 0.5, outline and shadow
                // are hidden so the word sits on the box, e.g. BoxAlpha 0.6 gives stroke opacity
                // 0.
                if (ws.Box != null)
                {
                    ws.Box.Opacity = wv.BoxAlpha * s.HighlightBoxOpacity;
                    var onBox = wv.BoxAlpha > 0.5;
                    ws.Stroke.Opacity = onBox ? 0 : 1;
                    if (ws.Shadow != null) ws.Shadow.Opacity = onBox ? 0 : 1;
                }
                // Glow widens the outline by up to 5 px and tints it toward the highlight colour;
                // e.g. outline 2, Glow 0.5, _scale 1 gives (2 + 2.5) × 1 × 2 = 9. Below 0.01 the
                // plain outline returns and the blur effect is removed.
                if (s.Animation == SubtitleAnimation.Glow)
                {
                    ws.Stroke.Stroke = wv.Glow > 0.01
                        ? new SolidColorBrush(Lerp(Parse(s.OutlineColor), Parse(s.HighlightColor), wv.Glow))
                        : new SolidColorBrush(Parse(s.OutlineColor));
                    ws.Stroke.StrokeThickness = (s.OutlineWidthPx + 5.0 * wv.Glow) * _scale * 2.0;
                    ws.Stroke.Effect = wv.Glow > 0.01
                        ? new DropShadowEffect
                          {
                              Color = Parse(s.HighlightColor),
                              BlurRadius = 5.0 * _scale * 3,
                              OffsetX = 0, OffsetY = 0,
                              Opacity = wv.Glow,
                          }
                        : null;
                }
            }
        }
    }

    /// <summary>
    /// Every style field that changes layout or the brushes built in Rebuild; any difference here
    /// makes Render's key differ and triggers a rebuild.
    /// </summary>
    private static string StyleKey(SubtitleStyle s) =>
        $"{s.FontFamily}|{s.FontSizePx}|{s.Bold}|{s.Italic}|{s.TextColor}|{s.HighlightColor}|{s.OutlineColor}|{s.OutlineWidthPx}|{s.ShadowDepthPx}|{s.BackgroundBox}|{s.BackgroundOpacity}|{s.Alignment}|{s.VerticalPosition}|{s.MarginVerticalPx}|{s.MarginHorizontalPx}|{s.Animation}|{s.Speed}|{s.HighlightBox}|{s.HighlightBoxColor}|{s.HighlightScale}|{s.MaxLines}|{s.MaxCharsPerLine}|{s.PosX}|{s.PosY}|{s.SafeInsetLeft}|{s.SafeInsetTop}|{s.SafeInsetRight}|{s.SafeInsetBottom}";

    /// <summary>
    /// Fill at or below 0.001 paints all text colour, at or above 0.999 all highlight colour. In
    /// between, a left-to-right gradient with two stops at f gives a hard edge: f = 0.3 paints the
    /// left 30% of the word highlight and the rest text colour.
    /// </summary>
    private static IBrush FillBrush(SubtitleStyle style, WordVisual wv)
    {
        var tc = Parse(style.TextColor);
        // ใช้สี highlight เดียวกับที่ ASS writer ใช้ (word box ใช้สีตัวอักษรของ box)
        var hc = Parse(AssSubtitleWriter.UseWordBox(style)
            ? style.HighlightBoxTextColor : style.HighlightColor);
        if (wv.Fill <= 0.001) return new SolidColorBrush(tc);
        if (wv.Fill >= 0.999) return new SolidColorBrush(hc);
        var f = wv.Fill;
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(hc, 0));
        brush.GradientStops.Add(new GradientStop(hc, f));
        brush.GradientStops.Add(new GradientStop(tc, f));
        brush.GradientStops.Add(new GradientStop(tc, 1));
        return brush;
    }

    /// <summary>
    /// Cues whose wrapping yields no lines are skipped, so _cues can hold fewer entries than
    /// active.
    /// </summary>
    private void Rebuild(List<(int TrackIdx, SubtitleCue Cue)> active, int trackCount, SubtitleStyle globalStyle, IReadOnlyList<SubtitlePreset>? presets)
    {
        _canvas.Children.Clear();
        _cues.Clear();
        if (active.Count == 0) return;

        foreach (var (trackIdx, cue) in active)
        {
            // แปลง effective style ตาม preset (เหมือนตอน export)
            var style = SubtitleCueFx.Effective(globalStyle, cue, presets);
            var typeface = new Typeface(new FontFamily(style.FontFamily),
                style.Italic ? FontStyle.Italic : FontStyle.Normal,
                style.Bold ? FontWeight.Bold : FontWeight.Normal);
            // libass per-font spacing — อ่านจาก OS/2 table (cached)
            var (NatHScale, BaselineInNatRatio) = LibassFit(typeface);
            // Dividing by NatHScale shrinks the em size so the font's natural line height equals
            // FontSizePx*_scale; e.g. 40 px at _scale 1 with NatHScale 1.25 gives a 32 px em.
            var fitPx = style.FontSizePx * _scale / NatHScale;
            // Each wrapped line advances by the full font size in logical pixels, independent of
            // the reduced em size in fitPx.
            var lineH = style.FontSizePx * _scale;
            // Vertical band per track in reference units, used to stack tracks by index; e.g. 40
            // px with MaxLines 2 gives 40 × 1.25 × 2 = 100.
            var blockH = style.FontSizePx * 1.25 * Math.Max(1, style.MaxLines);
            var charsPerLine = SubtitleLineWrapper.FitCharsPerLine(style, _playResX);

            var outlineBrush = new SolidColorBrush(Parse(style.OutlineColor));
            // Shadow brush is fixed at 70% opacity regardless of style.
            var shadowBrush = new SolidColorBrush(Parse(style.ShadowColor)) { Opacity = 0.7 };
            var bgBoxBrush = new SolidColorBrush(Parse(style.BackgroundColor)) { Opacity = style.BackgroundOpacity };
            var boxFill = new SolidColorBrush(Parse(style.HighlightBoxColor));
            var wordBox = AssSubtitleWriter.UseWordBox(style);

            var rawLines = SubtitleLineWrapper.WrapFit(cue, charsPerLine, style.MaxLines);
            if (rawLines.Count == 0) continue;

            // Each word is measured separately with the th-TH culture and an em size of at least
            // 1; the white brush is irrelevant because only the outline geometry is used.
            var lineFmts = rawLines.Select(line =>
                line.Select(w => new FormattedText(w.Text,
                    System.Globalization.CultureInfo.GetCultureInfo("th-TH"),
                    FlowDirection.LeftToRight, typeface, Math.Max(1, fitPx), Brushes.White)).ToList()).ToList();
            // Widest line in logical pixels, passed (divided by _scale) to ClampCenter for free
            // positioning.
            var maxW = lineFmts.Max(f => f.Sum(t => t.WidthIncludingTrailingWhitespace));
            int playResY = (int)Math.Round(_refH);
            var (mlLeft, mlRight) = SubtitleLineWrapper.EffectiveMarginH(style, _playResX);
            var mlBot = SubtitleLineWrapper.EffectiveMarginV(style, playResY);
            // Middle places the whole stack of track bands in the middle of the reference height;
            // otherwise the value is a distance from the bottom margin, and Top and Bottom read it
            // from their own edge below.
            var computedY = style.VerticalPosition == SubtitleVerticalPosition.Middle
                ? (_refH - blockH * trackCount) / 2.0 + trackIdx * blockH
                : mlBot + trackIdx * blockH;
            // Block height in logical pixels; a Bottom block ends this far above its computed
            // edge.
            var totalH = rawLines.Count * lineH;
            double cx, cy;
            // PosX and PosY are fractions of the reference resolution, e.g. PosX 0.5 at 1920 gives
            // 960, with later tracks pushed down by blockH. Sizes go in reference units and the
            // clamped centre comes back in them too, hence the later × _scale.
            if (style.HasFreePosition)
            {
                (cx, cy) = SubtitleLineWrapper.ClampCenter(style, _playResX, (int)Math.Round(_refH),
                    style.PosX!.Value * _playResX,
                    style.PosY!.Value * _refH + trackIdx * blockH, maxW / _scale, totalH / _scale);
            }
            else { cx = 0; cy = 0; }
            // Bottom counts computedY up from the box bottom and subtracts totalH so the last line
            // ends at that margin; e.g. box 360, _scale 0.5, computedY 60, totalH 40 gives 360 −
            // 30 − 40 = 290.
            var blockTop = style.HasFreePosition ? cy * _scale - totalH / 2.0
                : style.VerticalPosition == SubtitleVerticalPosition.Bottom
                    ? _boxH - computedY * _scale - totalH
                    : computedY * _scale;

            // cs.Offset และ cs.Squash ถูก set ทุก frame ใน Render — ตั้ง 0/1 เป็น initial
            var ground = new Canvas
            {
                Width = _boxW,
                Height = _boxH,
            };
            var squashXform = new ScaleTransform(1.0, 1.0);
            var offsetXform = new TranslateTransform(0.0, 0.0);
            // The origin sits at the horizontal centre and the bottom edge of the text block, so
            // squash scales the lines toward their lower edge instead of the box centre.
            ground.RenderTransformOrigin = new RelativePoint(0.5, (blockTop + totalH) / Math.Max(1, _boxH), RelativeUnit.Relative);
            // Squash is added before offset, so the per-frame vertical offset is applied after
            // scaling and is not itself squashed.
            var tg = new TransformGroup();
            tg.Children.Add(squashXform);
            tg.Children.Add(offsetXform);
            ground.RenderTransform = tg;

            var words = new List<WordScene>();
            for (int li = 0; li < rawLines.Count; li++)
            {
                var line = rawLines[li];
                var fmts = lineFmts[li];
                var lSum = fmts.Sum(f => f.WidthIncludingTrailingWhitespace);
                var lx = style.HasFreePosition ? cx * _scale - lSum / 2.0
                    : style.Alignment switch
                    {
                        SubtitleAlignment.Left => mlLeft * _scale,
                        SubtitleAlignment.Right => _boxW - mlRight * _scale - lSum,
                        _ => (mlLeft * _scale + (_boxW - mlRight * _scale) - lSum) / 2.0,
                    };
                var ly = blockTop + li * lineH;

                if (style.BackgroundBox)
                {
                    // Background padding follows the outline width but never drops below 2 px.
                    var pad = Math.Max(2, style.OutlineWidthPx * _scale);
                    var bg = new Rectangle
                    {
                        Width = lSum + pad * 2,
                        Height = lineH,
                        Fill = bgBoxBrush,
                    };
                    Canvas.SetLeft(bg, lx - pad);
                    Canvas.SetTop(bg, ly);
                    ground.Children.Add(bg);
                }

                // Words advance by width including trailing whitespace, so spaces in word text
                // become gaps between word shapes.
                var xWord = lx;
                for (int wi = 0; wi < line.Count; wi++)
                {
                    var w = line[wi];
                    var ft = fmts[wi];
                    // Puts the glyph baseline at BaselineInNatRatio of the line height;
                    // ft.Baseline is subtracted because the geometry origin is the text's top
                    // edge. E.g. lineH 40, ratio 0.8, ft.Baseline 26 gives ly + 6.
                    var baseline = ly + lineH * BaselineInNatRatio - ft.Baseline;
                    var geom = ft.BuildGeometry(new Avalonia.Point(xWord, baseline));
                    var bounds = new Avalonia.Rect(xWord, baseline, Math.Max(1, ft.Width), Math.Max(1, ft.Height));

                    // word-scale ด้วย Canvas แยกต่อคำ scale รอบกึ่งกลางคำ
                    var wordGround = new Canvas
                    {
                        Width = _boxW,
                        Height = _boxH,
                    };
                    var wordXform = new ScaleTransform(1.0, 1.0);
                    // Each word gets a full-box canvas so its scale origin, given relative to the
                    // box, lands on the word's centre and the word scales in place.
                    wordGround.RenderTransformOrigin = new RelativePoint(
                        (bounds.X + bounds.Width / 2.0) / Math.Max(1, _boxW),
                        (bounds.Y + bounds.Height / 2.0) / Math.Max(1, _boxH),
                        RelativeUnit.Relative);
                    wordGround.RenderTransform = wordXform;

                    // highlight box (visible only when wordBox + active)
                    Rectangle? boxRect = null;
                    // The box extends 12 × _scale on each side and half that above and below the
                    // word; it starts invisible and Render fades it in.
                    if (wordBox)
                    {
                        var pad = 12.0 * _scale;
                        boxRect = new Rectangle
                        {
                            Width = bounds.Width + pad * 2,
                            Height = bounds.Height + pad,
                            RadiusX = 3.0 * _scale,
                            RadiusY = 3.0 * _scale,
                            Fill = boxFill,
                            Opacity = 0,
                        };
                        Canvas.SetLeft(boxRect, bounds.X - pad);
                        Canvas.SetTop(boxRect, bounds.Y - pad / 2.0);
                        wordGround.Children.Add(boxRect);
                    }

                    Path? shadow = null;
                    // Shadow is the same geometry shifted diagonally by the shadow depth, and is
                    // only built when depth is positive and geometry exists.
                    if (style.ShadowDepthPx > 0 && geom != null)
                    {
                        shadow = new Path { Data = geom, Fill = shadowBrush, RenderTransform = new TranslateTransform(style.ShadowDepthPx * _scale, style.ShadowDepthPx * _scale) };
                        wordGround.Children.Add(shadow);
                    }
                    // Fill is drawn above the stroke and covers its inner half, so the thickness
                    // is doubled to leave OutlineWidthPx visible outside the glyph.
                    var strokePath = new Path { Data = geom, Stroke = outlineBrush, StrokeThickness = style.OutlineWidthPx * _scale * 2, StrokeJoin = PenLineJoin.Round };
                    wordGround.Children.Add(strokePath);
                    var fillPath = new Path { Data = geom, Fill = new SolidColorBrush(Parse(style.TextColor)) };
                    wordGround.Children.Add(fillPath);
                    ground.Children.Add(wordGround);

                    words.Add(new WordScene
                    {
                        Word = w, Group = wordGround, Scale = wordXform, Fill = fillPath,
                        Stroke = strokePath, Shadow = shadow, Box = boxRect, Bounds = bounds,
                    });

                    // Next word starts right after this one on the same line; lines restart at
                    // their own lx.
                    xWord += ft.WidthIncludingTrailingWhitespace;
                }
            }

            _canvas.Children.Add(ground);
            // Only the pieces Render changes per frame are kept; layout values are fixed until the
            // next rebuild.
            _cues.Add(new CueScene { Cue = cue, Group = ground, Squash = squashXform, Offset = offsetXform, Words = words, Style = style });
        }
    }

    /// <summary>
    /// NatHScale/ascender ratio ของฟอนต์จาก OS/2 table (usWinAscent/usWinDescent);
    /// ถ้าไม่มี table ใช้ font metrics; ถ้าล้มเหลวหรือค่าผิดปกติ คืน default (1.2, 0.8)
    /// </summary>
    internal static (double NatHScale, double BaselineInNatRatio) LibassFit(Typeface typeface)
    {
        // Cache key is family name, weight and style; size does not matter because both results
        // are ratios.
        var key = typeface.FontFamily.Name + typeface.Weight.ToString() + typeface.Style.ToString();
        if (SpacingCache.TryGetValue(key, out var cached)) return cached;

        // Default used when no metrics can be read or they fall outside the accepted range.
        var result = (1.2, 0.8);
        try
        {
          var glyph = typeface.GlyphTypeface;
          var m = glyph.Metrics;
          double em = m.DesignEmHeight;
          // The OS/2 table must be at least 78 bytes to reach usWinDescent.
          if (em > 0 && glyph.TryGetTable(0x4F532F32u, out var os2) && os2 != null && os2.Length >= 78)
          {
              var ascent = (os2[74] << 8) | os2[75];    // usWinAscent:  74 (uint16 BE)
              var descent = (os2[76] << 8) | os2[77];   // usWinDescent: 76 (uint16 BE)
              if (ascent + descent > 0)
              {
                  // E.g. ascent 1900, descent 500, em 2048 gives about (1.17, 0.79).
                  result = ((ascent + descent) / em,
                            ascent / (double)(ascent + descent));
              }
          }
          else if (em > 0)
          {
              // Font metrics may give ascent and descent with either sign, so magnitudes are used.
              double asc = Math.Abs(m.Ascent);
              double desc = Math.Abs(m.Descent);
              if (asc + desc > 0) result = ((asc + desc) / em, asc / (asc + desc));
          }
          // A natural height outside 0.5–3 em falls back to the default.
          if (result.Item1 < 0.5 || result.Item1 > 3.0) result = (1.2, 0.8);
        }
        catch (Exception)
        {
            result = (1.2, 0.8);
        }
        // Defaults are cached as well, so each font is measured at most once per process.
        SpacingCache[key] = result;
        return result;
    }

    /// <summary>
    /// A missing '#' is added; any value that fails to parse becomes white.
    /// </summary>
    private static Color Parse(string hex)
    {
        try
        {
            return Color.Parse(hex.StartsWith('#') ? hex : "#" + hex);
        }
        catch (Exception)
        {
            return Colors.White;
        }
    }

    /// <summary>
    /// t is clamped to 0–1 and each channel is truncated by the byte cast, e.g. 0 to 255 at 0.5
    /// gives 127; the result is fully opaque.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Shared by all instances and never cleared.
    /// </summary>
    private static readonly Dictionary<string, (double NatHScale, double BaselineInNatRatio)> SpacingCache = new();

    /// <summary>
    /// Per-word scene node — เก็บ Canvas group + transforms + path nodes.
    ///
    /// <para>
    /// Render update (ทุก frame):
    /// </para>
    /// <list type="bullet">
    ///   <item>Group.Opacity = wv.Alpha</item>
    ///   <item>Scale.ScaleX/Y = wv.Scale</item>
    ///   <item>Fill.Fill = FillBrush(style, wv) (Karaoke fill-ratio gradient)</item>
    ///   <item>Box.Opacity = wv.BoxAlpha × HighlightBoxOpacity (highlight box per-word)</item>
    /// </list>
    /// </summary>
    private sealed class WordScene
    {
        public required SubtitleWord Word;
        public required Canvas Group;
        public required ScaleTransform Scale;
        /// <summary>
        /// Its brush is replaced every frame by FillBrush; Stroke and Shadow opacities are toggled
        /// only in word-box mode.
        /// </summary>
        public required Path Fill;
        public required Path Stroke;
        public required Path? Shadow;
        public required Rectangle? Box;
        public required Rect Bounds;
    }

    /// <summary>
    /// Cue-level scene node — aggregates per-cue Group transform + child WordScenes.
    /// `Squash` (ScaleX/ScaleY) และ `Offset.Y` (px in _scale logical scale) อัพเดททุก frame
    /// จากค่า cue-level ของ effect evaluator.
    /// </summary>
    private sealed class CueScene
    {
        /// <summary>
        /// Cue and Style are what Render passes to the effect evaluator; Style is the
        /// preset-resolved style, not the global one.
        /// </summary>
        public required SubtitleCue Cue;
        public required Canvas Group;
        public required ScaleTransform Squash;
        public required TranslateTransform Offset;
        public required List<WordScene> Words;
        public required SubtitleStyle Style;
    }
}
