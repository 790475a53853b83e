using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>Shell-owned ops alerts: typed credit failures from translate responses and provider
/// outages from recovery state — one coalesced banner instead of a
/// status dot and a toast fighting over the same fact. Emits on any thread; the UI host
/// marshals. Pure bookkeeping: no network, no UI, unit-testable.</summary>
public sealed class ShellAlertCenter
{
    public enum Severity { Error, Warning, Info, Success }

    /// <summary>Why the credit gate fired — drives the banner action and mascot.</summary>
    public enum CreditGate { TopUp, Upgrade, Cooldown, ProviderDown }

    // One banner at a time, by design. A second distinct cause arriving while another is
    // showing does not stack or replace it — it waits. The service emits independent facts
    // (provider down, credits out) and several of them can arrive at once, so a queue would
    // show stale causes next to current ones, which reads as contradictory.
    // `Show` ignores a different key while one is already displayed; the first fact wins.
    public sealed record AlertAction(string Label, Action OnClick, bool Primary = false);

    public sealed record Alert(string Key, Severity Severity, string Title, string Message,
        int? RemainingSeconds, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
        IReadOnlyList<AlertAction> Actions = null);

    private readonly object _gate = new();
    private Alert _active;

    /// <summary>Raised on change with the new active alert, or null when cleared.</summary>
    public event Action<Alert> AlertChanged;

    /// <summary>The alert currently displayed, or null.</summary>
    public Alert Active { get { lock (_gate) return _active; } }

    /// <summary>Raise (or refresh) an alert. Re-raising the same key updates its banner in
    /// place without resetting age, so a repeating condition stays one card, not a stack.</summary>
    public Alert Show(string key, Severity severity, string title, string message,
        int? remainingSeconds = null, IReadOnlyList<AlertAction> actions = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var now = DateTimeOffset.Now;
        Alert active;
        lock (_gate)
        {
            // A different key while one is showing returns the current alert unchanged and raises
            // no event; the caller learns it was not shown by comparing keys.
            if (_active is not null && _active.Key != key) return _active;
            // A refresh keeps Key and CreatedAt, so age survives; passing null actions keeps the
            // previous buttons rather than removing them.
            active = _active is null
                ? new Alert(key, severity, title, message, remainingSeconds, now, now, actions)
                : _active with
                {
                    Severity = severity, Title = title, Message = message,
                    RemainingSeconds = remainingSeconds, UpdatedAt = now, Actions = actions ?? _active.Actions,
                };
            _active = active;
        }
        // Raised outside the lock so a handler that calls back into Show or Dismiss cannot
        // deadlock; handlers may therefore see a state already replaced.
        AlertChanged?.Invoke(active);
        return active;
    }

    /// <summary>Clear the current alert (no-op if none).</summary>
    public void Dismiss()
    {
        lock (_gate)
        {
            if (_active is null) return;
            _active = null;
        }
        AlertChanged?.Invoke(null);
    }

    /// <summary>Clear only if the active alert carries <paramref name="key"/>.</summary>
    public void Dismiss(string key)
    {
        lock (_gate)
        {
            // A null key never matches an active alert, since Show rejects null or empty keys.
            if (_active?.Key != key) return;
            _active = null;
        }
        AlertChanged?.Invoke(null);
    }

    /// <summary>Remaining-time copy for banners: seconds under a minute, otherwise minutes
    /// (rounded up), with hours above an hour.</summary>
    public static string FormatRemainingTime(int seconds)
    {
        if (seconds <= 0) return "0 วินาที";
        if (seconds < 60) return $"{seconds} วินาที";
        // Adding 59 before dividing rounds up: 61 seconds shows as 2 minutes, 3599 as 60 minutes.
        if (seconds < 3600) return $"{(seconds + 59) / 60} นาที";
        var hours = seconds / 3600;
        // Leftover minutes round up too, so 3661 seconds is 1 hour 2 minutes.
        var minutes = (seconds % 3600 + 59) / 60;
        // Rounding can reach 60 (7199 seconds gives 1 hour 60 minutes); that carries into the
        // hour, giving 2 hours 0 minutes.
        if (minutes >= 60) { hours += 1; minutes = 0; }
        return $"{hours} ชม. {minutes} นาที";
    }

    /// <summary>Typed credit/availability signal in a translate error line: payment required →
    /// top-up action, plan required → upgrade action, rate limited → cooldown countdown,
    /// provider outage → grace copy. Null when the line carries no guarded fact.</summary>
    public static CreditGate? Classify(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // Upper-casing only affects the Latin codes; the Thai phrases are matched on the original
        // line with ordinal comparison.
        var upper = line.ToUpperInvariant();
        // Order sets priority: a line carrying both a credit code and a rate-limit code classifies
        // as TopUp.
        if (upper.Contains("INSUFFICIENT_CREDITS") || upper.Contains("CREDIT_DEBIT_FAILED")
            || upper.Contains("PAYMENT REQUIRED")
            || line.Contains("เครดิตไม่พอ", StringComparison.Ordinal)
            || line.Contains("เครดิตไม่เพียงพอ", StringComparison.Ordinal)
            || line.Contains("เครดิตหมด", StringComparison.Ordinal)) return CreditGate.TopUp;
        if (upper.Contains("PLAN_REQUIRED") || line.Contains("ต้องอัปเกรดแพ็กเกจ", StringComparison.Ordinal))
            return CreditGate.Upgrade;
        if (upper.Contains("FREE_COOLDOWN") || upper.Contains("RATE_LIMIT") || upper.Contains("TOO_MANY_REQUESTS"))
            return CreditGate.Cooldown;
        if (upper.Contains("PROVIDER_UNAVAILABLE") || upper.Contains("SERVICE_UNAVAILABLE"))
            return CreditGate.ProviderDown;
        return null;
    }

    private static readonly Regex RetryAfter = new(
        @"(?<n>\d+)\s*(?<u>s|sec|วินาที|m|min|นาที)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Retry hint → seconds. Unitless numbers and s/sec/วินาที are seconds, m/min/นาที
    /// are minutes. Null when the text holds no number.</summary>
    public static int? ParseRetryAfter(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the first number in the text is used, so "2 min 30 s" yields 120.
        var match = RetryAfter.Match(text);
        // Digit runs too large for int fail TryParse and return null rather than throwing.
        if (!match.Success || !int.TryParse(match.Groups["n"].Value, out var n)) return null;
        var unit = match.Groups["u"].Value.ToLowerInvariant();
        // Unit text is optional, so a bare number counts as seconds.
        var inMinutes = unit is "m" or "min" or "นาที";
        // No overflow check on the multiply; very large minute counts wrap.
        return inMinutes ? n * 60 : n;
    }
}
