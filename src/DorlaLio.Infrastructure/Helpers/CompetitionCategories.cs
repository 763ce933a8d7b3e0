/*
 * Parses, joins, normalizes and matches competition category names against five standard
 * Arabic/English pairs. NormalizeKey folds Arabic letter variants and lower-cases text, and
 * lookups and comparisons here run through it, so ArToEn keys and the switch labels must already
 * be in normalized form. Parse and Join work as a pair for '+'-joined lists. IsOffered combines
 * NamesMatch with ExpandGenerics, so a generic offering such as singles covers its gendered
 * categories.
 */
using System.Text.RegularExpressions;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// أنواع اللعب المعتمدة (فردي رجال/سيدات، زوجي رجال/سيدات، زوجي مختلط).
/// </summary>
public static class CompetitionCategories
{
    public static readonly (string Ar, string En)[] Standard =
    [
        ("فردي رجال", "Men's Singles"),
        ("فردي سيدات", "Women's Singles"),
        ("زوجي رجال", "Men's Doubles"),
        ("زوجي سيدات", "Women's Doubles"),
        ("زوجي مختلط", "Mixed Doubles"),
    ];

    /// <summary>
    /// Keys are normalized Arabic names compared ordinally, so a lookup must pass its key through
    /// NormalizeKey first. Two Standard entries that normalize to the same key would make
    /// ToDictionary throw when the class is first used.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ArToEn { get; } =
        Standard.ToDictionary(
            x => NormalizeKey(x.Ar),
            x => x.En,
            StringComparer.Ordinal);

    public static List<string> Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return [];

        // Splits on any listed separator, trims, drops blanks and keeps the first of any
        // case-insensitive duplicates in input order. For example, "فردي رجال + زوجي مختلط, فردي
        // رجال" yields two entries. Names that differ only in letter variants are not merged,
        // because NormalizeKey is not applied.
        return raw
            .Split(['+', ',', '|', '/', '،', '·', '•', '.', '·'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Uses " + ", which Parse splits on, so a joined list parses back to its trimmed, non-blank
    /// items.
    /// </summary>
    public static string Join(IEnumerable<string> names) =>
        string.Join(" + ", names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()));

    public static string? ResolveEnglish(string? arabicName)
    {
        if (string.IsNullOrWhiteSpace(arabicName))
            return null;

        if (ArToEn.TryGetValue(NormalizeKey(arabicName), out var en))
            return en;

        var aliased = arabicName.Replace('ى', 'ي').Replace('ي', 'ى');
        if (ArToEn.TryGetValue(NormalizeKey(aliased), out en))
            return en;

        return null;
    }

    public static bool NamesMatch(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        return string.Equals(NormalizeKey(a), NormalizeKey(b), StringComparison.Ordinal);
    }

    public static bool IsOffered(IEnumerable<string> offered, string entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
            return false;

        var list = offered as IReadOnlyList<string> ?? offered.ToList();
        if (list.Any(c => NamesMatch(c, entry)))
            return true;

        return ExpandGenerics(list).Any(c => NamesMatch(c, entry));
    }

    public static IEnumerable<string> ExpandGenerics(IEnumerable<string> tokens)
    {
        foreach (var token in tokens)
        {
            switch (NormalizeKey(token))
            {
                case "فردي":
                case "singles":
                    yield return "فردي رجال";
                    yield return "فردي سيدات";
                    break;
                case "زوجي":
                case "doubles":
                    yield return "زوجي رجال";
                    yield return "زوجي سيدات";
                    break;
                case "مختلط":
                case "mixed":
                case "زوجي مختلط":
                    yield return "زوجي مختلط";
                    break;
            }
        }
    }

    public static bool IsDoubles(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        Regex.IsMatch(NormalizeKey(name), @"زوجي|دبل|double|doubles|مختلط|ميكس|mix|mixed|عائلات|family", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string NormalizeKey(string name) =>
        name.Trim()
            .Replace('ى', 'ي')
            .Replace('أ', 'ا')
            .Replace('إ', 'ا')
            .Replace('آ', 'ا')
            .Replace('ة', 'ه')
            .Replace('ؤ', 'و')
            .Replace('ئ', 'ي')
            .ToLowerInvariant();
}
