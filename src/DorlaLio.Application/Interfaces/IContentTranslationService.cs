namespace DorlaLio.Application.Interfaces;

/// <summary>
/// Translates authored content on the backend so that EN and EL rows always
/// carry their own translation in the database.
///
/// The implementation calls an external machine-translation API
/// (Azure AI Translator) when configured and otherwise falls back to a
/// no-op that simply echoes the input — callers do not need to distinguish
/// between the two.
///
/// Notes for implementers &amp; callers:
///   • The service is direction-agnostic: it always translates *toward*
///     English. Callers decide what's already English and skip those paths
///     (use <see cref="ShouldTranslate"/>).
///   • Implementations MUST NOT throw for empty / whitespace input — they
///     should return the input unchanged so callers can pipe untouched
///     strings straight through.
///   • Translation is best-effort: any provider failure must be logged and
///     swallowed, returning the original text.
/// </summary>
public interface IContentTranslationService
{
    /// <summary>
    /// Returns an English version of <paramref name="text"/>. Returns the
    /// input unchanged when the service is in no-op mode, the input is null
    /// or whitespace, the input is already detectably English, or any
    /// transient failure occurs.
    /// </summary>
    Task<string> TranslateToEnglishAsync(
        string text,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Quick filter used by callers to avoid even attempting to translate
    /// inputs that obviously don't need it (null / whitespace / pure numbers
    /// / pure punctuation). Returning true does NOT guarantee a translation
    /// will run — that decision is the implementation's, taking the
    /// detected source language into account.
    /// </summary>
    bool ShouldTranslate(string? text);
}
