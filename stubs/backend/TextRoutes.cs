/*
 * Map keeps two in-memory tables that last as long as the app: a set of (style, target, source)
 * triples, filled by batch translation and read by lookup, and a line-chain table, filled by
 * observe and read by next, which ranks the followers of a line by how often each was seen. Batch
 * translation adds only uncached characters to the account's DraftCharsUsed, and cloud OCR answers
 * 403 once CloudOcrUsed reaches FreeCloudOcr. Speech writes a 44-byte WAV header and then 960
 * samples (16000 × 60 / 1000) per character; empty text still gets one character's worth of tone.
 */
using System.Text;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Api.Models;
using static ThaiGameTranslator.Stubs.Backend.StubBackend;

namespace ThaiGameTranslator.Stubs.Backend;

/// <summary>
/// Stand-in for the cloud API's text and speech services: translation, lookup, post-processing,
/// speech synthesis, line prediction and cloud OCR. No model runs here: each answer is computed
/// from the text it is sent.
/// </summary>
public static class TextRoutes
{
    private const string Provider = "stand-in";

    /// <summary>The stand-in translation: the source marked as translated, placeholders kept in place.</summary>
    public static string Translate(string source)
        => string.IsNullOrWhiteSpace(source) ? source
            : source.Contains('⟦') ? Regex.Replace(source, @"⟦(\d+)⟧ ", "⟦$1⟧ แปล:") : "แปล:" + source;

    /// <summary>A 16 kHz mono WAV whose length follows the text: 60 ms of a tone per character.</summary>
    public static byte[] Speech(string text)
    {
        const int rate = 16_000, perChar = rate * 60 / 1000;
        var samples = new short[Math.Max(1, text.Length) * perChar];
        for (var i = 0; i < samples.Length; i++)
        {
            var c = text.Length == 0 ? ' ' : text[i / perChar];
            samples[i] = (short)(3000 * Math.Sin(2 * Math.PI * (200 + c % 40 * 10) * i / rate));
        }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }

