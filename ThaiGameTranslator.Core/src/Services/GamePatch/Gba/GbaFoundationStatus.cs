/*
 * Holds a GBA ROM's state, SHA-256 string and byte size, and derives a flag true only when State
 * is FoundationInstalled.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch.Gba;

/// <summary>Machine-readable state of the original GBA ROM foundation layer.</summary>
public sealed record GbaFoundationStatus(
    GbaRomState State,
    string Sha256,
    long SizeBytes)
{
    public bool FoundationInstalled => State == GbaRomState.FoundationInstalled;

    /// <summary>
    /// Returns false for every State value.
    /// </summary>
    public bool FullDialogueInstalled => false;
}
