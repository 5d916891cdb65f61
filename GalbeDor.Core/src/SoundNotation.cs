using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalbeDor;

/// <summary>SoundNotation renders authored pronunciation tokens of the form [[ipa:X]]. With key 'tr' a token prints its IPA followed by a simplified Turkish respelling; with key 'ipa' tokens print as /.../. The renderer is pure text substitution and skips vowel length on purpose: length collapses into the vowel letter (/iː/ and /ɪ/ both print i).</summary>
public static partial class SoundNotation
{
    /// <summary>
    /// The same literal also sits in Keys. Changing it here alone makes KeyFor reject it as a
    /// SoundKey. KeyFor also compares Language against it.
    /// </summary>
    public const string TurkishKey = "tr";
    public const string IpaKey = "ipa";

    /// <summary>The two notation keys: the profile setting accepts only these.</summary>
    public static readonly string[] Keys = ["tr", "ipa"];

    // The mapping, with multi-character symbols before single ones (the first match wins). Diphthongs keep both elements; ŋ prints ng, or n before k or g.
    private static readonly (string Ipa, string Tr)[] Symbols =
    [
        ("eɪ", "ey"), ("aɪ", "ay"), ("ɔɪ", "oy"), ("aʊ", "av"), ("əʊ", "ou"),
        ("ɪə", "iı"), ("eə", "eı"), ("ʊə", "uı"), ("iː", "i"), ("uː", "u"),
        ("ɑː", "a"), ("ɔː", "o"), ("ɜː", "ö"), ("tʃ", "ç"), ("dʒ", "c"), ("ɪ", "i"),
        ("i", "i"), ("e", "e"), ("æ", "e"), ("ʌ", "a"), ("ɒ", "o"), ("ʊ", "u"),
        ("u", "u"), ("ə", "ı"), ("p", "p"), ("b", "b"), ("t", "t"), ("d", "d"),
        ("k", "k"), ("g", "g"), ("ɡ", "g"), ("f", "f"), ("v", "v"), ("θ", "t"),
        ("ð", "d"), ("s", "s"), ("z", "z"), ("ʃ", "ş"), ("ʒ", "j"), ("h", "h"),
        ("m", "m"), ("n", "n"), ("ŋ", "ng"), ("l", "l"), ("r", "r"), ("j", "y"),
        ("w", "v"),
    ];

    // Stress marks, syllable dot and word space: never read as sounds. A space is kept when respelling; the other marks are dropped.
    private static readonly string[] Marks = ["ˈ", "ˌ", ".", " "];

    /// <summary>The pronunciation guide: each IPA sound, its Turkish respelling, an example word with its token, and an optional note.</summary>
    public static readonly (string Sound, string Tr, string Example, string? Note)[] Guide =
    [
        ("iː", "i", "see [[ipa:siː]]", "Long: hold the i a little longer."),
        ("ɪ", "i", "ship [[ipa:ʃɪp]]", "Short and relaxed, between Turkish i and ı."),
        ("e", "e", "bed [[ipa:bed]]", null),
        ("æ", "e", "cat [[ipa:kæt]]", "Open the mouth wider than for Turkish e."),
        ("ʌ", "a", "cup [[ipa:kʌp]]", "Short and central."),
        ("ɑː", "a", "car [[ipa:kɑː]]", "Long and open."),
        ("ɒ", "o", "hot [[ipa:hɒt]]", "Short, lips slightly round."),
        ("ɔː", "o", "saw [[ipa:sɔː]]", "Long, lips round."),
        ("ʊ", "u", "book [[ipa:bʊk]]", "Short."),
        ("uː", "u", "food [[ipa:fuːd]]", "Long."),
        ("ə", "ı", "about [[ipa:əˈbaʊt]]", "The weak unstressed vowel, close to Turkish ı."),
        ("ɜː", "ö", "bird [[ipa:bɜːd]]", "Like a long Turkish ö without rounding the lips."),
        ("eɪ", "ey", "day [[ipa:deɪ]]", null),
        ("aɪ", "ay", "my [[ipa:maɪ]]", null),
        ("ɔɪ", "oy", "boy [[ipa:bɔɪ]]", null),
        ("aʊ", "av", "now [[ipa:naʊ]]", "Ends with rounded lips, not with a v."),
        ("əʊ", "ou", "go [[ipa:gəʊ]]", null),
        ("ɪə", "iı", "near [[ipa:nɪə]]", null),
        ("eə", "eı", "hair [[ipa:heə]]", null),
        ("ʊə", "uı", "pure [[ipa:pjʊə]]", null),
        ("ʃ", "ş", "she [[ipa:ʃiː]]", null),
        ("ʒ", "j", "vision [[ipa:ˈvɪʒən]]", null),
        ("tʃ", "ç", "chip [[ipa:tʃɪp]]", null),
        ("dʒ", "c", "job [[ipa:dʒɒb]]", null),
        ("j", "y", "yes [[ipa:jes]]", null),
        ("θ", "t", "think [[ipa:θɪŋk]]", "Tongue tip between the teeth, air flows out; not a hard t."),
        ("ð", "d", "this [[ipa:ðɪs]]", "Tongue tip between the teeth, with voice; not a hard d."),
        ("w", "v", "we [[ipa:wiː]]", "Round the lips; the teeth do not touch the lip as in v."),
        ("ŋ", "ng", "sing [[ipa:sɪŋ]]", "One sound at the back of the mouth; before k or g it is written n."),
        ("r", "r", "red [[ipa:red]]", "Not rolled; after a vowel in British English it is often silent."),
        ("h", "h", "he [[ipa:hiː]]", "Always breathed, even at the start of a word."),
    ];