    public static void Map(WebApplication app)
    {
        // What the server has translated before, for lookups and cache answers.
        var cache = new HashSet<(string Style, string Target, string Source)>();
        // Which lines were seen to follow which (line-chain), with their translations.
        var chains = new Dictionary<(string Style, string Target, string Prev), Dictionary<string, (string Translated, int Seen)>>();

        app.MapPost("/translate/batch", (TranslateBatchRequest req, Account me) =>
        {
            long fresh = 0, cached = 0;
            var items = req.Items.Select(i =>
            {
                var hit = !cache.Add((req.StyleId, req.TargetLang, i.SourceText));
                if (hit) cached += i.SourceText.Length; else fresh += i.SourceText.Length;
                return new TranslateBatchItemResult(i.ClientId, i.SourceText, Translate(i.SourceText), Provider, hit ? "hit" : "miss", false,
                    SourceLang: i.SourceLang ?? req.SourceLang ?? "auto", HitSource: hit ? "server_cache" : null);
            }).ToList();
            me.DraftCharsUsed += fresh;
            return Results.Ok(new TranslateBatchResponse(items, new TranslateUsage(fresh, cached, 0, AccountRoutes.FreeDraftChars,
                Math.Max(0, AccountRoutes.FreeDraftChars - me.DraftCharsUsed), false)));
        });
        app.MapPost("/translate/lookup", (TranslateLookupRequest req) => Results.Ok(new TranslateLookupResponse(req.Items.Select(i =>
            cache.Contains((req.StyleId, req.TargetLang, i.SourceText))
                ? new TranslateLookupItemResult(i.ClientId, true, i.SourceLang ?? req.SourceLang ?? "auto", Translate(i.SourceText),
                    "server_cache", Provider)
                : new TranslateLookupItemResult(i.ClientId, false, i.SourceLang ?? req.SourceLang ?? "auto", SkipReason: "not_cached"))
            .ToList())));
        app.MapPost("/translate/post-process", (PostProcessApiRequest req) =>
        {
            var blocks = req.Blocks.Select(b => new PostProcessApiResponseBlock
            {
                BlockId = b.BlockId,
                PolishedThaiText = string.IsNullOrWhiteSpace(b.DraftThaiText)
                    ? Translate(b.SourceText)
                    : Regex.Replace(b.DraftThaiText.Trim(), @"\s+", " "),
            }).ToList();
            return Results.Ok(new PostProcessApiResponse
            {
                Ok = true, Provider = Provider, Model = Provider, StyleMode = req.StyleMode, Blocks = blocks,
                Usage = new PostProcessApiUsage
                {
                    InputTokens = req.Blocks.Sum(b => b.SourceText.Length + b.DraftThaiText.Length),
                    OutputTokens = blocks.Sum(b => b.PolishedThaiText.Length),
                },
            });
        });

        app.MapPost("/tts/synthesize", (TtsSynthesizeRequest req, Account me) => Results.Ok(new TtsSynthesizeResponse(true,
            Convert.ToBase64String(Speech(req.Text)), "audio/wav", Provider, req.Text.Length, 0, me.Credits, req.Voice)));
        app.MapPost("/tts/character-gender", (CharacterGenderRequest req, Account me) => Results.Ok(new CharacterGenderResponse(true,
            req.Name.Sum(c => c) % 2 == 0 ? "female" : "male", Provider, 0, me.Credits)));
        app.MapGet("/soniox/options", () => Results.Ok(new SonioxOptionsResponse(true, Provider,
            [new("en", "English", "อังกฤษ"), new("th", "Thai", "ไทย"), new("ja", "Japanese", "ญี่ปุ่น"), new("zh", "Chinese", "จีน"), new("ko", "Korean", "เกาหลี")],
            [new("female-1", "female", "tone voice, female"), new("male-1", "male", "tone voice, male")],
            new SonioxDefaultsDto("th", "female"))));
        app.MapPost("/soniox/tts", (SonioxTtsRequest req) => Results.Ok(new SonioxTtsResponse(true, Convert.ToBase64String(Speech(req.Text)),
            "audio/wav", Provider, req.Language, req.VoiceGender == "male" ? "male-1" : "female-1", req.VoiceGender, req.Text.Length)));

        app.MapPost("/line-chain/observe", (LineChainObserveRequest req) =>
        {
            var key = (req.StyleId, req.TargetLang, req.PrevText);
            var next = chains.TryGetValue(key, out var n) ? n : chains[key] = [];
            var seen = next.TryGetValue(req.NextText, out var old) ? old.Seen : 0;
            next[req.NextText] = (req.TranslatedText ?? old.Translated ?? Translate(req.NextText), seen + 1);
            return Results.Ok(new LineChainObserveResponse(true, true));
        });
        app.MapPost("/line-chain/next", (LineChainNextRequest req) => Results.Ok(new LineChainNextResponse(true,
            chains.TryGetValue((req.StyleId, req.TargetLang, req.AfterText), out var next)
                ? next.OrderByDescending(l => l.Value.Seen).Select(l => new PredictedLine(l.Key, l.Value.Translated, l.Value.Seen)).ToList()
                : [])));

        app.MapGet("/ocr/cloud-vision/quota", (Account me) =>
            Results.Ok(new CloudVisionQuotaResponse(me.CloudOcrUsed < AccountRoutes.FreeCloudOcr,
                Math.Max(0, AccountRoutes.FreeCloudOcr - me.CloudOcrUsed), "free")));
        app.MapPost("/ocr/cloud-vision", (CloudVisionOcrRequest req, Account me) =>
        {
            if (me.CloudOcrUsed >= AccountRoutes.FreeCloudOcr) return Error(403, "CLOUD_OCR_QUOTA_EXCEEDED", "monthly cloud OCR reads used up");
            me.CloudOcrUsed++;
            // No reader runs here: every picture reads as one without text.
            return Results.Ok(new CloudVisionOcrResponse { Ok = false, Provider = Provider, ErrorCode = "ocr_empty", Message = "the stand-in reads no text" });
        });
    }
}
