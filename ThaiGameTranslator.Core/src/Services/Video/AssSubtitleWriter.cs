/*
 * Turns subtitle tracks and one shared style into the text of an Advanced SubStation Alpha script
 * with three sections: Script Info, V4+ Styles and Events. Build walks the tracks marked for
 * burning that have cues. It gives each track a style named from its language code and index,
 * stacks the tracks one slot apart, and writes one Dialogue line per non-empty cue in start order.
 * A cue whose effective style differs from the shared one gets its own style row, created once per
 * override key and then reused. Style rows and events go into separate builders during a single
 * pass and are joined at the end, because the Styles section has to come before Events. In
 * word-box mode each cue also gets a box line on layer 0, under the text on layer 1, with the same
 * \pos.
 */
using System.Globalization;
using System.Text;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// เขียน Advanced SubStation Alpha (.ass) จาก <see cref="SubtitleTrack"/> + <see cref="SubtitleStyle"/>
/// (โหมดแปลวีดีโอ)
/// </summary>
public static class AssSubtitleWriter
{
    // ความสูงบรรทัด ≈ 1.25 × fontsize
    private const double LineHeightFactor = 1.25;

    /// <summary>
    /// Every size, margin and position below is measured in this 1080-unit space: PlayResX,
    /// ClampedFree, StackMarginV and the animation offsets all use it.
    /// </summary>
    private const int PlayResY = 1080;

