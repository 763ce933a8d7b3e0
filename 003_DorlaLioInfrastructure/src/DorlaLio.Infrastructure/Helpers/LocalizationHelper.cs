namespace DorlaLio.Infrastructure.Helpers;

/// <summary>Chooses between the Arabic (default) and English text of a bilingual field.</summary>
internal static class LocalizationHelper
{
    /// <summary>
    /// The English text when <paramref name="lang"/> asks for English ("en", "en-US", ...) and an English
    /// text exists; otherwise the Arabic text.
    /// </summary>
    public static string Pick(string ar, string? en, string? lang)
    {
        var wantsEnglish = !string.IsNullOrWhiteSpace(lang)
            && lang.Trim().StartsWith("en", StringComparison.OrdinalIgnoreCase);
        return wantsEnglish && !string.IsNullOrWhiteSpace(en) ? en : ar;
    }
}
