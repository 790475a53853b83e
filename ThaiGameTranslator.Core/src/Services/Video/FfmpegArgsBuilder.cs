using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.Video;

public static class FfmpegArgsBuilder
{
    /// <summary>สัดส่วนของด้านกว้างวิดีโอที่เว้นเป็นขอบเพื่อวางโลโก้</summary>
    public const double WatermarkPadRatio = 0.03;
    /// <summary>ความสูงของโลโก้เทียบกับความสูงวิดีโอ</summary>
    public const double WatermarkHeightRatio = 0.06;
    /// <summary>ความทึบโลโก้ตอน overlay — ลดจุดขาว</summary>
    public const double WatermarkOpacity = 0.9;

    public static bool HasWatermark(BurnRequest req) => !string.IsNullOrWhiteSpace(req.WatermarkPngPath);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>อัตราส่วนกว้าง:สูงของรูปทรงที่เลือก — Original ใช้ของไฟล์ต้นฉบับ</summary>
    public static double AspectRatio(VideoAspect aspect, int srcW, int srcH) => aspect switch
    {
        VideoAspect.Vertical9x16 => 9d / 16d,
        VideoAspect.Portrait4x5 => 4d / 5d,
        VideoAspect.Square1x1 => 1d,
        VideoAspect.Wide16x9 => 16d / 9d,
        _ => srcH > 0 ? (double)srcW / srcH : 16d / 9d,  // Original
    };

    /// <summary>
    /// ครอปต้นฉบับให้ได้อัตราส่วน <paramref name="targetAspect"/> ที่จุดศูนย์กลาง
    /// (zoom &gt; 1 ครอปเข้าไปอีก, PanX/PanY ลาก ±1 = ขอบทั้งสองด้าน)
    /// คืน (x, y, w, h) เป็นจำนวนคู่ (ข้อกำหนด encoder) และไม่เลย
    /// ขอบเขตของต้นฉบับเด็ดขาด แม้การปัดเลขจะกินไป 1px
    /// </summary>
    public static (int X, int Y, int W, int H) ComputeCrop(
        int srcW, int srcH, double targetAspect, double zoom, double panX, double panY)
    {
        if (srcW <= 0 || srcH <= 0) return (0, 0, Math.Max(2, srcW), Math.Max(2, srcH));
        // Zoom below 1 would make the crop bigger than the source, so it is raised to 1.
        zoom = Math.Max(1d, zoom);
        double srcAspect = (double)srcW / srcH;
        double baseW, baseH;
        // When the target is wider than the source, the full width is kept and the height is
        // reduced. Otherwise the full height is kept. Example: 1920x1080 to 9:16 gives h 1080 and
        // w 607.5.
        if (targetAspect >= srcAspect) { baseW = srcW; baseH = srcW / targetAspect; }
        else { baseH = srcH; baseW = srcH * targetAspect; }
        double w = baseW / zoom;
        double h = baseH / zoom;
        double maxMoveX = (srcW - w) / 2d;        // ระยะขยับสูงสุดจากกลาง
        double maxMoveY = (srcH - h) / 2d;
        // Pan -1 puts the crop at the left or top edge, 0 centres it, and +1 puts it at the right
        // or bottom: x = maxMove * (1 + pan).
        double x = maxMoveX + Math.Clamp(panX, -1d, 1d) * maxMoveX;
        double y = maxMoveY + Math.Clamp(panY, -1d, 1d) * maxMoveY;
        int wi = Even((int)Math.Round(w));
        int hi = Even((int)Math.Round(h));
        // แคป crop ไม่ให้เกินต้นฉบับ — กันแถบดำ/บิดเบี้ยว (Even อาจบวก 1)
        if (wi > srcW) wi = Even(srcW) > srcW ? srcW - 1 : Even(srcW);
        if (hi > srcH) hi = Even(srcH) > srcH ? srcH - 1 : Even(srcH);
        // The offset is clamped so that x + w stays inside the source, then made even. Even can
        // add 1, but it is not clamped again afterwards.
        int xi = Even((int)Math.Round(Math.Clamp(x, 0, Math.Max(0, srcW - wi))));
        int yi = Even((int)Math.Round(Math.Clamp(y, 0, Math.Max(0, srcH - hi))));
        // ขั้นต่ำ 2px กัน 0×0 จาก source ผิดปกติ
        return (xi, yi, Math.Max(2, wi), Math.Max(2, hi));
    }

