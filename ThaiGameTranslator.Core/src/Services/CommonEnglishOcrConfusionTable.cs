/*
 * Looks up common English UI words in the forms OCR tends to misread them, such as a digit zero
 * standing in for the letter O, and returns the matching entry. The entries are built once into a
 * static, case-sensitive dictionary keyed by the misread form, and all instances share it.
 */
using System;
using System.Collections.Generic;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Built-in, in-source table of widely-known OCR mis-readings of common
    /// English UI words. Lives independent of any user config; usable for
    /// unit tests and as a default fallback in OCR pipelines.
    /// </summary>
    public sealed class CommonEnglishOcrConfusionTable : IOcrConfusionTable
    {
        /// <summary>
        /// Built once when the type is initialized; every instance reads this same dictionary, and
        /// nothing in the class changes it afterwards.
        /// </summary>
        private static readonly Dictionary<string, OcrConfusionEntry> Entries = BuildEntries();

        public OcrConfusionEntry? Find(string surface)
        {
            // Null or empty input returns null before the lookup, because Dictionary throws on a
            // null key.
            if (string.IsNullOrEmpty(surface)) return null;
            // Matching is exact and ordinal, so "ltem" finds its entry but "LTEM" or " ltem" do
            // not.
            return Entries.TryGetValue(surface, out var e) ? e : null;
        }

        public int Count => Entries.Count;

        private static Dictionary<string, OcrConfusionEntry> BuildEntries()
        {
            var list = new List<OcrConfusionEntry>
            {
                new("ltem",   "Item",   0.9,   "lowercase-L confused with uppercase-I"),
                new("Powcr",  "Power",  0.85,  "lowercase-c misread as e at small sizes"),
                new("0CR",    "OCR",    0.95,  "digit-zero confused with letter-O"),
                new("Ievel",  "Level",  0.85,  "capital-I confused with lower-l"),
                new("Ioad",   "Load",   0.85,  "capital-I confused with lower-l"),
                new("Iock",   "Lock",   0.85,  "capital-I confused with lower-l"),
                new("S0ng",   "Song",   0.8,   "digit-zero confused with letter-O"),
                new("Heaith", "Health", 0.85,  "letter-l confused with letter-i"),
                new("MagIc",  "Magic",  0.85,  "lower-i confused with capital-I"),
                new("Skl11",  "Skill",  0.8,   "letter-i + lowercase-l doubly confused"),
                new("0ption", "Option", 0.9),
                new("0ptions","Options",0.9),
                new("0K",     "OK",     0.95,  "digit-zero ↔ letter-O"),
                new("Y0u",    "You",    0.9),
                new("G0ld",   "Gold",   0.85),
                new("Slart",  "Start",  0.8,   "letter-l misread as t"),
                new("Quil",   "Quit",   0.75,  "lower-l misread as t"),
                new("0pen",   "Open",   0.85,  "digit-zero ↔ letter-O"),
                new("C1ose",  "Close",  0.85,  "digit-1 misread as lower-l"),
            };
            var dict = new Dictionary<string, OcrConfusionEntry>(list.Count, StringComparer.Ordinal);
            // Keyed by the misread form; if two entries shared one, the indexer would let the
            // later entry overwrite the earlier one instead of throwing as Add would.
            foreach (var e in list) dict[e.Confused] = e;
            return dict;
        }
    }
}