    /// <summary>
    /// Only 1 to 60 non-bracket characters match. An empty, overlong or bracketed reference stays
    /// in the text as written, and HasUnclosedToken then reports it.
    /// </summary>
    [GeneratedRegex(@"\[\[ipa:([^\[\]]{1,60})\]\]")]
    private static partial Regex TokenPattern();

    /// <summary>Splits one IPA reference into sound symbols and marks, or null on a character the mapping does not cover or a reference with no sound at all.</summary>
    public static string[]? Parse(string? ipa)
    {
        // A null, empty or whitespace-only reference has no sound to parse.
        if (string.IsNullOrWhiteSpace(ipa)) return null;
        var parts = new List<string>();
        var i = 0;
        while (i < ipa.Length)
        {
            // At the end of the input a shorter remaining tail compares unequal, so a
            // two-character entry never matches the last character alone.
            var mark = Marks.FirstOrDefault(m => string.CompareOrdinal(ipa, i, m, 0, m.Length) == 0);
            if (mark is not null) { parts.Add(mark); i += mark.Length; continue; }
            // A miss yields the default tuple, whose Ipa is null. Because the longest entries come
            // first, "deɪ" splits as d, eɪ rather than d, e, ɪ.
            var symbol = Symbols.FirstOrDefault(s => string.CompareOrdinal(ipa, i, s.Ipa, 0, s.Ipa.Length) == 0).Ipa;
            if (symbol is null) return null;
            parts.Add(symbol);
            // Every entry is at least one character, so the loop always advances.
            i += symbol.Length;
        }
        // Marks alone, such as "ˈ.", count as no reference and give null, so Invalid lists them.
        return parts.Any(s => !Array.Exists(Marks, m => m == s)) ? parts.ToArray() : null;
    }

    /// <summary>Spells one IPA reference in simplified Turkish letters when the key is tr, else null. Spaces are kept, other marks dropped; ŋ before k or g is written n.</summary>
    public static string? Respell(string? ipa, string? key)
    {
        // The key match is ordinal and case-sensitive: "TR" or null gives null, and Render then
        // prints plain /ipa/.
        if (key != SoundNotation.TurkishKey) return null;
        var parts = Parse(ipa);
        if (parts is null) return null;
        var pieces = new StringBuilder();
        for (var k = 0; k < parts.Length; k++)
        {
            var part = parts[k];
            if (part == " ") pieces.Append(' ');
            else if (!Array.Exists(Marks, m => m == part))
            {
                // The following sound is looked up past stress marks, dots and word spaces. This
                // way "ŋ.k" still counts as ŋ before k.
                var next = parts.Skip(k + 1).FirstOrDefault(s => !Array.Exists(Marks, m => m == s));
                // First cannot miss here, because Parse built every non-mark part from Symbols.
                // Examples: "sɪŋk" gives "sink" and "sɪŋ" gives "sing".
                pieces.Append(part == "ŋ" && next is "k" or "g" or "ɡ" ? "n" : Symbols.First(s => s.Ipa == part).Tr);
            }
        }
        return pieces.ToString();
    }

    /// <summary>The profile's notation key: its SoundKey when that names a key, else tr for Turkish-language profiles and ipa for every other language.</summary>
    public static string KeyFor(ProfileSettings settings)
        => settings.SoundKey is { } key && Array.Exists(SoundNotation.Keys, k => k == key)
            ? key
            : settings.Language == SoundNotation.TurkishKey ? SoundNotation.TurkishKey : SoundNotation.IpaKey;

    /// <summary>True when the text carries an opening token with no close.</summary>
    public static bool HasUnclosedToken(string? text)
        => !string.IsNullOrEmpty(text) && TokenPattern().Replace(text, "").Contains("[[ipa:", StringComparison.Ordinal);

    /// <summary>Replaces every token in the text with its notation: tr prints "/ipa/ (TR: “respelling”)" when the token can be respelled; otherwise /ipa/.</summary>
    public static string Render(string? text, string? key)
        => string.IsNullOrEmpty(text) || !text.Contains("[[ipa:", StringComparison.Ordinal) ? text ?? ""
           : TokenPattern().Replace(text, m =>
           {
               // The matched reference is printed inside the slashes exactly as authored, stress
               // marks included.
               var ipa = m.Groups[1].Value;
               var tr = Respell(ipa, key);
               // Falls back to /ipa/ alone when the key is not tr or the reference does not parse.
               return tr is not null ? $"/{ipa}/ (TR: “{tr}”)" : $"/{ipa}/";
           });

    /// <summary>The raw references in a text, in order. A malformed or overlong reference is skipped by the pattern.</summary>
    public static IEnumerable<string> Tokens(string? text)
        => text is { Length: > 0 } ? TokenPattern().Matches(text).Select(m => m.Groups[1].Value) : [];

    /// <summary>Tokens containing a character the mapping does not cover, without duplicates.</summary>
    public static string[] Invalid(string? text) => Tokens(text).Where(t => Parse(t) is null).Distinct().ToArray();

    /// <summary>The token → respelling table for a text at the given key. Tokens that cannot be respelled are left out; duplicates collapse.</summary>
    public static Dictionary<string, string> Table(string? text, string key)
        => Tokens(text).Distinct().Select(t => (Token: t, Tr: SoundNotation.Respell(t, key))).Where(x => x.Tr is not null).ToDictionary(x => x.Token, x => x.Tr!);
}