    /// <summary>
    /// คำนวณมิติเอาต์พุต — Source ใช้ขนาดของการครอป, ที่เหลือสเกลด้านสั้น
    /// ให้เป็น N พิกเซลตาม <paramref name="targetAspect"/> (ถ้ารู้) ไม่งั้นใช้อัตราส่วนของการครอป
    /// </summary>
    public static (int W, int H) ComputeOutputSize(
        ExportQuality quality, int cropW, int cropH, double? targetAspect = null)
    {
        if (quality == ExportQuality.Source) return (Even(cropW), Even(cropH));
        int shortSide = ShortSideOf(quality) ?? 1080;
        double aspect = targetAspect is > 0 ? targetAspect.Value
                      : cropH > 0 ? (double)cropW / cropH : 16d / 9d;
        int w, h;
        // The short side gets the preset value: 720 at 9:16 gives w 720 and h round(1280) = 1280.
        if (aspect >= 1d) { h = shortSide; w = (int)Math.Round(shortSide * aspect); }
        else { w = shortSide; h = (int)Math.Round(shortSide / aspect); }
        return (Even(w), Even(h));
    }

    private static int Even(int v) => v % 2 != 0 ? v + 1 : v;

    /// <summary>
    /// ชื่อไฟล์ออก — ถ้าซับหลายแทร็ก ต่อรหัสภาษาก่อนนามสกุล (ไม่มีรหัส → "sub");
    /// แทร็กเดียว → ใช้ชื่อที่เลือกตามเดิม
    /// </summary>
    public static string OutputPathForLanguage(string chosen, string? languageCode, int trackCount)
    {
        if (trackCount <= 1) return chosen;
        var dir = Path.GetDirectoryName(chosen) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(chosen);
        var ext = Path.GetExtension(chosen);
        // The language code is put between the stem and the extension: "a.mp4" with "th" becomes
        // "a.th.mp4".
        var code = string.IsNullOrWhiteSpace(languageCode) ? "sub" : languageCode!;
        return Path.Combine(dir, stem + "." + code + ext);
    }

    // ───────────────────────────────────────────────────────── preset ───

    /// <summary>คุณภาพ → ด้านสั้นของเอาต์พุต (px) — Source → null (หมายถึงใช้ขนาดของ crop)</summary>
    public static int? ShortSideOf(ExportQuality quality) => quality switch
    {
        ExportQuality.Source => null,
        ExportQuality.Sd480 => 480,
        ExportQuality.Hd720 => 720,
        ExportQuality.FullHd1080 => 1080,
        ExportQuality.Qhd1440 => 1440,
        ExportQuality.Uhd4K => 2160,
        _ => 1080,
    };

    /// <summary>args ของ ffprobe — JSON stdout (streams + format)</summary>
    public static string[] ProbeArgs(string inputPath) => new[]
    {
        "-v", "error",
        "-print_format", "json",
        "-show_format",
        "-show_streams",
        inputPath,
    };

    /// <summary>
    /// ดึงเสียง (ทั้งไฟล์หรือช่วงที่กำหนด) เป็นไฟล์ WAV 16 kHz mono PCM
    /// — รูปแบบที่ตัวรู้จำเสียงรับตรง ไม่ต้อง resample ฝั่ง managed
    /// </summary>
    public static string[] ExtractAudioArgs(string inputPath, string outWavPath, double? startSec = null, double? endSec = null)
    {
        var args = new System.Collections.Generic.List<string> { "-y" };
        // -ss ก่อน -i ทำ input seek (เร็ว)
        if (startSec is > 0) { args.Add("-ss"); args.Add(N(startSec.Value)); }
        args.Add("-i"); args.Add(inputPath);
        if (endSec is > 0)
        {
            // -t = ความยาวหลัง -ss
            var d = endSec.Value - (startSec ?? 0);
            if (d > 0) { args.Add("-t"); args.Add(N(d)); }
        }
        args.AddRange(new[] { "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", outWavPath });
        return args.ToArray();
    }

    // ───────────────────────────────────────────────────────── filter ───