    /// <summary>
    /// Number formatting goes through the invariant culture, so decimals always use '.' whatever
    /// the machine's locale; F and the integer ToString calls depend on this.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the whole script as one string with \n line endings. outputWidth and outputHeight
    /// only affect PlayResX, and presets is passed through to SubtitleCueFx.Effective for per-cue
    /// overrides. If no track qualifies, the script still has both section headers but no style or
    /// Dialogue rows.
    /// </summary>
    public static string Build(
        IReadOnlyList<SubtitleTrack> tracks,
        SubtitleStyle style,
        int outputWidth,
        int outputHeight,
        IReadOnlyList<SubtitlePreset>? presets = null)
    {
        // PlayResY คงที่ 1080 → ขนาด/ระยะใน .ass สเกลตามความละเอียดจริง
        // PlayResX follows the output aspect ratio at a fixed height of 1080, e.g. 1280x720 gives
        // round(1080*1280/720) = 1920; a zero or negative height falls back to 1920.
        int playResX = outputHeight > 0
            ? (int)Math.Round(PlayResY * (double)outputWidth / outputHeight)
            : 1920;

        var sb = new StringBuilder();
        sb.Append("[Script Info]\n");
        sb.Append("; สร้างโดยตุ๊กจ้อไทย — โหมดแปลวีดีโอ (VIDEO-TRANSLATE-1)\n");
        sb.Append("ScriptType: v4.00+\n");
        sb.Append($"PlayResX: {playResX}\n");
        sb.Append($"PlayResY: {PlayResY}\n");
        sb.Append("WrapStyle: 2\n"); // ไม่ตัดบรรทัดเอง — บรรทัดถูกตัดไว้แล้วด้วย \N
        sb.Append("ScaledBorderAndShadow: yes\n");
        sb.Append("YCbCr Matrix: TV.709\n\n");

        sb.Append("[V4+ Styles]\n");
        sb.Append("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");

        // Only tracks flagged Burn with at least one cue produce output. trackIndex counts within
        // this filtered list, so a skipped track leaves no gap in names or stacking.
        var burnTracks = tracks.Where(t => t.Burn && t.Cues.Count > 0).ToList();
        // slot is the vertical space one track takes: its maximum line count (at least 1) times
        // the line height. For example, a 48 px font with MaxLines 2 gives 48 × 1.25 × 2 = 120
        // units between tracks.
        double slot = style.FontSizePx * LineHeightFactor * Math.Max(1, style.MaxLines);
        var styleLines = new StringBuilder();
        var eventLines = new StringBuilder();
        for (int trackIndex = 0; trackIndex < burnTracks.Count; trackIndex++)
        {
            var track = burnTracks[trackIndex];
            string styleName = StyleNameFor(track, trackIndex);
            double marginV = StackMarginV(style, trackIndex, burnTracks.Count, slot);
            // In free mode PosX and PosY are fractions of the frame, scaled here to the script
            // resolution. Each later track is pushed down one slot; for example, PosY 0.5 on the
            // second track gives 540 + slot.
            double? freeX = style.HasFreePosition ? style.PosX!.Value * playResX : null;
            double? freeY = style.HasFreePosition ? style.PosY!.Value * PlayResY + trackIndex * slot : null;
            // Per track, this maps a cue's override key to the style name made for it, so cues
            // with the same override share one style row. The name's counter is the dictionary
            // size, which gives _fx0, _fx1 and so on.
            var fxStyles = new Dictionary<string, string>();

            styleLines.Append(StyleLine(styleName, style, marginV, playResX));
            // The box style is named styleName + "_box", the same suffix the box Dialogue line
            // appends to its style name below.
            if (UseWordBox(style)) styleLines.Append(BoxStyleLine(styleName + "_box", style, marginV, playResX));

            foreach (var cue in track.Cues.OrderBy(c => c.StartSec))
            {
                var eff = SubtitleCueFx.Effective(style, cue, presets);
                string evStyle = styleName;
                // A per-cue style row is needed only when Effective returns an object other than
                // the shared style; this is a reference comparison, not value equality.
                if (!ReferenceEquals(eff, style))
                {
                    string fxKey = SubtitleCueFx.OverrideKey(cue);
                    if (!fxStyles.TryGetValue(fxKey, out var fxName))
                    {
                        fxName = $"{styleName}_fx{fxStyles.Count}";
                        fxStyles[fxKey] = fxName;
                        styleLines.Append(StyleLine(fxName, eff, marginV, playResX));
                        if (UseWordBox(eff)) styleLines.Append(BoxStyleLine(fxName + "_box", eff, marginV, playResX));
                    }
                    evStyle = fxName;
                }

                // Free coordinates are clamped per cue using that cue's own wrapped size, so one
                // anchor can land differently for long and short cues. Outside free mode both
                // values are null and no \pos is written.
                var (cueX, cueY) = ClampedFree(eff, cue, playResX, PlayResY, freeX, freeY);
                string text = CueToAssText(cue, eff, playResX, PlayResY, marginV, cueX, cueY);
                // A cue that wraps to no lines produces no Dialogue line at all, and no box line
                // either, because this check runs before both are written.
                if (text.Length == 0) continue;
                bool box = UseWordBox(eff);
                if (box)
                {
                    // The box layer uses the same timing, the style name plus _box and the same
                    // \pos prefix, so each frame sits exactly under its word; layer 0 is drawn
                    // below the text on layer 1.
                    eventLines.Append("Dialogue: 0,")
                        .Append(Timecode(cue.StartSec)).Append(',').Append(Timecode(cue.EndSec))
                        .Append(',').Append(evStyle).Append("_box,,0,0,0,,")
                        .Append(PosPrefix(cueX, cueY)).Append(CueToAssBoxText(cue, eff, playResX))
                        .Append('\n');
                }
                eventLines.Append(box ? "Dialogue: 1," : "Dialogue: 0,")
                    .Append(Timecode(cue.StartSec)).Append(',').Append(Timecode(cue.EndSec))
                    .Append(',').Append(evStyle).Append(",,0,0,0,,")
                    .Append(text).Append('\n');
            }
        }

        // Style rows are written only now, after every fx style has been found while walking the
        // cues.
        sb.Append(styleLines);
        sb.Append('\n');
        sb.Append("[Events]\n");
        sb.Append("Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        sb.Append(eventLines);
        return sb.ToString();
    }

    /// <summary>โหมด "แต่ละคำ" บนกรอบเด่น (คนละกล่องกับตัวอักษร) ค่อยฝังกล่อง</summary>
    public static bool UseWordBox(SubtitleStyle style) => style.HighlightBox && style.IsWordwise;

    /// <summary>#RRGGBB → &HBBGGRR& สำหรับ tag สีใน ASS (\1c, \3c)</summary>
    public static string AssRgb(string hex)
    {
        // Missing or malformed hex falls back to white through ParseHex. For example, #FF8000
        // gives &H0080FF&.
        var (r, g, b) = ParseHex(hex);
        return $"&H{b:X2}{g:X2}{r:X2}&";
    }

    private static string StyleNameFor(SubtitleTrack t, int index)
    {
        // Keeps only the letters and digits of the language code (null becomes "x") and appends
        // the index, so two tracks with the same language still get distinct names; for example,
        // "pt-BR" at index 1 gives "ptBR1". If nothing is left, the name is track{index}.
        string safe = new string((t.LanguageCode ?? "x").Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrEmpty(safe) ? $"track{index}" : $"{safe}{index}";
    }

    /// <summary>MarginV ของแต่ละแทร็ก — แทร็กถัดไปซ้อนห่างกันทีละ slot; โหมดอิสระใช้ \pos แทน (0)</summary>
    private static double StackMarginV(SubtitleStyle style, int index, int trackCount, double slot)
    {
        if (style.HasFreePosition) return 0;
        // กลางจอ: จัดกลุ่มแทร็กทั้งหมดให้อยู่กึ่งกลางแนวตั้ง
        if (style.VerticalPosition == SubtitleVerticalPosition.Middle)
        {
            // The whole stack is centred. With slot 120 and two tracks the stack is 240, so track
            // 0 gets (1080 − 240) / 2 = 420 and track 1 gets 540; AlignmentCode treats Middle as
            // top-aligned, so these margins are measured from the top edge.
            double stack = slot * trackCount;
            return (PlayResY - stack) / 2 + index * slot;
        }
        // บน/ล่าง: margin ของผู้ใช้ + ระยะซ้อนแทร็ก
        return SubtitleLineWrapper.EffectiveMarginV(style, PlayResY) + index * slot;
    }

    // ---------- style ----------

    private static int AlignmentCode(SubtitleStyle style)
    {
        // ASS alignment แบบ numpad (ซ้ายล่าง=1); โหมดอิสระวางกึ่งกลาง
        if (style.HasFreePosition) return 5;
        // This is the column of the numpad code: 1 for left, 2 for centre, 3 for right.
        int col = style.Alignment switch
        {
            SubtitleAlignment.Left => 1,
            SubtitleAlignment.Right => 3,
            _ => 2,
        };
        var v = style.VerticalPosition == SubtitleVerticalPosition.Middle ? SubtitleVerticalPosition.Top : style.VerticalPosition;
        int row = v == SubtitleVerticalPosition.Top ? 6 : 0; // middle ไม่มีโหมด ASS ตรง ๆ → ใช้ top+margin
        // Adding the row offset gives 7–9 for top and 1–3 for bottom; for example, right-aligned
        // at the top is 3 + 6 = 9.
        return col + row;
    }

    /// <summary>
    /// แปล style เป็นบรรทัด Style ของ ASS — BorderStyle 3 = กล่องพื้นหลัง
    /// </summary>
    private static string StyleLine(string name, SubtitleStyle style, double marginV, int playResX)
    {
        // For sweep-style animations the primary (spoken) colour becomes the highlight colour, or
        // the box text colour in word-box mode. Secondary keeps the plain text colour shown before
        // the sweep reaches a word.
        var hlSweep = style.Animation is SubtitleAnimation.KaraokeSweep or SubtitleAnimation.Typewriter;
        string primary = hlSweep
            ? (UseWordBox(style) ? style.HighlightBoxTextColor : style.HighlightColor)
            : style.TextColor;
        string secondary = style.TextColor; // สี \k ก่อนกวาด
        // When BackgroundBox is set, BorderStyle 3 draws an opaque box. Otherwise BorderStyle 1
        // draws a normal outline, and the back colour is forced fully transparent by passing
        // opacity 0.
        int borderStyle = style.BackgroundBox ? 3 : 1;
        string back = AssColor(style.BackgroundColor,
            style.BackgroundBox ? style.BackgroundOpacity : 0);
        return StyleLineRaw(name, style, marginV, playResX, primary, secondary,
            style.OutlineColor, back, borderStyle, style.OutlineWidthPx, style.ShadowDepthPx);
    }

    /// <summary>style กรอบเด่นของแต่ละคำ — เส้นขอบ = กรอบ</summary>
    private static string BoxStyleLine(string name, SubtitleStyle style, double marginV, int playResX)
        => StyleLineRaw(name, style, marginV, playResX, null, null,
            style.HighlightBoxColor, AssColor(style.HighlightBoxColor, 0), 3,
            style.OutlineWidthPx, 0);

    /// <summary>
    /// Writes the 23 fields in the order of the Format line in Build. A null primary or secondary
    /// becomes fully transparent &amp;HFF000000, which BoxStyleLine relies on so only the box
    /// border shows. Underline, strikeout, 100% scale, angle 0 and encoding 1 are fixed, and bold
    /// and italic use -1 for true.
    /// </summary>
    private static string StyleLineRaw(
        string name, SubtitleStyle style, double marginV, int playResX,
        string? primary, string? secondary, string outlineColor, string back,
        int borderStyle, double outlineWidth, double shadow)
        => string.Join(",",
            "Style: " + name,
            style.FontFamily,
            F(style.FontSizePx),
            primary is null ? "&HFF000000" : AssColor(primary, 1),
            secondary is null ? "&HFF000000" : AssColor(secondary, 1),
            AssColor(outlineColor, 1),
            back,
            style.Bold ? "-1" : "0",
            style.Italic ? "-1" : "0",
            "0", "0",
            "100", "100",
            F(style.LetterSpacingPx),
            "0",
            borderStyle.ToString(Inv),
            F(outlineWidth),
            F(shadow),
            AlignmentCode(style).ToString(Inv),
            F(SubtitleLineWrapper.EffectiveMarginH(style, playResX).Left),
            F(SubtitleLineWrapper.EffectiveMarginH(style, playResX).Right),
            F(marginV),
            "1") + "\n";

    /// <summary>
    /// \pos ของ cue อิสระ — คลัมป์ให้อยู่ในขอบเขตปลอดภัย: กว้างจริง (หลัง wrap)
    /// × สูงจริง ไม่ล้นเฟรม
    /// </summary>
    private static (double? X, double? Y) ClampedFree(
        SubtitleStyle style, SubtitleCue cue, int playResX, int playResY, double? x, double? y)
    {
        // There is something to clamp only when both coordinates are set. The wrap uses the same
        // character limit and line limit as CueToAssText, so the estimated block matches the
        // rendered text.
        if (x is null || y is null) return (null, null);
        var lines = SubtitleLineWrapper.WrapFit(
            cue, SubtitleLineWrapper.FitCharsPerLine(style, playResX), style.MaxLines);
        double w = SubtitleLineWrapper.EstimateBlockWidth(style, lines);
        // For example, two wrapped lines at 48 px give a height of 2 × 48 × 1.25 = 120.
        double h = Math.Max(1, lines.Count) * style.FontSizePx * LineHeightFactor;
        var (cx, cy) = SubtitleLineWrapper.ClampCenter(style, playResX, playResY, x.Value, y.Value, w, h);
        return (cx, cy);
    }

    /// <summary>tag \pos สำหรับ cue อิสระ (ว่างถ้าไม่มี) — ใช้ร่วมกันทั้งกล่อง Word Box และข้อความ</summary>
    public static string PosPrefix(double? x, double? y)
        => x is { } px && y is { } py ? "{" + $"\\pos({F(px)},{F(py)})" + "}" : string.Empty;

    // ---------- ข้อความ + animation ----------

    private static string CueToAssText(SubtitleCue cue, SubtitleStyle style,
        int playResX, int playResY, double marginV, double? freeX = null, double? freeY = null)
    {
        var lines = SubtitleLineWrapper.WrapFit(
            cue, SubtitleLineWrapper.FitCharsPerLine(style, playResX), style.MaxLines);
        // An empty result makes Build skip the cue entirely.
        if (lines.Count == 0) return string.Empty;

        var sb = new StringBuilder();

        // cue อิสระ: ยึดจุดหมุดด้วย \pos — ยกเว้น SlideUp/BounceDown ที่ใช้ \move แทน
        if (style.Animation is not (SubtitleAnimation.SlideUp or SubtitleAnimation.BounceDown))
            sb.Append(PosPrefix(freeX, freeY));

        // One duration in ms, derived from Speed, drives the fades, the moves and the per-word pop
        // timings.
        int anim = SubtitleEffectTiming.AnimMs(style.Speed);
        switch (style.Animation)
        {
            case SubtitleAnimation.FadeIn:
                // Fade-in and fade-out use the same duration; for example, anim 300 gives
                // {\fad(300,300)}.
                sb.Append("{\\fad(" + anim + "," + anim + ")}");
                break;
            case SubtitleAnimation.SlideUp:
            {
                // Without a free position the anchor x follows the alignment: the horizontal
                // margin, the frame width minus that margin, or the centre.
                double bx = freeX ?? (style.Alignment switch
                {
                    SubtitleAlignment.Left => style.MarginHorizontalPx,
                    SubtitleAlignment.Right => playResX - style.MarginHorizontalPx,
                    _ => playResX / 2.0,
                });
                // For bottom placement the anchor y is the frame height minus marginV. For every
                // other placement it is marginV from the top, which matches Middle's top
                // alignment.
                double by = freeY ?? (style.VerticalPosition == SubtitleVerticalPosition.Bottom
                    ? playResY - marginV : marginV);
                // The text starts 40 units below its resting point and rises to it over anim ms
                // while fading in; for example, by 1000 moves from 1040 to 1000.
                sb.Append("{\\move(" + F(bx) + "," + F(by + 40) + "," + F(bx) + "," + F(by)
                    + ",0," + anim + ")\\fad(" + anim + ",0)}");
                break;
            }
            case SubtitleAnimation.BounceDown:
            {
                // ลงจากด้านบน → ยืด/บีบ (108%/88%) → กลับ 100%
                double bx = freeX ?? (style.Alignment switch
                {
                    SubtitleAlignment.Left => style.MarginHorizontalPx,
                    SubtitleAlignment.Right => playResX - style.MarginHorizontalPx,
                    _ => playResX / 2.0,
                });
                double by = freeY ?? (style.VerticalPosition == SubtitleVerticalPosition.Bottom
                    ? playResY - marginV : marginV);
                int mv = anim;
                // After landing at mv ms, the text squashes within max(60, mv/2) ms and then
                // settles back in the same span. For example, mv 300 lands at 300, squashes by 450
                // and settles by 600.
                int tOver = mv + Math.Max(60, mv / 2);
                int tSettle = tOver + Math.Max(60, mv / 2);
                // The drop starts 120 units above the anchor.
                sb.Append("{\\move(" + F(bx) + "," + F(by - 120) + "," + F(bx) + "," + F(by)
                    + ",0," + mv + ")"
                    + "\\t(" + mv + "," + tOver + ",\\fscx108\\fscy88)"
                    + "\\t(" + tOver + "," + tSettle + ",\\fscx100\\fscy100)}");
                break;
            }
        }

        bool wordwise = style.IsWordwise;
        int kCursorCs = 0; // เวลา karaoke สะสมจากต้น cue (cs)
        // A word that starts after the karaoke time reached so far waits behind a plain \k gap.
        void WaitUntil(int startCs)
        {
            if (startCs > kCursorCs) sb.Append("{\\k").Append(startCs - kCursorCs).Append('}');
            // The cursor never moves backwards, so a word that starts before the cursor
            // (overlapping the previous word) begins at once with no gap.
            kCursorCs = Math.Max(kCursorCs, startCs);
        }
        for (int li = 0; li < lines.Count; li++)
        {
            // \N is placed between wrapped lines and never before the first line.
            if (li > 0) sb.Append("\\N");
            var line = lines[li];
            for (int wi = 0; wi < line.Count; wi++)
            {
                var word = line[wi];
                // Styles that are not wordwise write each escaped word as-is, with no per-word
                // tags or timing.
                if (!wordwise)
                {
                    sb.Append(Escape(word.Text));
                    continue;
                }
                // Word windows are in ms from the cue start. \t tags take ms while \k and \kf
                // count centiseconds, hence the divisions by 10 below.
                var (on, off) = WordWindowMs(cue, word);
                string tags = WordEffectTags(style, on, off, anim);
                if (UseWordBox(style)) tags += BoxWordTags(style, on, off); // กล่องเป็นอีกชั้นแยก — ซ่อนขอบ/เงาของตัวอักษรขณะพูด

                if (style.Animation == SubtitleAnimation.Typewriter)
                {
                    // พิมพ์ทีละ grapheme — cs ของแต่ละ chunk เท่ากัน
                    int chars = Math.Max(1, SubtitleCueBuilder.VisualLength(word.Text));
                    // The word's duration in cs is split evenly over its graphemes, at least 1 cs
                    // each; for example, 0.6 s over 3 graphemes gives 20 cs per chunk.
                    int eachCs = Math.Max(1, (int)Math.Round(word.DurationSec * 100.0 / chars));
                    WaitUntil((int)Math.Round(on / 10.0));
                    bool firstChunk = true;
                    foreach (string gr in GraphemeChunks(word.Text))
                    {
                        // Effect tags go only on the first chunk, and every chunk gets its own
                        // \kf. The cursor advances by each chunk's time, so the next word's gap is
                        // measured from where typing ended.
                        sb.Append('{').Append(firstChunk ? tags : string.Empty)
                          .Append("\\kf").Append(eachCs).Append('}')
                          .Append(Escape(gr));
                        firstChunk = false;
                        kCursorCs += eachCs;
                    }
                    continue;
                }

                if (style.Animation == SubtitleAnimation.KaraokeSweep)
                {
                    // \kf = กวาดสี secondary → primary ตลอดช่วงพูดของคำ
                    int kfCs = Math.Max(1, (int)Math.Round(word.DurationSec * 100.0));
                    WaitUntil((int)Math.Round(on / 10.0));
                    // The cursor is advanced before appending, so the next word's WaitUntil
                    // measures from this word's end.
                    kCursorCs += kfCs;
                    sb.Append('{').Append(tags).Append("\\kf").Append(kfCs).Append('}')
                      .Append(Escape(word.Text));
                }
                else
                {
                    // Other wordwise animations carry their timing only in \t tags, so they leave
                    // the karaoke cursor unchanged.
                    sb.Append('{').Append(tags).Append('}').Append(Escape(word.Text));
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>(on, off) ms ของคำ นับจากต้น cue — off มากกว่า on อย่างน้อย 1 ms</summary>
    private static (int On, int Off) WordWindowMs(SubtitleCue cue, SubtitleWord w)
    {
        // on is clamped to the cue start. For example, a word at 12.30–12.75 s in a cue starting
        // at 12.00 gives (300, 750); the on + 1 floor keeps off after on even for a zero-length or
        // inverted word.
        int on = Math.Max(0, (int)Math.Round((w.StartSec - cue.StartSec) * 1000));
        int off = Math.Max(on + 1, (int)Math.Round((w.EndSec - cue.StartSec) * 1000));
        return (on, off);
    }

    /// <summary>ข้อความของคำในโหมดกล่อง: ซ่อนเส้นขอบ/เงาขณะคำถูกพูด แล้วคืนค่าเมื่อจบคำ</summary>
    private static string BoxWordTags(SubtitleStyle style, int on, int off)
    {
        string bord = F(style.OutlineWidthPx);
        string shad = F(style.ShadowDepthPx);
        // The outline and shadow are set explicitly first so the restore has values to return to.
        // The 1 ms \t windows make each switch effectively instant, while the box line beneath
        // supplies the frame.
        return $"\\bord{bord}\\shad{shad}\\t({on},{on + 1},\\bord0\\shad0)\\t({off},{off + 1},\\bord{bord}\\shad{shad})";
    }

    /// <summary>tag ต่อคำตาม animation — ช่วง on..off = ช่วงที่คำถูกพูด (ms นับจากต้น cue)</summary>
    private static string WordEffectTags(SubtitleStyle style, int on, int off, int animMs)
    {
        var sb = new StringBuilder();
        int rise = SubtitleEffectTiming.RiseMs(style.Speed);
        int fall = SubtitleEffectTiming.FallMs(style.Speed);
        bool wb = UseWordBox(style);
        // สีขณะอ่าน ↔ สีคำที่กำลังพูด
        string wbReading = AssRgb(style.TextColor);
        // The active colour is the box text colour in box mode. For Glow without a box, the text
        // keeps its own colour and the glow comes from the outline; every other case uses the
        // highlight colour.
        string wbActive = AssRgb(wb ? style.HighlightBoxTextColor
            : style.Animation == SubtitleAnimation.Glow ? style.TextColor : style.HighlightColor);
        switch (style.Animation)
        {
            // โผล่จาก 70% → เด้ง 118% → คืน 100%
            case SubtitleAnimation.WordPop:
            {
                // The word is invisible at 70% until on, grows to 118% by on + anim, then returns
                // to 100% within max(60, anim/2) more ms. For example, on 200 and anim 300 give
                // 500 and then 650.
                int mid = on + animMs;
                int full = mid + Math.Max(60, animMs / 2);
                string small = F(70), big = F(118);
                sb.Append($"\\alpha&HFF&\\fscx{small}\\fscy{small}")
                  .Append($"\\t({on},{on + 1},\\alpha&H00&)")
                  .Append($"\\t({on},{mid},\\fscx{big}\\fscy{big})")
                  .Append($"\\t({mid},{full},\\fscx100\\fscy100)");
                // The word is invisible before on, so starting in the active colour only shows
                // once it pops in; the colour reverts at off.
                if (wb)
                    sb.Append($"\\1c{wbActive}\\t({off},{off + 1},\\1c{wbReading})");
                break;
            }
            case SubtitleAnimation.SpringPop:
            {
                // SpringScales needs at least one more entry than SpringPhases. Entry 0 is the
                // start scale, and phase i, lasting anim × phases[i] ms (at least 30), moves the
                // word to scales[i + 1].
                var scales = SubtitleEffectTiming.SpringScales;
                var phases = SubtitleEffectTiming.SpringPhases;
                sb.Append($"\\alpha&HFF&\\fscx{F(scales[0] * 100)}\\fscy{F(scales[0] * 100)}")
                  .Append($"\\t({on},{on + 1},\\alpha&H00&)");
                int cursor = on;
                for (int i = 0; i < phases.Length; i++)
                {
                    int next = cursor + Math.Max(30, (int)Math.Round(animMs * phases[i]));
                    string s = F(scales[i + 1] * 100);
                    sb.Append($"\\t({cursor},{next},\\fscx{s}\\fscy{s})");
                    cursor = next;
                }
                if (wb)
                    sb.Append($"\\1c{wbActive}\\t({off},{off + 1},\\1c{wbReading})");
                break;
            }
            case SubtitleAnimation.WordHighlight:
            case SubtitleAnimation.Glow:
                // เปลี่ยนสีคำที่กำลังพูด แล้วคืนสีเมื่อจบคำ
                sb.Append($"\\1c{wbReading}\\t({on},{on + 1},\\1c{wbActive})\\t({off},{off + 1},\\1c{wbReading})");
                // Glow (ไม่มีกล่อง): ขยายเส้นขอบเป็นสีเด่น + เบลอขณะพูด แล้วคืนค่า
                if (!wb && style.Animation == SubtitleAnimation.Glow)
                {
                    // Glow widens the outline by 5 px and blurs it by 5 over rise ms from on, then
                    // restores both over fall ms from off.
                    string bw = F(style.OutlineWidthPx), mw = F(style.OutlineWidthPx + 5), bl = F(5);
                    sb.Append($"\\bord{bw}\\3c{AssRgb(style.OutlineColor)}\\blur0")
                      .Append($"\\t({on},{on + rise},\\bord{mw}\\3c{AssRgb(style.HighlightColor)}\\blur{bl})")
                      .Append($"\\t({off},{off + fall},\\bord{bw}\\3c{AssRgb(style.OutlineColor)}\\blur0)");
                }
                // Highlight and Glow then also get the optional scale tags shared with the sweep
                // cases.
                goto case SubtitleAnimation.KaraokeSweep;
            case SubtitleAnimation.KaraokeSweep:
            case SubtitleAnimation.Typewriter:
                // The scale tags are added only when HighlightScale is meaningfully above 1; for
                // example, 1.15 grows words to 115% while they are spoken.
                if (style.HighlightScale > 1.001)
                {
                    string sc = F(style.HighlightScale * 100);
                    sb.Append($"\\t({on},{on + rise},\\fscx{sc}\\fscy{sc})")
                      .Append($"\\t({off},{off + fall},\\fscx100\\fscy100)");
                }
                break;
        }
        return sb.ToString();
    }

    /// <summary>ข้อความชั้นกล่อง (Dialogue layer 0): แต่ละคำมีกรอบที่โผล่ขณะคำถูกพูดแล้วจางหาย</summary>
    private static string CueToAssBoxText(SubtitleCue cue, SubtitleStyle style, int playResX)
    {
        var lines = SubtitleLineWrapper.WrapFit(
            cue, SubtitleLineWrapper.FitCharsPerLine(style, playResX), style.MaxLines);
        var sb = new StringBuilder();
        int rise = SubtitleEffectTiming.RiseMs(style.Speed);
        int fall = SubtitleEffectTiming.FallMs(style.Speed);
        // Box opacity becomes the outline alpha the frame fades to; for example, opacity 0.8 gives
        // round(255 × 0.2) = 51, written as &H33&.
        int visMax = (int)Math.Round(255 * (1 - Math.Clamp(style.HighlightBoxOpacity, 0, 1)));

        // ความหนากรอบกล่องคงที่ 12 px
        string borderPx = F(12);

        // Boxes scale with HighlightScale only for non-pop animations; pop animations reuse the
        // text's own pop timing below instead.
        bool scaleBox = style.HighlightScale > 1.001
            && style.Animation is not (SubtitleAnimation.WordPop or SubtitleAnimation.SpringPop);
        for (int li = 0; li < lines.Count; li++)
        {
            if (li > 0) { sb.Append("\\N"); }
            foreach (var word in lines[li])
            {
                var (on, off) = WordWindowMs(cue, word);
                // กรอบ: ใส → ทึบตาม HighlightBoxOpacity ขณะพูด → ใสอีกครั้ง
                // (ขยายตาม HighlightScale เฉพาะ scaleBox)
                sb.Append("{\\bord" + borderPx + "\\3a&HFF&"
                    + "\\t(" + on + "," + (on + rise) + ",\\3a&H" + visMax.ToString("X2") + "&)"
                    + "\\t(" + off + "," + (off + fall) + ",\\3a&HFF&)");
                if (scaleBox)
                {
                    string b = F(style.HighlightScale * 100);
                    sb.Append($"\\t({on},{on + rise},\\fscx{b}\\fscy{b})\\t({off},{off + fall},\\fscx100\\fscy100)");
                }
                else if (style.Animation is SubtitleAnimation.WordPop or SubtitleAnimation.SpringPop)
                {
                    // ใช้จังหวะเด้งเดียวกับข้อความ แต่โผล่กรอบด้วย \3a แทน \alpha
                    string fx = WordEffectTags(style, on, off, SubtitleEffectTiming.AnimMs(style.Speed));
                    // Everything from the first \t onward is kept, so the text's initial alpha and
                    // start-scale values are dropped and the frame stays hidden through \3a&HFF&.
                    // The text's fade-in target is swapped for the box's outline alpha.
                    int pt = fx.IndexOf("\\t(", StringComparison.Ordinal);
                    if (pt >= 0)
                        sb.Append(fx[pt..].Replace("\\alpha&H00&", "\\3a&H" + visMax.ToString("X2") + "&"));
                }
                // The words and \N breaks are the same escaped text as the text layer, so each
                // frame lines up with its word.
                sb.Append('}').Append(Escape(word.Text));
            }
        }
        return sb.ToString();
    }

    private static IEnumerable<string> GraphemeChunks(string s)
    {
        // Splitting by text elements keeps combining marks and surrogate pairs with their base
        // character, so no chunk starts with a lone mark.
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    // ---------- helpers ----------

    /// <summary>#RRGGBB + opacity → &HAABBGGRR (ASS alpha: 00 ทึบ, FF ใส)</summary>
    public static string AssColor(string hex, double opacity)
    {
        var (r, g, b) = ParseHex(hex);
        // Opacity is clamped to 0–1 and inverted, because ASS alpha 00 means opaque. For example,
        // #FF8000 at opacity 1 gives &H000080FF, with no trailing '&', unlike AssRgb.
        int alpha = (int)Math.Round(255 * (1 - Math.Clamp(opacity, 0, 1)));
        return $"&H{alpha:X2}{b:X2}{g:X2}{r:X2}";
    }

    private static (int R, int G, int B) ParseHex(string hex)
    {
        string h = (hex ?? string.Empty).TrimStart('#');
        // Anything other than exactly six hex digits after stripping leading '#' characters,
        // including null, becomes white.
        if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, Inv, out int v))
            return (255, 255, 255);
        return ((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
    }

    /// <summary>ASS timecode H:MM:SS.cc (centiseconds)</summary>
    public static string Timecode(double seconds)
    {
        if (seconds < 0) seconds = 0;
        // The time is rounded to whole centiseconds first and then split into parts; for example,
        // 3725.456 s becomes 372546 cs, giving 1:02:05.46. Negative times are clamped to zero.
        int totalCs = (int)Math.Round(seconds * 100);
        int h = totalCs / 360000; totalCs %= 360000;
        int m = totalCs / 6000; totalCs %= 6000;
        int s = totalCs / 100; totalCs %= 100;
        return $"{h}:{m:00}:{s:00}.{totalCs:00}";
    }

    /// <summary>
    /// Backslashes become '/' and braces become parentheses, so text never opens an override block
    /// or an escape. CR is dropped and LF becomes the ASS hard break \N.
    /// </summary>
    public static string Escape(string text)
        => (text ?? string.Empty)
            .Replace("\\", "/")
            .Replace("{", "(").Replace("}", ")")
            .Replace("\r", string.Empty)
            .Replace("\n", "\\N");

    /// <summary>
    /// Formats with at most two decimals, trailing zeros dropped, and a '.' separator; for example,
    /// 12.0 gives "12" and 1.5 gives "1.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", Inv);
}
