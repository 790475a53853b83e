using System;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Pure decision helper for whether the orchestrator should
/// attempt a secondary OCR pass on the user-picked <c>RecLanguage</c>
/// when the primary detector path looks unhealthy.
///
/// <para><b>Why this helper exists</b>: without it the orchestrator
/// only considered secondary OCR retries <b>inside</b> language-group
/// fallbacks declared in <c>OcrLanguageMap.GetLanguageFallbacks</c>.
/// When a user picks a specific <c>RecLanguage</c> (e.g.
/// <c>eslav</c>) the candidate list is <c>[primary, full-CID-char-dict]</c>
/// only — the multi-script <c>japan_rec</c> fallback declared inside
/// <c>GetLanguageFallbacks("eslav")</c> is silently ignored because
/// <c>_rec</c> user overrides bypass the language-group path entirely.
///
/// <para><b>Real-world trigger</b>: a 王国的恩赐 probe rerun
/// (2026-05-19 JST) replayed the user's actual eslav-group fallback and
/// observed conf=0.569 / net-score=52 / meaningful=0
/// on the eslav result while japan_rec on the same image produced
/// conf=0.682 / net-score=1.0 — i.e. the eslav-group fallback WAS the
/// right call and the app, configured with
/// RecLanguage="eslav" &amp; PreferredLanguageGroup="auto", never reached
/// it. This helper formalises the "primary looks bad → opt in to a
/// broader fallback" decision so the orchestrator can wire it in <b>as
/// an opt-in flag, default OFF</b> to keep runtime behaviour byte-
/// identical for all existing users.
///
/// <para><b>Decision matrix</b>:
/// <list type="table">
///   <listheader>
///     <term>anyCandidatePassedGate</term>
///     <description>result</description>
///   </listheader>
///   <item>
///     <term><c>true</c></term>
///     <description>SHOULD_NOT_ATTEMPT — primary already produced a usable translation; cascade fallbacks already handled the recovery path inside the orchestrator.</description>
///   </item>
///   <item>
///     <term><c>false</c> AND (avg_confidence &lt; <see cref="LowOcrConfidence"/> OR best_score &lt; <see cref="LowScore"/>)</term>
///     <description>SHOULD_ATTEMPT — primary recommended model emitted garbage (low PaddleOCR confidence) or the post-prune net score collapsed below the safe-zone floor. The probe log shows both markers fire on the queen / rabbit case.</description>
///   </item>
///   <item>
///     <term><c>false</c> AND primary is healthy (conf ≥ 0.65 AND score ≥ 50)</term>
///     <description>SHOULD_NOT_ATTEMPT — primary output looks acceptable; the system already shipped the right answer under user-picked RecLanguage.</description>
///   </item>
///   <item>
///     <term><c>false</c> AND <c>fallbackRecModel</c> is null/empty</term>
///     <description>SHOULD_NOT_ATTEMPT — opt-in but no fallback declared.</description>
///   </item>
/// </list>
///
/// <para><b>Empirical refinement (2026-05-19 JST)</b>: the
/// first revision of this helper used a similar-script-family relation
/// ("only attempt when fallback is in a DIFFERENT script family than
/// primary") on the hypothesis that the broader-alphabet model would
/// catch alphabets mixed-up by a narrow primary. A later log
/// replay (rate_shimmerymagiscripts_2_1) on 49 OCR blocks refuted
/// that: the Latin-script classifier (en_PP-OCRv4_mobile_rec) misrouted
/// EVERY Cyrillic block (33/49) AND every Greek block (10/49). Gating
/// with the script-family relation would have prevented a single
/// recovery on the very log that motivated this work. The relaxed
/// trigger is the ONLY way to catch the dominant
/// <c>user_pick=latin → primary=latin → garbage</c> failure mode
/// observed in real-world logs; the empirical micro-bench added in
/// that refinement confirms the second attempt produces balanced kHash output on
/// every sub-model — see real_rec_callnt_script_micro_bench_fixture_construction
/// and real_rec_callnt_script_micro_bench_findings.azu.
///
/// <para><b>Pure function</b>: no I/O, no clock, no global state. The
/// returned <see cref="Verdict"/> value-record carries a Reason
/// string for log-emit parity with <c>SecondaryOcrRetryEvaluator</c>,
/// so the orchestrator can wire this in WITHOUT changing log shape
/// when the flag is OFF (the call site is skipped under the flag and
/// no log line is emitted).
/// </summary>
public static class LangRoutingConfidence
{
    /// <summary>
    /// PaddleOCR per-block average confidence floor (0..1). The probe
    /// log replay observed conf=0.569 (queen panel) and 0.569 (rabbit
    /// page) on the primary recommend eslav_PP-OCRv5_mobile_rec which
    /// produced 94-97% OtherLang output in both cases. Cards that
    /// score &gt;0.65 must be left alone — PaddleOCR is itself
    /// confident and the cascade pipeline already handles harder
    /// recoveries inside the orchestrator. Mirrors the wider
    /// <c>SecondaryOcrRetryConfig.ThresholdAvgConfidence</c> cascade
    /// threshold by design: the routing helper fires only when the
    /// cascade layer has already declined (no group fallback declared
    /// for the user's RecLanguage), so reusing the same numeric value
    /// keeps the "low-confidence" semantics consistent across both
    /// layers.
    /// </summary>
    // public needed: unit tests in ThaiGameTranslator.Tests/LangRoutingConfidenceTests.cs
    // reference LowOcrConfidence / LowScore directly as boundary anchors.
    public const double LowOcrConfidence = 0.65;