    /// <summary>
    /// สร้าง filter_complex chain พร้อม ASS burn-in และคืน (filter, outW, outH)
    /// — chain: [0:v] crop → scale → setsar → ass=... → overlay logo
    /// </summary>
    public static (string Filter, int OutW, int OutH) BuildFilter(BurnRequest req)
    {
        var src = req.Source;
        var spec = req.Spec;
        double aspect = AspectRatio(spec.Framing.Aspect, src.Width, src.Height);
        var (cx, cy, cw, ch) = ComputeCrop(src.Width, src.Height, aspect, spec.Framing.Zoom, spec.Framing.PanX, spec.Framing.PanY);
        var (outW, outH) = ComputeOutputSize(spec.Quality, cw, ch, aspect);

        // โลโก้: สเกล/padding ตามขนาด output
        int pad = (int)Math.Round(outW * WatermarkPadRatio);
        int markH = (int)Math.Round(outH * WatermarkHeightRatio);

        // The null filter passes the frame through, so the chain stays valid with no subtitles.
        string ass = string.IsNullOrWhiteSpace(req.AssPath) ? "null"
            : "ass=filename=" + EscapeFilterPath(req.AssPath)
              + (string.IsNullOrWhiteSpace(req.FontsDir) ? "" : ":fontsdir=" + EscapeFilterPath(req.FontsDir))
              + ":shaping=complex"; // ถ้า libass ไม่รู้จัก filter นี้ ffmpeg จะ fail ตอน burn อยู่แล้ว

        string head = $"[0:v]crop={cw}:{ch}:{cx}:{cy},scale={outW}:{outH}:flags=lanczos,setsar=1";

        // overlay โลโก้: `[1:v]` ฯลฯ — เรียกใช้ครั้งเดียวทุก path
        bool hasMark = HasWatermark(req);
        // Input indices follow the order in which BurnArgs and PreviewFrameArgs add -i: source is
        // 0, the logo is 1 when present, then the mask. Changing that order means changing this
        // index and firstVoiceInput too.
        int maskIn = hasMark ? 2 : 1; // mask เป็น input ลำดับถัดจากโลโก้
        string Finish(string label)
        {
            if (!hasMark) return "[" + label + "]null[v]";
            return $"[1:v]scale=-1:{markH},format=rgba,colorchannelmixer=aa={N(WatermarkOpacity)}[wm];" +
                   $"[{label}][wm]overlay=W-w-{pad}:{pad}:format=auto[v]";
        }

        // The mask is first scaled to the full source size, then given the same crop and output
        // scale as the video, so it lines up pixel-for-pixel with the picture. A mask of any
        // resolution therefore works, as long as its framing matches the source.
        string MaskChain(string label) =>
            $"[{maskIn}:v]scale={src.Width}:{src.Height}:flags=bicubic,crop={cw}:{ch}:{cx}:{cy}," +
            $"scale={outW}:{outH}:flags=bicubic,gblur=sigma={N(Math.Max(0.01, req.MaskFeatherSigma * outH / 1080.0))},format=gbrp[{label}];";

        bool useMask = !string.IsNullOrWhiteSpace(req.MaskPath) && req.Background != VideoBackgroundMode.Keep;
        bool behind = useMask && req.TextBehind;

        // ---- พื้นหลัง (ขาว / เบลอ) + ซับ ----------------------------------------
        if (useMask)
        {
            bool blur = req.Background == VideoBackgroundMode.Blur;
            string fill = req.Background switch
            {
                VideoBackgroundMode.White => $"color=c=white:s={outW}x{outH}:r=30,format=gbrp[fill];",
                VideoBackgroundMode.Blur => $"[srcB]gblur=sigma={N(Math.Max(4, outH / 36.0))},format=gbrp[fill];",
                _ => $"color=c=black:s={outW}x{outH}:r=30,format=gbrp[fill];",
            };
            var f = new StringBuilder();
            f.Append(head + "[src];");
            // Blur needs the source twice, once as the picture and once as the blur fill; the
            // label srcA is the same in both cases so the later steps do not change.
            f.Append(blur ? "[src]split[srcA][srcB];" : "[src]null[srcA];");
            f.Append(fill);
            f.Append(MaskChain(behind ? "m0" : "mA"));
            if (behind) f.Append("[m0]split[mA][mB];");
            // mask ดำ → พื้น (ขาว/เบลอ); mask ขาว → ต้นฉบับ
            f.Append("[fill][srcA][mA]maskedmerge,format=gbrp[pic0];");
            f.Append(behind ? "[pic0]split[picA][picB];" : "[pic0]null[picA];");
            f.Append($"[picA]{ass},format=gbrp[sub];");
            if (behind)
            {
                // Here subtitles are kept only where the mask is black, so white mask areas show
                // the picture without subtitles and the text sits behind the subject.
                f.Append("[sub][picB][mB]maskedmerge,format=yuv420p[tb];");
                f.Append(Finish("tb"));
            }
            else
            {
                f.Append("[sub]format=yuv420p[flat];");
                f.Append(Finish("flat"));
            }
            return (f.ToString(), outW, outH);
        }

        // ---- ปกติ (Original หรือไม่มี mask) ⇒ ซับบนภาพต้นฉบับ -------------------
        string normal;
        if (string.IsNullOrWhiteSpace(req.MaskPath))
        {
            normal = head + "[bg];[bg]" + ass + "[sub];" + Finish("sub");
        }
        else
        {
            // พื้นหลังเป็นต้นฉบับ แต่ยังซ่อนซับหลังส่วนที่ mask ครอบได้
            double sig = Math.Max(0.01, req.MaskFeatherSigma * outH / 1080.0);
            normal = head + "[bg0];[bg0]split[bgA][bgB];[bgA]" + ass + ",format=gbrp[sub];[bgB]format=gbrp[bgP];" +
                     $"[{maskIn}:v]scale={src.Width}:{src.Height}:flags=bicubic,crop={cw}:{ch}:{cx}:{cy}," +
                     $"scale={outW}:{outH}:flags=bicubic,gblur=sigma={N(sig)},format=gbrp[m];" +
                     "[sub][bgP][m]maskedmerge,format=yuv420p[tb];" + Finish("tb");
        }
        return (normal, outW, outH);
    }

