using System;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Per-session character-block billing model for Hook Text, with
/// the user-facing semantics:
///
/// HOOK TEXT = ถอดรหัส เก็บเครดิตไว้ครั้งเดียว
/// START = 1 เครดิต (หักทันที)
/// 1000 CHARS = FREE INCLUDED
/// exceed 1000 = ตัดเพิ่ม 1 เครดิต — ตัด EXACTLY ครั้งเดียวต่อการข้าม 1000 ตัว
/// แล้วนับต่อเนื่อง (1500 ตัดที่ 1000 อีก 500 ไม่ครบ ไม่ตัด).
///
/// The session is opaque — the server (extension/app) reports char counts
/// via <see cref="RegisterCharge"/>, and this object owns the "when to deduct a
/// new credit" decision. The server is the source of truth for everything else
/// (captured texts, drawings, run lifecycle).
///
/// Threading: all public methods are lock-protected. The deduction decision and
/// the running counters are always updated under the same lock to avoid races
/// when the HTTP poll thread, the foreground detection thread, and the UI thread
/// all ask the same question.
/// </summary>
public sealed class HookTextBillingSession
{
    /// <summary>
    /// Chars included per credit block. The start credit covers the first block;
    /// every further block costs another credit.
    /// </summary>
    public const int IncludedCharsPerCredit = 1000;

    private readonly object _gate = new object();
    private readonly Action<string>? _logger;
    private readonly Action<double, string>? _creditSpender;

    private bool _isActive;
    private string _sessionId = string.Empty;
    private DateTime _startedAtUtc;
    private string? _gamePath;
    private int? _gameProcessId;

    /// <summary>
    /// Running source-char total spent against the CURRENT credit block.
    /// Reaches at most 1000 between deductions; we subtract 1000 on overflow and
    /// keep the remainder, so adjacent observations (799 + 700 = 1499) cost 2
    /// credits in total (the initial 1 + 1 exceed) and <i>not</i> 3.
    /// Synced from server reports — server is the source of truth, but this
    /// mirror decides when to ask the spender to deduct.
    /// </summary>
    private int _billableCharsInCurrentCredit;

    /// <summary>Total source chars observed in the session (not just up to exceed).</summary>
    private int _totalBillableChars;

    /// <summary>How many credits we've spent this session, including the initial one.</summary>
    private int _creditsCharged;

    /// <summary>True once start-of-session has been billed.</summary>
    private bool _initialCreditCharged;

    public HookTextBillingSession(
        Action<string>? logger = null,
        Action<double, string>? creditSpender = null)
    {
        _logger = logger;
        _creditSpender = creditSpender;
    }

    /// <summary>True once we've kicked off the start-of-session deduction.</summary>
    public bool IsActive { get { lock (_gate) return _isActive; } }

    /// <summary>
    /// Opaque-ish session id (12-hex-char random); displayed in logs so log lines
    /// of one session can be correlated.
    /// </summary>
    public string SessionId { get { lock (_gate) return _sessionId; } }

    public int CreditsCharged { get { lock (_gate) return _creditsCharged; } }
    public int TotalBillableChars { get { lock (_gate) return _totalBillableChars; } }
    public int BillableCharsInCurrentCredit { get { lock (_gate) return _billableCharsInCurrentCredit; } }
    public bool InitialCreditCharged { get { lock (_gate) return _initialCreditCharged; } }

    /// <summary>
    /// Start a new session, bill 1 credit immediately (the "start" cost).
    /// Calling while already active is a no-op and returns false.
    /// </summary>
    /// <param name="reason">
    /// Why the session started — recorded in logs ("detect_foreground", "manual_start",
    /// "hook_text_started").
    /// </param>
    /// <param name="gamePath">Full path of the foreground game exe (may be empty for untitled).</param>
    /// <param name="gameProcessId">PID of the foreground game process (optional).</param>
    /// <param name="remainingCreditsForLog">Remaining credits after this start, for log display.</param>
    public bool Start(string reason = "session_start", string? gamePath = null, int? gameProcessId = null, double? remainingCreditsForLog = null)
    {
        lock (_gate)
        {
            if (_isActive)
            {
                _logger?.Invoke($"[billing-hook] session_start_skipped reason=already_active sessionId={_sessionId}");
                return false;
            }

            // First 12 hex chars of a GUID with dashes removed; it is only used to link log lines
            // together, not as a unique key.
            _sessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
            _isActive = true;
            _startedAtUtc = DateTime.UtcNow;
            _gamePath = gamePath;
            _gameProcessId = gameProcessId;
            _billableCharsInCurrentCredit = 0;
            _totalBillableChars = 0;
            _creditsCharged = 0;
            _initialCreditCharged = false;
        }

        // Deduct the first credit OUTSIDE the lock (HTTP call must not block the capture thread).
        try
        {
            // The spender gets -1 meaning one credit. A spender failure is logged, but the session
            // still counts the credit as charged.
            _creditSpender?.Invoke(-1, "hook_text_session_start");
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[billing-hook] credit_spender_failed reason=session_start {ex.GetType().Name}: {ex.Message}");
        }

        // The lock is taken again after the spend; during the gap IsActive is already true while
        // CreditsCharged is still 0.
        lock (_gate)
        {
            _creditsCharged = 1;
            _initialCreditCharged = true;
        }

        _logger?.Invoke(
            $"[billing-hook] session_start sessionId={_sessionId} mode=hook_text " +
            $"initialCredit=1 includedChars={IncludedCharsPerCredit} " +
            $"game={gamePath ?? "(none)"}" +
            (gameProcessId.HasValue ? $" pid={gameProcessId.Value}" : ""));

        _logger?.Invoke(
            $"[billing-hook] deduct reason={reason} credits=1 " +
            $"remainingCredits={(remainingCreditsForLog.HasValue ? remainingCreditsForLog.Value.ToString("N0") : "(unknown)")}");

        return true;
    }

