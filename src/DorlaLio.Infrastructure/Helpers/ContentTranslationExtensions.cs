/*
 * Fills the English counterparts of Arabic text on news articles, news categories, tournaments and
 * courts by calling IContentTranslationService.TranslateToEnglishAsync and writing the results
 * back onto the passed entities. The news and court translators overwrite their main English
 * fields every time. The tournament translators change a field only when
 * LocalizationHelper.NeedsEnglishFill reports a gap. Tournament extras are kept as a JSON string,
 * so they are deserialized, patched in place and serialized back only when something changed.
 * NeedsTournamentTranslation tests the same conditions as the tournament translators, so a caller
 * can check for work without any translator call.
 */
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// Fills English fields from Arabic when missing.
/// </summary>
public static class ContentTranslationExtensions
{
    /// <summary>
    /// Title is translated on every call and replaces any existing TitleEn. Summary and Content are
    /// translated only when non-blank; otherwise SummaryEn and ContentEn keep whatever they held.
    /// The three awaits run one after another.
    /// </summary>
    public static async Task TranslateNewsArticleAsync(this IContentTranslationService translator, NewsArticle article)
    {
        article.TitleEn = await translator.TranslateToEnglishAsync(article.Title);
        if (!string.IsNullOrWhiteSpace(article.Summary))
            article.SummaryEn = await translator.TranslateToEnglishAsync(article.Summary);
        if (!string.IsNullOrWhiteSpace(article.Content))
            article.ContentEn = await translator.TranslateToEnglishAsync(article.Content);
    }

    /// <summary>
    /// Name is always translated and replaces NameEn, while a blank Description leaves
    /// DescriptionEn as it was.
    /// </summary>
    public static async Task TranslateNewsCategoryAsync(this IContentTranslationService translator, NewsCategory category)
    {
        category.NameEn = await translator.TranslateToEnglishAsync(category.Name);
        if (!string.IsNullOrWhiteSpace(category.Description))
            category.DescriptionEn = await translator.TranslateToEnglishAsync(category.Description);
    }

    /// <summary>
    /// Each of the nine top-level pairs is checked on its own, so a pair for which NeedsEnglishFill
    /// returns false is left untouched while other pairs are still filled. Translations run one at
    /// a time in field order, and the extras JSON is handled last.
    /// </summary>
    public static async Task TranslateTournamentAsync(this IContentTranslationService translator, Tournament tournament)
    {
        if (LocalizationHelper.NeedsEnglishFill(tournament.Name, tournament.NameEn))
            tournament.NameEn = await translator.TranslateToEnglishAsync(tournament.Name);
        if (LocalizationHelper.NeedsEnglishFill(tournament.Description, tournament.DescriptionEn))
            tournament.DescriptionEn = await translator.TranslateToEnglishAsync(tournament.Description);
        if (LocalizationHelper.NeedsEnglishFill(tournament.Location, tournament.LocationEn))
            tournament.LocationEn = await translator.TranslateToEnglishAsync(tournament.Location);
        if (LocalizationHelper.NeedsEnglishFill(tournament.TournamentType, tournament.TournamentTypeEn))
            tournament.TournamentTypeEn = await translator.TranslateToEnglishAsync(tournament.TournamentType);
        if (LocalizationHelper.NeedsEnglishFill(tournament.Category, tournament.CategoryEn))
            tournament.CategoryEn = await translator.TranslateToEnglishAsync(tournament.Category);
        if (LocalizationHelper.NeedsEnglishFill(tournament.Prizes, tournament.PrizesEn))
            tournament.PrizesEn = await translator.TranslateToEnglishAsync(tournament.Prizes);
        if (LocalizationHelper.NeedsEnglishFill(tournament.PredictionPrizes, tournament.PredictionPrizesEn))
            tournament.PredictionPrizesEn = await translator.TranslateToEnglishAsync(tournament.PredictionPrizes);
        if (LocalizationHelper.NeedsEnglishFill(tournament.FormatRules, tournament.FormatRulesEn))
            tournament.FormatRulesEn = await translator.TranslateToEnglishAsync(tournament.FormatRules);
        if (LocalizationHelper.NeedsEnglishFill(tournament.RegistrationInfo, tournament.RegistrationInfoEn))
            tournament.RegistrationInfoEn = await translator.TranslateToEnglishAsync(tournament.RegistrationInfo);

        // Extras are processed even when no field above needed work, because they are stored
        // separately in ExtrasJson.
        await TranslateTournamentExtrasAsync(translator, tournament);
    }

