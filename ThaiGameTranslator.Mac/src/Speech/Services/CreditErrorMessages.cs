/*
 * Maps backend error codes to Thai user-facing messages and keeps title and body pairs for
 * entitlement blockers. ForCode normalizes the code, then returns a feature-specific
 * insufficient-credit message, the backend-error message, or the generic insufficient-credit text
 * as a fallback.
 */
using System;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// User-facing credit / entitlement messages for failed-request recovery UI.
/// </summary>
public static class CreditErrorMessages
{
    public const string GenericInsufficient = "เครดิตไม่เพียงพอ กรุณาเติมเครดิตหรืออัปเกรดแพ็กเกจ";
    public const string SpeechStoppedInsufficient = "หยุดแปลเสียงแล้ว เนื่องจากเครดิตไม่เพียงพอ";
    public const string TtsInsufficient = "เครดิตไม่เพียงพอสำหรับอ่านออกเสียง";
    public const string OcrInsufficient = "เครดิตไม่เพียงพอสำหรับ Cloud OCR";

    public const string BackendError = "ไม่สามารถตรวจสอบเครดิตได้ กรุณาลองใหม่อีกครั้ง";

    // Entitlement / access blockers — distinct from insufficient credit.
    public const string InsufficientCreditsTitle = "เครดิตไม่พอ";
    public const string PlanRequiredTitle = "ต้องอัปเกรดแพ็กเกจ";
    public const string PlanRequiredBody = "ฟีเจอร์นี้ต้องสมัครสมาชิกแบบเสียเงิน — โปรดอัปเกรดเพื่อเข้าใช้งาน";
    public const string EmailNotVerifiedTitle = "ยังไม่ได้ยืนยันอีเมล";
    public const string EmailNotVerifiedBody = "กรุณายืนยันอีเมลด้วยรหัส OTP ก่อนใช้งานฟีเจอร์นี้";
    public const string AccountDisabledTitle = "บัญชีถูกระงับการใช้งาน";
    public const string AccountDisabledBody = "บัญชีนี้ถูกระงับการใช้งาน — โปรดติดต่อแอดมิน";
    public const string FeatureDisabledTitle = "ฟีเจอร์ถูกปิดชั่วคราว";
    public const string FeatureDisabledBody = "ฟีเจอร์นี้ถูกปิดในเซิร์ฟเวอร์ชั่วคราว — โปรดลองใหม่ภายหลัง";
    public const string DeviceLimitTitle = "เกินจำนวนเครื่องที่ใช้งานได้";
    public const string DeviceLimitBody = "กรุณายกเลิกการใช้งานเครื่องอื่นก่อนเพิ่มเครื่องใหม่";
    public const string CreditDebitFailedTitle = "บันทึกเครดิตล้มเหลว";
    public const string CreditDebitFailedBody = "ระบบกำลังตรวจสอบรายการของคุณ — โปรดลองใหม่อีกครั้ง";
    public const string GenericErrorTitle = "ไม่สามารถดำเนินการได้";
    public const string GenericErrorBody = "เกิดข้อผิดพลาด กรุณาลองใหม่อีกครั้ง";

    public static string ForCode(string? code, string? feature = null)
    {
        // Null becomes empty, and trimming plus invariant upper-casing make " insufficient_credits
        // " match the same way as "INSUFFICIENT_CREDITS".
        var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized == "INSUFFICIENT_CREDITS")
        {
            // The feature is compared exactly and case-sensitively: "speech" and "speech_cache"
            // share the speech-stopped message, while "TTS", an unknown feature or null falls to
            // GenericInsufficient.
            return feature switch
            {
                "speech" or "speech_cache" => SpeechStoppedInsufficient,
                "tts" => TtsInsufficient,
                "ocr" => OcrInsufficient,
                _ => GenericInsufficient,
            };
        }

        // Network failures get the same message as backend failures.
        if (normalized == "BACKEND_ERROR" || normalized == "NETWORK_ERROR")
        {
            return BackendError;
        }

        // Any other code, including an empty or unknown one, returns the generic
        // insufficient-credit message rather than GenericErrorBody, so ForCode("ACCOUNT_DISABLED")
        // still reports a lack of credit.
        return GenericInsufficient;
    }
}
