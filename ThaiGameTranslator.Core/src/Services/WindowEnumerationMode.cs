namespace ThaiGameTranslator.Core.Services;

/// <summary>How the window list is enumerated.</summary>
public enum WindowEnumerationMode
{
    /// <summary>
    /// Filtered is 0, the enumeration mode when none is set.
    /// </summary>
    Filtered = 0,
    Fallback,
    ShowAll,
}