    /// <summary>
    /// Works on a deserialized copy of ExtrasJson. Nothing is written back to the tournament unless
    /// at least one field was set, so a tournament with nothing to fill keeps its stored JSON text
    /// unchanged.
    /// </summary>
    public static async Task TranslateTournamentExtrasAsync(this IContentTranslationService translator, Tournament tournament)
    {
        var extras = TournamentExtrasHelper.Deserialize(tournament.ExtrasJson);
        // When TournamentExtrasHelper.Deserialize yields null, the method ends without touching
        // ExtrasJson.
        if (extras is null)
            return;

        // Every branch that writes a field sets this flag, including branches that only clear an
        // English value. The flag alone decides whether the extras are re-serialized at the end.
        var changed = false;

        // Nullable Arabic values are passed to NeedsEnglishFill as empty strings. When the Arabic
        // side is blank, the English side is set to null and the translator is not called, so a
        // blank source never reaches it.
        if (LocalizationHelper.NeedsEnglishFill(extras.WhatsAppMessageAr ?? "", extras.WhatsAppMessageEn))
        {
            extras.WhatsAppMessageEn = string.IsNullOrWhiteSpace(extras.WhatsAppMessageAr)
                ? null
                : await translator.TranslateToEnglishAsync(extras.WhatsAppMessageAr);
            changed = true;
        }

        if (LocalizationHelper.NeedsEnglishFill(extras.DirectorNameAr ?? "", extras.DirectorNameEn))
        {
            extras.DirectorNameEn = string.IsNullOrWhiteSpace(extras.DirectorNameAr)
                ? null
                : await translator.TranslateToEnglishAsync(extras.DirectorNameAr);
            changed = true;
        }

        foreach (var group in extras.CategoryGroups)
        {
            if (LocalizationHelper.NeedsEnglishFill(group.TitleAr, group.TitleEn))
            {
                // Non-nullable fields such as group titles are reset to an empty string rather
                // than null when their Arabic source is blank.
                group.TitleEn = string.IsNullOrWhiteSpace(group.TitleAr)
                    ? ""
                    : await translator.TranslateToEnglishAsync(group.TitleAr);
                changed = true;
            }

            // Ages are handled as a whole list. AgesEn is rebuilt when there is at least one
            // Arabic age and the English list is either empty or has any entry that still contains
            // Arabic text. Example: two AgesAr entries with an empty AgesEn give two translator
            // calls.
            if (group.AgesAr.Count > 0 && (group.AgesEn.Count == 0 || group.AgesEn.Any(LocalizationHelper.ContainsArabic)))
            {
                // Replacing the list instead of appending keeps AgesEn in the same order as
                // AgesAr, with one translated entry per Arabic entry.
                group.AgesEn = [];
                foreach (var age in group.AgesAr)
                    group.AgesEn.Add(await translator.TranslateToEnglishAsync(age));
                changed = true;
            }
        }

        // A FAQ's question and answer are checked separately, so a missing answer is filled even
        // when the question is already in English.
        foreach (var faq in extras.Faq)
        {
            if (LocalizationHelper.NeedsEnglishFill(faq.QuestionAr, faq.QuestionEn))
            {
                faq.QuestionEn = string.IsNullOrWhiteSpace(faq.QuestionAr)
                    ? ""
                    : await translator.TranslateToEnglishAsync(faq.QuestionAr);
                changed = true;
            }

            if (LocalizationHelper.NeedsEnglishFill(faq.AnswerAr, faq.AnswerEn))
            {
                faq.AnswerEn = string.IsNullOrWhiteSpace(faq.AnswerAr)
                    ? ""
                    : await translator.TranslateToEnglishAsync(faq.AnswerAr);
                changed = true;
            }
        }

        // Hotels mix a required field (NameAr, reset to an empty string) with optional ones
        // (SubtitleAr and NotesAr, reset to null). Each room label is then checked in turn.
        foreach (var hotel in extras.Hotels)
        {
            if (LocalizationHelper.NeedsEnglishFill(hotel.NameAr, hotel.NameEn))
            {
                hotel.NameEn = string.IsNullOrWhiteSpace(hotel.NameAr)
                    ? ""
                    : await translator.TranslateToEnglishAsync(hotel.NameAr);
                changed = true;
            }

            if (LocalizationHelper.NeedsEnglishFill(hotel.SubtitleAr ?? "", hotel.SubtitleEn))
            {
                hotel.SubtitleEn = string.IsNullOrWhiteSpace(hotel.SubtitleAr)
                    ? null
                    : await translator.TranslateToEnglishAsync(hotel.SubtitleAr);
                changed = true;
            }

            if (LocalizationHelper.NeedsEnglishFill(hotel.NotesAr ?? "", hotel.NotesEn))
            {
                hotel.NotesEn = string.IsNullOrWhiteSpace(hotel.NotesAr)
                    ? null
                    : await translator.TranslateToEnglishAsync(hotel.NotesAr);
                changed = true;
            }

            foreach (var room in hotel.Rooms)
            {
                if (LocalizationHelper.NeedsEnglishFill(room.LabelAr, room.LabelEn))
                {
                    room.LabelEn = string.IsNullOrWhiteSpace(room.LabelAr)
                        ? ""
                        : await translator.TranslateToEnglishAsync(room.LabelAr);
                    changed = true;
                }
            }
        }

        foreach (var step in extras.Steps)
        {
            if (LocalizationHelper.NeedsEnglishFill(step.TitleAr, step.TitleEn))
            {
                step.TitleEn = string.IsNullOrWhiteSpace(step.TitleAr)
                    ? ""
                    : await translator.TranslateToEnglishAsync(step.TitleAr);
                changed = true;
            }

            if (LocalizationHelper.NeedsEnglishFill(step.BodyAr, step.BodyEn))
            {
                step.BodyEn = string.IsNullOrWhiteSpace(step.BodyAr)
                    ? ""
                    : await translator.TranslateToEnglishAsync(step.BodyAr);
                changed = true;
            }
        }

        // Re-serializing only on change avoids rewriting ExtrasJson when there was nothing to
        // fill.
        if (changed)
            tournament.ExtrasJson = TournamentExtrasHelper.Serialize(extras);
    }

