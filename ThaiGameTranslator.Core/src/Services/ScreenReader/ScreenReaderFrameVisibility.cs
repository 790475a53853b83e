namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>Whether the outline box is shown while watching.</summary>
/// <remarks>
/// <para>The box shows where the reader is looking. A session starts under the
/// persisted preference, and ending the session hides the box, so it cannot
/// stay on after the session it served.</para>
/// </remarks>
public sealed class ScreenReaderFrameVisibility
{
    /// <summary>Whether the outline box is on screen right now.</summary>
    public bool Visible { get; private set; }

    /// <summary>Whether a watch session is in force.</summary>
    public bool SessionActive { get; private set; }

    /// <summary>Opens a session under the persisted view preference.</summary>
    public void StartSession(bool persistedShowFrame)
    {
        // The view preference is applied only when a session opens; Show, Hide and Toggle change
        // only the current session's box.
        SessionActive = true;
        Visible = persistedShowFrame;
    }

    /// <summary>
    /// Closes the session.
    /// </summary>
    public void EndSession()
    {
        // Hiding on close means the next session starts from the persisted preference, not from
        // whatever the last session toggled to.
        SessionActive = false;
        Visible = false;
    }

    /// <summary>Shows the frame.</summary>
    public void Show() => Visible = true;

    /// <summary>Hides the frame.</summary>
    public void Hide() => Visible = false;

    /// <summary>Flips the frame and returns what it is now.</summary>
    public bool Toggle()
    {
        Visible = !Visible;
        return Visible;
    }
}
