namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>Guards on OCR text before it is sent for translation.</summary>
internal static class CloudGuardPolicy
{
    /// <summary>English game and UI terms an OCR token one or two letters off may be repaired to.</summary>
    public static IReadOnlyList<string> DefaultTechnicalLexicon { get; } =
    [
        "AoE", "Area", "Damage", "Effectiveness", "Attack", "Defense", "Health", "Mana", "Stamina",
        "Level", "Experience", "Skill", "Cooldown", "Critical", "Inventory", "Equipment", "Quest",
        "Settings", "Options", "Continue", "Resistance", "Strength", "Agility", "Intelligence",
    ];
}