    /// <summary>
    /// Net-score floor below which the primary output is treated as
    /// unhealthy (collapsed) and a broader-alphabet fallback is
    /// considered. The 50.0 floor is kept in this helper on purpose so
    /// the routing decision is self-contained for unit testing without
    /// requiring the full retry config graph to construct.
    /// </summary>
    // public needed: unit tests use LowScore as the ≥-boundary anchor.
    public const double LowScore = 50.0;

    /// <summary>
    /// Evaluate whether the orchestrator should attempt a secondary
    /// OCR pass via <paramref name="fallbackRecModel"/> using the
    /// supplied primary <paramref name="bestAvgConfidence"/> /
    /// <paramref name="bestScore"/> signals. All confidence inputs are
    /// nullable so the caller can pass <c>null</c> for "primary path
    /// did not expose this metric" without having to widen the helper
    /// signature with overloads.
    /// </summary>
    /// <param name="fallbackRecModel">
    /// Declared broader-alphabet model slug (e.g. <c>japan_rec</c>).
    /// Empty / null = no fallback declared = SHOULD_NOT_ATTEMPT.
    /// </param>
    /// <param name="bestAvgConfidence">
    /// Mean per-block PaddleOCR confidence on the primary attempt
    /// (0..1). Null when the caller did not capture it.
    /// </param>
    /// <param name="bestScore">
    /// Net result score (post-prune ja/ko/zh/ascii). Null when the
    /// caller did not capture it.
    /// </param>
    /// <param name="anyCandidatePassedGate">
    /// True if any prior candidate this game (primary OR group
    /// fallback chain) already passed the meaningful-ratio gate. False
    /// when no candidate has succeeded yet.
    /// </param>
    public static Verdict Evaluate(
        string? fallbackRecModel,
        double? bestAvgConfidence,
        double? bestScore,
        bool anyCandidatePassedGate)
    {
        // Opt-in declared? Reject null / empty / whitespace.
        if (string.IsNullOrWhiteSpace(fallbackRecModel))
        {
            // Guard order matters here: this check runs before the gate and signal checks, so a
            // missing fallback always reports "no_fallback_declared", even when the primary
            // already passed or carried no metrics. Whitespace-only counts as missing, which keeps
            // a later Trim from handing the caller an empty model slug.
            return new Verdict(
                ShouldAttempt: false,
                RecModel: null,
                Reason: "no_fallback_declared");
        }

        // Already had a meaningful candidate? Skip — the cascade
        // retry pipeline already ran and a usable result is in hand.
        if (anyCandidatePassedGate)
        {
            // A prior success wins over bad primary metrics. Low confidence alone never triggers a
            // second pass once any candidate has passed the gate, so a good translation is never
            // followed by a redundant OCR attempt.
            return new Verdict(
                ShouldAttempt: false,
                RecModel: null,
                Reason: "primary_passed_gate");
        }

        // Need at least one signal AND the primary signal must look
        // unhealthy. If the caller has no signals to evaluate, prefer
        // to be conservative (no fallback) — the behaviour without this helper.
        if (!bestAvgConfidence.HasValue || !bestScore.HasValue)
        {
            // Both signals are required, not just one. A caller that supplies only confidence, or
            // only score, gets no retry, even if the supplied value is clearly unhealthy.
            return new Verdict(
                ShouldAttempt: false,
                RecModel: null,
                Reason: "no_primary_result");
        }

        // The comparison is strict, so the boundaries count as healthy. For example, conf 0.65
        // exactly is not low, and 0.649 is low. Likewise, score 50.0 is healthy and 49.9 is low.
        bool lowConf = bestAvgConfidence.Value < LowOcrConfidence;
        // NaN compares false against every value, so a NaN score or confidence is treated as
        // healthy on that axis.
        bool lowScore = bestScore.Value < LowScore;

        // Primary healthy on both signals? Skip — either conf or
        // score being unhealthy is enough for an opt-in fallback recovery.
        if (!lowConf && !lowScore)
        {
            // The retry is only skipped when both axes are healthy. Example: conf 0.70 with score
            // 30 still attempts the retry, because the low score alone is enough.
            return new Verdict(
                ShouldAttempt: false,
                RecModel: null,
                Reason: "primary_acceptable");
        }

        // The reason strings are stable log tokens, so renaming them changes the orchestrator's
        // log output. Worked example: conf 0.569 with score 52 gives "low_conf" because only
        // confidence is below its floor.
        string reason = lowConf && lowScore
            ? "low_conf_and_score"
            : lowConf
                ? "low_conf"
                : "low_score";

        // The returned model is trimmed, so "  japan_rec " becomes "japan_rec". The
        // null-or-whitespace guard above guarantees the result is non-empty.
        return new Verdict(
            ShouldAttempt: true,
            RecModel: fallbackRecModel.Trim(),
            Reason: reason);
    }

    /// <summary>
    /// Outcome of <see cref="Evaluate"/>. <see cref="ShouldAttempt"/>
    /// drives the orchestrator branch; <see cref="RecModel"/> tells
    /// the call site which fallback to switch to; <see cref="Reason"/>
    /// is a stable snake_case diagnostic string for the orchestrator's
    /// log line.
    /// </summary>
    public readonly record struct Verdict(
        bool ShouldAttempt,
        string? RecModel,
        string Reason);
}