    /// <summary>
    /// args สำหรับดึง preview ของทั้ง pipeline (crop→mask→overlay logo→ASS) —
    /// ตั้งเวลาได้ด้วย -ss ก่อน -i (เร็ว ±1 เฟรม — พอแล้วสำหรับ preview ที่ผู้ใช้ปรับ slider
    /// แล้ว render ใหม่บ่อย) ⇒ ผู้ใช้เห็นภาพ final ก่อน export
    /// </summary>
    public static string[] PreviewFrameArgs(BurnRequest req, double atSec, string outPngPath)
    {
        var (filter, _, _) = BuildFilter(req);
        var args = new System.Collections.Generic.List<string> { "-y" };
        // -copyts: คงค่า timestamp ของอินพุตหลัง input seek เพื่อให้ cue ของ ASS ตรงกับเวลาในคลิป
        if (atSec > 0) { args.Add("-copyts"); args.Add("-ss"); args.Add(N(atSec)); }
        args.Add("-i"); args.Add(req.SourcePath);
        if (HasWatermark(req)) { args.Add("-i"); args.Add(req.WatermarkPngPath!); }
        if (!string.IsNullOrWhiteSpace(req.MaskPath))
        {
            // seek mask ไปตำแหน่งเดียวกับต้นฉบับ
            if (atSec > 0) { args.Add("-ss"); args.Add(N(atSec)); }
            args.Add("-i"); args.Add(req.MaskPath!);
        }
        args.Add("-filter_complex"); args.Add(filter);
        args.Add("-map"); args.Add("[v]");
        args.AddRange(new[] { "-frames:v", "1", "-update", "1", outPngPath });
        return args.ToArray();
    }

    /// <summary>ดึงเสียงเป็น s16le mono 8 kHz PCM ลง stdout — แปลงเป็นพีคใน <see cref="PcmToPeaks"/></summary>
    public static string[] WaveformPcmArgs(string inputPath) => new[]
    {
        "-v", "error",
        "-i", inputPath,
        "-vn", "-ac", "1", "-ar", "8000",
        "-f", "s16le", "-",
    };

