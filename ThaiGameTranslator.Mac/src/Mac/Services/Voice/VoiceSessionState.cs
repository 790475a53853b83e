using System;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// สถานะ session จาก <see cref="MacVoiceSession"/> สำหรับ UI — ยิง
/// <see cref="Changed"/> เฉพาะเมื่อ <see cref="IsRunning"/> เปลี่ยนค่า
/// </summary>
public sealed class VoiceSessionState : IVoiceSessionState
{
    private readonly MacVoiceSession _session;
    /// <summary>
    /// Covers the gap between the user pressing start and the session reporting that it is
    /// starting.
    /// </summary>
    private bool _viewStarting;
    /// <summary>
    /// The last value that was raised, so a duplicate session event does not reach the UI.
    /// </summary>
    private bool _last;

    public VoiceSessionState(MacVoiceSession session)
    {
        _session = session;
        // Both handlers ignore the event argument and recompute from all three flags.
        session.RunningChanged += _ => Raise();
        session.StartingChanged += _ => Raise();
    }

    public event Action? Changed;

    /// <summary>running สำหรับ UI (รวมช่วงกำลังเริ่ม)</summary>
    public bool IsRunning => _session.IsRunning || _session.IsStarting || _viewStarting;

    /// <summary>
    /// ตั้งโดย view เมื่อผู้ใช้กด "เริ่ม" แล้ว ก่อนที่ session จะรายงานสถานะ
    /// </summary>
    public bool ViewStarting
    {
        get => _viewStarting;
        set
        {
            if (_viewStarting == value) return;
            _viewStarting = value;
            Raise();
        }
    }

    /// <summary>
    /// Counts only real transitions of IsRunning, not raw session events.
    /// </summary>
    public int ChangeCount { get; private set; }

    private void Raise()
    {
        // แจ้งเฉพาะเมื่อค่า running เปลี่ยนจริง
        var now = IsRunning;
        if (now == _last) return;
        _last = now;
        ChangeCount++;
        Changed?.Invoke();
    }
}
