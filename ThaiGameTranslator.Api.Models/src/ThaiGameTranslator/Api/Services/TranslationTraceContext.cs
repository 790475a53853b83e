/*
 * Holds one correlation id per async flow in AsyncLocal. Enter sets it and returns a scope whose
 * Dispose puts back the prior value, so nested scopes must be disposed innermost first.
 */
using System;
using System.Threading;

namespace ThaiGameTranslator.Api.Services;

/// <summary>
/// ให้รหัสติดตามงานเดียวไหลข้าม await ได้ (ไม่ต้องเพิ่มพารามิเตอร์ตลอดสาย)
/// </summary>
public static class TranslationTraceContext
{
    private static readonly AsyncLocal<string?> CurrentId = new();

    public static string? CorrelationId => CurrentId.Value;

    public static IDisposable Enter(string id)
    {
        // Keeping the outer id lets an inner scope restore it instead of clearing it.
        var prev = CurrentId.Value;
        CurrentId.Value = id;
        return new Scope(prev);
    }

    private sealed class Scope : IDisposable
    {
        private string? _previous;

        public Scope(string? previous) => _previous = previous;

        public void Dispose()
        {
            TranslationTraceContext.CurrentId.Value = _previous;
        }
    }
}