    /// <summary>พีค 0..1 (abs สูงสุด) ต่อ bucket จาก s16le PCM</summary>
    public static double[] PcmToPeaks(byte[] pcm, int buckets)
    {
        if (buckets <= 0 || pcm.Length < 2) return Array.Empty<double>();
        int samples = pcm.Length / 2;
        var peaks = new double[buckets];
        for (int b = 0; b < buckets; b++)
        {
            // A long is used so that b * samples does not overflow int on long audio.
            int from = (int)((long)b * samples / buckets);
            int to = (int)((long)(b + 1) * samples / buckets);
            // When there are more buckets than samples, each bucket still reads at least one
            // sample, as long as one is left.
            if (to <= from) to = Math.Min(samples, from + 1);
            int m = 0;
            for (int i = from; i < to; i++)
            {
                // Samples are little-endian on typical hosts; Math.Abs is applied to an int, so
                // -32768 gives 32768 without overflow and the peak becomes exactly 1.0.
                int s = Math.Abs((int)BitConverter.ToInt16(pcm, i * 2));
                if (s > m) m = s;
            }
            peaks[b] = m / 32768.0;
        }
        return peaks;
    }

    /// <summary>
    /// สร้าง args สำหรับ thumbnail — seek ที่ <paramref name="atSec"/> แล้ว <b>ครอป+สเกลตาม Framing/Quality
    /// ของคลิปเดียวกัน</b> ใน filtergraph เดียว ⇒ รูปร่างตรงกับที่ export ออก (ย่อให้สูงไม่เกิน 720)
    /// — <paramref name="source"/>/<paramref name="spec"/> เป็น null ⇒ สเกลกว้างไม่เกิน 960 ตามสัดส่วนเดิม
    /// </summary>
    public static string[] ThumbnailArgs(string inputPath, double atSec, string outPngPath,
        VideoSourceInfo? source = null, VideoExportSpec? spec = null)
    {
        var args = new System.Collections.Generic.List<string> { "-y" };
        if (atSec > 0) { args.Add("-ss"); args.Add(N(atSec)); }
        args.Add("-i"); args.Add(inputPath);
        string thumbVf;
        if (source != null && spec != null)
        {
            // ครอปแบบเดียวกับ BuildFilter — thumb ไม่ผ่าน BurnRequest
            double a = AspectRatio(spec.Framing.Aspect, source.Width, source.Height);
            var (cx, cy, cw, ch) = ComputeCrop(source.Width, source.Height, a, spec.Framing.Zoom, spec.Framing.PanX, spec.Framing.PanY);
            var (ow, oh) = ComputeOutputSize(spec.Quality, cw, ch, a);
            // ย่อให้ความสูงไม่เกิน 720 ตามสัดส่วน (จำนวนคู่)
            double ts = Math.Min(1d, 720d / Math.Max(1, oh));
            // Halve, round and double to keep the sizes even: 1080x1920 at scale 0.375 gives
            // 406x720.
            int tsw = Math.Max(2, (int)Math.Round(ow * ts / 2d) * 2);
            int tsh = Math.Max(2, (int)Math.Round(oh * ts / 2d) * 2);
            thumbVf = $"crop={cw}:{ch}:{cx}:{cy},scale={tsw}:{tsh}:flags=lanczos,setsar=1";
        }
        else thumbVf = "scale='min(960,iw)':-2";
        args.AddRange(new[] { "-vf", thumbVf, "-frames:v", "1", "-update", "1", outPngPath });
        return args.ToArray();
    }