    /// <summary>
    /// Server-driven chars report, called when the worker reports per-chunk billable
    /// source chars. This object owns the "when to deduct" decision:
    /// remaining+=chars; while remaining &gt; 1000 { credits+=1; remaining-=1000; }
    /// </summary>
    /// <param name="sourceChars">The number of BILLABLE source chars observed for this poll. Service-level chars (drawing/chat/label/bounded slang context rows) must be filtered server-side.</param>
    public void RegisterCharge(int sourceChars)
    {
        // Zero and negative counts are ignored, so a report can never refund credit.
        if (sourceChars <= 0) return;

        int totalChars;
        int creditsCharged;
        int deductedCount;
        int remainderBefore;
        int deductRemainder;
        string currentSessionId;

        lock (_gate)
        {
            if (!_isActive) return;
            currentSessionId = _sessionId;
            remainderBefore = _billableCharsInCurrentCredit;
            int rem = remainderBefore + sourceChars;
            int overflow = 0;
            // Strictly greater than: exactly 1000 chars stays in the included block. For example,
            // 0+1500 gives one deduction with 500 left, and 999+2001 = 3000 gives two deductions
            // with 1000 left.
            while (rem > IncludedCharsPerCredit)
            {
                overflow += 1;
                rem -= IncludedCharsPerCredit;
            }
            deductRemainder = rem;
            _billableCharsInCurrentCredit = rem;
            // Plain int sums; a session that passes int.MaxValue characters overflows.
            _totalBillableChars += sourceChars;
            if (overflow > 0)
                _creditsCharged += overflow;
            totalChars = _totalBillableChars;
            creditsCharged = _creditsCharged;
            deductedCount = overflow;
        }

        // Exceed deduction(s) happen OUTSIDE the lock (HTTP call must not block the capture thread).
        for (var i = 0; i < deductedCount; i++)
        {
            try
            {
                _creditSpender?.Invoke(-1, "hook_text_block_exceeded");
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"[billing-hook] credit_spender_failed reason=char_block_exceeded {ex.GetType().Name}: {ex.Message}");
            }
            _logger?.Invoke(
                $"[billing-hook] deduct reason=char_block_exceeded sessionId={currentSessionId} " +
                $"credits=1 consumedBlock={IncludedCharsPerCredit} currentRemainder={deductRemainder}");
        }

        _logger?.Invoke(
            $"[billing-hook] chars_add sessionId={currentSessionId} chars={sourceChars} " +
            $"currentBefore={remainderBefore} currentAfter={deductRemainder} " +
            $"total={totalChars} creditsCharged={creditsCharged}");
    }

    /// <summary>
    /// Per-request skip reason from server. Logged-only — no credit change. Used when
    /// the extension reports a skip (service_chars_only, noise_filtered,
    /// label_helper, description_helper, chat_helper_context, drawing_helper,
    /// document_route_skipped, credit_exhausted, translation_paused, empty_text …)
    /// so the user can see exactly which chunks were ignored.
    /// </summary>
    public void RegisterSkip(string reason, int sourceChars)
    {
        string sid;
        bool active;
        lock (_gate)
        {
            sid = _sessionId;
            active = _isActive;
        }

        // Skips that arrive outside an active session are not logged at all.
        if (!active) return;

        _logger?.Invoke(
            $"[billing-hook] skip sessionId={sid} reason={reason} " +
            $"sourceChars={sourceChars}");
    }

    /// <summary>
    /// End the session because the game has exited (or failed to translate for
    /// this reason). Logs the final counters. Idempotent — second call is a no-op.
    /// </summary>
    public void End(string reason)
    {
        string sid;
        int totalChars;
        int creditsCharged;
        int partialRemainder;

        lock (_gate)
        {
            if (!_isActive) return;

            sid = _sessionId;
            totalChars = _totalBillableChars;
            creditsCharged = _creditsCharged;
            partialRemainder = _billableCharsInCurrentCredit;

            // State resets here, so a later Start begins from zero with a new id.
            _isActive = false;
            _sessionId = string.Empty;
            _billableCharsInCurrentCredit = 0;
            _totalBillableChars = 0;
            _creditsCharged = 0;
            _initialCreditCharged = false;
            _gamePath = null;
            _gameProcessId = null;
        }

        // For example, a remainder of 300 logs 700 discarded included chars. The Max guards the
        // logged value from going negative.
        var unusedRemainderNote = IncludedCharsPerCredit - partialRemainder;
        _logger?.Invoke(
            $"[billing-hook] session_end sessionId={sid} reason={reason} " +
            $"totalChars={totalChars} creditsCharged={creditsCharged} " +
            $"discardedIncludedChars={Math.Max(0, unusedRemainderNote)}");
    }
}