    /// <summary>
    /// Name and Location are always retranslated and replace any existing English. Features is
    /// translated only when it is non-blank and NeedsEnglishFill reports a gap; otherwise
    /// FeaturesEn is left as it was.
    /// </summary>
    public static async Task TranslateCourtAsync(this IContentTranslationService translator, Court court)
    {
        court.NameEn = await translator.TranslateToEnglishAsync(court.Name);
        court.LocationEn = await translator.TranslateToEnglishAsync(court.Location);
        if (!string.IsNullOrWhiteSpace(court.Features) && LocalizationHelper.NeedsEnglishFill(court.Features, court.FeaturesEn))
            court.FeaturesEn = await translator.TranslateToEnglishAsync(court.Features);
    }

    /// <summary>
    /// Looks only at the title pair. Gaps in Summary or Content do not make this true, even though
    /// TranslateNewsArticleAsync would fill them.
    /// </summary>
    public static bool NeedsNewsTranslation(this NewsArticle article)
        => LocalizationHelper.NeedsEnglishFill(article.Title, article.TitleEn);

    /// <summary>
    /// Tests the same nine pairs as TranslateTournamentAsync, then the extras. Because the checks
    /// short-circuit, the JSON is deserialized only when every top-level pair is already filled.
    /// </summary>
    public static bool NeedsTournamentTranslation(this Tournament tournament)
        => LocalizationHelper.NeedsEnglishFill(tournament.Name, tournament.NameEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.Description, tournament.DescriptionEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.Location, tournament.LocationEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.TournamentType, tournament.TournamentTypeEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.Category, tournament.CategoryEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.Prizes, tournament.PrizesEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.PredictionPrizes, tournament.PredictionPrizesEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.FormatRules, tournament.FormatRulesEn)
           || LocalizationHelper.NeedsEnglishFill(tournament.RegistrationInfo, tournament.RegistrationInfoEn)
           || NeedsExtrasTranslation(tournament.ExtrasJson);

    /// <summary>
    /// Uses the same conditions as TranslateTournamentExtrasAsync and returns at the first field
    /// that method would write, so true means at least one value would be set. Null extras report
    /// false.
    /// </summary>
    private static bool NeedsExtrasTranslation(string? extrasJson)
    {
        var extras = TournamentExtrasHelper.Deserialize(extrasJson);
        if (extras is null)
            return false;

        if (LocalizationHelper.NeedsEnglishFill(extras.WhatsAppMessageAr ?? "", extras.WhatsAppMessageEn)) return true;
        if (LocalizationHelper.NeedsEnglishFill(extras.DirectorNameAr ?? "", extras.DirectorNameEn)) return true;

        foreach (var group in extras.CategoryGroups)
        {
            if (LocalizationHelper.NeedsEnglishFill(group.TitleAr, group.TitleEn)) return true;
            // Applies the same age-list rule as the translator: a non-empty AgesAr together with
            // an empty AgesEn or any Arabic text in AgesEn.
            if (group.AgesAr.Count > 0 && (group.AgesEn.Count == 0 || group.AgesEn.Any(LocalizationHelper.ContainsArabic)))
                return true;
        }

        foreach (var faq in extras.Faq)
        {
            if (LocalizationHelper.NeedsEnglishFill(faq.QuestionAr, faq.QuestionEn)) return true;
            if (LocalizationHelper.NeedsEnglishFill(faq.AnswerAr, faq.AnswerEn)) return true;
        }

        foreach (var hotel in extras.Hotels)
        {
            if (LocalizationHelper.NeedsEnglishFill(hotel.NameAr, hotel.NameEn)) return true;
            if (LocalizationHelper.NeedsEnglishFill(hotel.SubtitleAr ?? "", hotel.SubtitleEn)) return true;
            if (LocalizationHelper.NeedsEnglishFill(hotel.NotesAr ?? "", hotel.NotesEn)) return true;
            foreach (var room in hotel.Rooms)
            {
                if (LocalizationHelper.NeedsEnglishFill(room.LabelAr, room.LabelEn)) return true;
            }
        }

        foreach (var step in extras.Steps)
        {
            if (LocalizationHelper.NeedsEnglishFill(step.TitleAr, step.TitleEn)) return true;
            if (LocalizationHelper.NeedsEnglishFill(step.BodyAr, step.BodyEn)) return true;
        }

        return false;
    }

    /// <summary>
    /// Only the name pair is checked, although TranslateCourtAsync also rewrites Location and may
    /// fill Features.
    /// </summary>
    public static bool NeedsCourtTranslation(this Court court)
        => LocalizationHelper.NeedsEnglishFill(court.Name, court.NameEn);
}