    /// <summary>
    /// สร้าง ffmpeg args สำหรับ burn:
    /// -ss (start) → -i (source) → filter_complex (crop→logo→ass) → libx264 → aac → -t → out
    /// </summary>
    public static string[] BurnArgs(BurnRequest req)
    {
        var src = req.Source;
        var spec = req.Spec;
        var (filter, _, _) = BuildFilter(req);
        var args = new System.Collections.Generic.List<string> { "-y" };

        // trim — ใช้ input-side -ss (เร็ว)
        if (spec.TrimStartSec is > 0)
        {
            args.Add("-ss"); args.Add(N(spec.TrimStartSec!.Value));
        }
        args.Add("-i"); args.Add(req.SourcePath);
        // Trim end is an absolute time, so the -t value is end minus start: start 5, end 12 gives
        // 7 seconds.
        var dur = spec.TrimEndSec is > 0 ? spec.TrimEndSec!.Value - (spec.TrimStartSec ?? 0) : (double?)null;
        var maxEnd = src.VideoDurationSec > 0 ? src.VideoDurationSec : src.DurationSec;
        var remaining = maxEnd - (spec.TrimStartSec ?? 0);
        var cap = remaining > 0 ? remaining : (double?)null;
        // The shorter of the remaining source length and the requested trim length becomes the
        // apad target, so the padded audio never runs past the video.
        if (dur is > 0 && (cap == null || dur.Value < cap.Value)) cap = dur;
        // With a mask and no trim end, the output is still limited to the source's remaining
        // length, so a longer mask input cannot stretch the export.
        if (dur == null && !string.IsNullOrWhiteSpace(req.MaskPath)) dur = cap;

        if (HasWatermark(req)) { args.Add("-i"); args.Add(req.WatermarkPngPath!); }
        if (!string.IsNullOrWhiteSpace(req.MaskPath))
        {
            if (spec.TrimStartSec is > 0) { args.Add("-ss"); args.Add(N(spec.TrimStartSec!.Value)); }
            args.Add("-i"); args.Add(req.MaskPath!);
        }
        // Voice clips come after source, logo and mask, so the first one is input 1, 2 or 3. This
        // must match the order of the -i arguments added above.
        int firstVoiceInput = 1 + (HasWatermark(req) ? 1 : 0) + ((!string.IsNullOrWhiteSpace(req.MaskPath)) ? 1 : 0);
        foreach (var c in req.VoiceClips) { args.Add("-i"); args.Add(c.Path); }

        string? adf = BuildAudioFilter(req, firstVoiceInput);
        args.Add("-filter_complex"); args.Add(adf == null ? filter : filter + ";" + adf);
        args.Add("-map"); args.Add("[v]");
        args.Add("-map"); args.Add(adf == null ? "0:a?" : "[aout]");
        // ไม่มี audio filter: apad เติมเสียงเงียบให้ยาวเท่าช่วงที่ export
        if (adf == null && src.HasAudio)
        {
            // Only reached when there is no audio filter graph; -af cannot be used on a
            // filter_complex output, so that path pads inside BuildAudioFilter instead.
            args.Add("-af"); args.Add(cap is > 0 ? "apad=whole_dur=" + N(cap!.Value) : "apad");
        }

        if (spec.Fps is > 0) { args.Add("-r"); args.Add(N(spec.Fps!.Value)); }

        args.AddRange(new[]
        {
            "-c:v", "libx264",
            "-preset", req.Preset,
            "-crf", req.Crf.ToString(Inv),
            "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-b:a", "192k",
            "-movflags", "+faststart",
            // Explicit safety net for cases where an overlay/amix leaves the final mux too long.
            "-shortest",
        });
        if (dur is > 0) { args.Add("-t"); args.Add(N(dur!.Value)); }
        args.Add(req.OutputPath);
        return args.ToArray();
    }

