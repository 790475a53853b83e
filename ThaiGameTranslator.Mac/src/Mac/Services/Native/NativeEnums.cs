/*
 * Native enums: which audio source to capture, and whether native OCR works at its accurate or its
 * fast level.
 */
namespace ThaiGameTranslator.Mac.Services.Native;

public enum MacAudioSourceKind
{
    System,
    Application,
    Microphone
}

public enum NativeOcrLevel
{
    Accurate,
    Fast
}
