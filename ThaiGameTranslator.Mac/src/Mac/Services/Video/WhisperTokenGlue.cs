using System.Collections.Generic;
using System.Linq;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// Re-glues whisper.cpp tokens that begin with a following vowel or mark (ะ, า, ๅ, ๆ), or
/// that hold only sentence punctuation, onto the previous token, so no cue starts with a
/// stray vowel or a lone punctuation mark.
/// </summary>
public static class WhisperTokenGlue
{
    /// <summary>Characters that never begin a Thai word, so a token starting with one
    /// belongs to the token before it.</summary>
    private static bool FollowingVowel(char c) => c is 'ะ' or 'า' or 'ๅ' or 'ๆ';

    private static bool PunctuationOnly(string t)
    {
        var s = t.Trim();
        return s.Length > 0 && s.All(c => char.IsPunctuation(c) && c is not ('"' or '\'' or '(' or '[' or '“' or '‘'));
    }

    /// <summary>
    /// Folds each stranded vowel or punctuation token onto the previous token of its segment;
    /// quotes and openers are not counted as punctuation, since they belong to the next word.
    /// </summary>
    public static List<MeetingSegment> Apply(List<MeetingSegment> segments)
    {
        for (var i = 0; i < segments.Count; i++)
        {
            var tokens = segments[i].Tokens;
            // Segments of zero or one token have nothing to glue onto.
            if (tokens.Count < 2) continue;
            var merged = new List<MeetingToken> { tokens[0] };
            for (var k = 1; k < tokens.Count; k++)
            {
                var prev = merged[^1];
                var next = tokens[k];
                // An empty token on either side is never merged, which also keeps Text[0] in
                // range.
                if (next.Text.Length > 0 && prev.Text.Length > 0 &&
                    (FollowingVowel(next.Text[0]) || PunctuationOnly(next.Text)))
                {
                    // Punctuation is trimmed before it is glued, so "ครับ" + " ." gives "ครับ.";
                    // vowel tokens keep their text as is.
                    merged[^1] = new MeetingToken(prev.Text + (PunctuationOnly(next.Text) ? next.Text.Trim() : next.Text),
                        prev.StartSec, System.Math.Max(prev.EndSec, next.EndSec));
                    continue;
                }
                merged.Add(next);
            }
            // The segment is replaced only when something merged, so untouched segments keep their
            // own token list.
            if (merged.Count != tokens.Count) segments[i] = segments[i] with { Tokens = merged };
        }
        return segments;
    }
}
