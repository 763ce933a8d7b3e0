namespace DorlaLio.Infrastructure.Helpers;

/// <summary>Chooses between the Arabic (default) and English text of a bilingual field.</summary>
internal static class LocalizationHelper
{
    /// <summary>
    /// The English text when <paramref name="lang"/> asks for English ("en", "en-US", ...) and an English
    /// text exists; otherwise the Arabic text.
    /// </summary>
    public static string Pick(string ar, string? en, string? lang)
        => UseEnglish(lang) && !string.IsNullOrWhiteSpace(en) ? en : ar;

    /// <summary>Whether <paramref name="lang"/> asks for English ("en", "en-US", ...).</summary>
    public static bool UseEnglish(string? lang)
        => !string.IsNullOrWhiteSpace(lang) && lang.Trim().StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>An Arabic text is present but its English field is empty or still holds Arabic.</summary>
    public static bool NeedsEnglishFill(string source, string? en)
        => !string.IsNullOrWhiteSpace(source) && (string.IsNullOrWhiteSpace(en) || ContainsArabic(en));

    /// <summary>
    /// Only the U+0600–U+06FF block is checked. An empty text gives false.
    /// </summary>
    public static bool ContainsArabic(string text)
        => text.Any(c => c >= '\u0600' && c <= '\u06FF');
}
