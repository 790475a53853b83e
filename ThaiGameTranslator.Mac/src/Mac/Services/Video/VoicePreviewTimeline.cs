namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>A playable voice clip placed on the preview timeline: [StartSec, EndSec).</summary>
public readonly record struct VoicePreviewSlot(string Path, double StartSec, double EndSec, double Volume);

/// <summary>Which slot sounds at a preview time: the latest-starting slot that covers it.</summary>
public static class VoicePreviewTimeline
{
    public static (int Index, double Offset)? At(IReadOnlyList<VoicePreviewSlot> slots, double sec)
    {
        (int Index, double Offset)? hit = null;
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (sec < slot.StartSec || sec >= slot.EndSec) continue;
            if (hit is null || slot.StartSec >= slots[hit.Value.Index].StartSec) hit = (i, sec - slot.StartSec);
        }
        return hit;
    }
}