    /// <summary>
    /// Build the audio side of the burn: original (scaled, with edited regions swapped in
    /// at their volume) + voice clips. Returns null when there's nothing to mix (then the
    /// caller keeps the original untouched via <c>0:a?</c>). Original-first, so with
    /// normalize=0 the mix sits at unity ≈ source loudness.
    /// </summary>
    public static string? BuildAudioFilter(BurnRequest req, int firstVoiceInput)
    {
        double trimStart = req.Spec.TrimStartSec ?? 0;
        // edited regions drive the *original* track's gain only; identity regions skipped
        var regions = req.OriginalAudioRegions
            .Where(r => r.EndSec > r.StartSec && Math.Abs(r.Volume - 1) > 0.001)
            .OrderBy(r => r.StartSec)
            .ToList();
        // Whole-track fade gain shapes the *original* timeline only; voice clips are absolute and unaffected.
        string? fade = AudioFadeEnvelope.FilterExpression(req.OriginalAudioFade, trimStart);
        if (req.VoiceClips.Count == 0 && regions.Count == 0 && fade == null && Math.Abs(req.OriginalAudioVolume - 1) <= 0.001) return null;
        var parts = new StringBuilder();
        var labels = new System.Collections.Generic.List<string>();
        // When the source has no audio, or its volume is 0 and voice clips exist, [0:a] is not
        // used at all, so only the voice clips are mixed.
        if (req.Source.HasAudio && (req.OriginalAudioVolume > 0 || req.VoiceClips.Count == 0))
        {
            parts.Append($"[0:a]volume={N(req.OriginalAudioVolume)}");
            foreach (var r in regions)
            {
                // Regions are absolute source times, shifted onto the trimmed timeline. A region
                // that ends before the trim start collapses to s == e == 0 and is skipped below.
                double s = Math.Max(0d, r.StartSec - trimStart), e = Math.Max(s, r.EndSec - trimStart);
                if (e <= 0) continue;
                parts.Append($",volume=enable='between(t,{N(s)},{N(e)})':volume={N(r.Volume)}");
            }
            // fade ใช้เวลาในคลิป (หลัง trim) → ต่อท้าย chain ของต้นฉบับ
            if (fade != null) parts.Append($",volume=eval=frame:volume='{fade}'");
            parts.Append("[aorig];");
            labels.Add("[aorig]");
        }
        for (int i = 0; i < req.VoiceClips.Count; i++)
        {
            var c = req.VoiceClips[i];
            // The voice start is also shifted by the trim. A clip that starts before the trim
            // start gets a zero delay rather than a negative one; the same delay is given for both
            // channels.
            int delayMs = (int)Math.Round(Math.Max(0, c.StartSec - trimStart) * 1000d);
            double skip = Math.Max(0, trimStart - c.StartSec);
            string cut = skip > 0 ? "atrim=start=" + N(skip) + ",asetpts=PTS-STARTPTS," : string.Empty;
            string vol = Math.Abs(c.Volume - 1d) > 0.001 ? "volume=" + N(c.Volume) + "," : string.Empty;
            parts.Append($"[{firstVoiceInput + i}:a]{cut}{vol}adelay={delayMs}|{delayMs}[avo{i}];");
            labels.Add($"[avo{i}]");
        }
        // This happens when only region or fade edits exist but there is no original audio to
        // apply them to, so nothing is left to mix.
        if (labels.Count == 0) return null;
        parts.Append(string.Concat(labels));
        // apad = เติมเสียงเงียบท้าย (ตัดด้วย -shortest) ⇒ เสียงสั้นไม่ดัน video สั้นลง
        parts.Append(labels.Count == 1
            ? "apad[aout]"
            : $"amix=inputs={labels.Count}:normalize=0:duration=longest,apad[aout]");
        return parts.ToString();
    }

    // ───────────────────────────────────────────────────────── helpers ───

    /// <summary>
    /// escape พาธไฟล์สำหรับ filter option: backslash → forward slash, ":" → "\\:", "'" → "'\\\\\\''" แล้วครอบด้วย quote
    /// (ไม่งั้น colon ของ Windows drive ทำให้ ffmpeg แยก option ผิด)
    /// </summary>
    public static string EscapeFilterPath(string path)
    {
        // Backslashes become forward slashes first so the escape backslashes added next are not
        // turned into slashes too.
        var s = (path ?? string.Empty).Replace('\\', '/').Replace(":", "\\:").Replace("'", "'\\\\\\''");
        return "'" + s + "'";
    }

    /// <summary>เวลา current time ที่ ffmpeg progress print ออก stderr (วินาที) หรือ null</summary>
    public static double? ParseProgressSeconds(string stderrChunk)
    {
        if (string.IsNullOrEmpty(stderrChunk)) return null;
        // ffmpeg prints "frame= 247 fps= 30 q=18.0 time=00:00:08.00 bitrate=..."
        var matches = Regex.Matches(stderrChunk, @"time=(\d+):(\d\d):(\d\d(?:\.\d+)?)");
        if (matches.Count == 0) return null;
        // A chunk can hold several progress lines; the last one is the newest.
        var m = matches[^1];
        return int.Parse(m.Groups[1].Value, Inv) * 3600
             + int.Parse(m.Groups[2].Value, Inv) * 60
             + double.Parse(m.Groups[3].Value, Inv);
    }

    /// <summary>เลขแบบ invariant ทศนิยมไม่เกิน 3 ตำแหน่ง (ความแม่น ~1ms)</summary>
    private static string N(double v) => v.ToString("0.###", Inv);
}
