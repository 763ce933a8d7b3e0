/*
 * Holds the registration rules for tournaments: distinct subscriber counts, cleanup of requested
 * competition entries, doubles partner checks, age and gender eligibility, per-category fees and
 * the set of users who administer a tournament. The static helpers are pure. The instance helpers
 * read through the shared _db context with no-tracking queries, so they never stage changes.
 * Validators report problems as a returned message and return null on success rather than
 * throwing.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

/// <summary>Registration and age categories for tournaments.</summary>
public partial class TournamentSubscriptionService : ITournamentSubscriptionService
{
    /// <summary>
    /// Each tuple holds an Arabic name, an English name, optional minimum and maximum ages and a
    /// sort position. A null bound leaves that side open, so "Open" has no age limit at all.
    /// </summary>
    private static readonly (string Name, string NameEn, int? Min, int? Max, int Sort)[] DefaultCategories =
    {
        ("تحت ١٢", "Under 12", null, 12, 1),
        ("تحت ١٤", "Under 14", null, 14, 2),
        ("تحت ١٦", "Under 16", null, 16, 3),
        ("تحت ١٨", "Under 18", null, 18, 4),
        ("مفتوح", "Open", null, null, 5),
        ("فوق ٣٥", "35+", 35, null, 6),
        ("فوق ٤٠", "40+", 40, null, 7),
        ("فوق ٥٠", "50+", 50, null, 8),
    };

    /// <summary>
    /// Counts distinct user ids rather than rows, so a user subscribed to several competition
    /// categories counts once.
    /// </summary>
    private Task<int> CountAsync(Guid tournamentId) =>
        _db.TournamentSubscriptions.AsNoTracking()
           .Where(s => s.TournamentId == tournamentId)
           .Select(s => s.UserId)
           .Distinct()
           .CountAsync();

    /// <summary>
    /// Returns an empty list for a null request or no entries. Otherwise it drops blank categories
    /// and merges categories that are equal after trimming and ignoring case. Each merged group
    /// keeps only its first entry's team and partner fields.
    /// </summary>
    private static List<SubscribeCompetitionEntryRequest> NormalizeEntries(
        SubscribeToTournamentRequest request,
        List<string> tournamentCats)
    {
        var list = request?.Entries;
        if (list is { Count: > 0 })
        {
            return list
                .Where(e => !string.IsNullOrWhiteSpace(e.CompetitionCategory))
                .GroupBy(e => e.CompetitionCategory.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var first = g.First();
                    // Uses the tournament's own spelling when NamesMatch finds one, else the
                    // trimmed key as sent. For example, "doubles " and "Doubles" merge into one
                    // entry keyed "doubles".
                    var cat = tournamentCats.FirstOrDefault(c => CompetitionCategories.NamesMatch(c, g.Key))
                        ?? g.Key;
                    return new SubscribeCompetitionEntryRequest
                    {
                        CompetitionCategory = cat,
                        TeamName = first.TeamName,
                        PartnerPlayerProfileId = first.PartnerPlayerProfileId,
                        PartnerGuestName = first.PartnerGuestName,
                    };
                })
                .ToList();
        }

        return new List<SubscribeCompetitionEntryRequest>();
    }

    /// <returns>رسالة خطأ إن وُجدت، وإلا null.</returns>
    private async Task<string?> ValidatePartnerAsync(
        string userId,
        SubscribeCompetitionEntryRequest entry)
    {
        // A null category becomes empty so the checks below get a string. A category that is
        // neither doubles by IsDoubles nor the literal name needs no partner and passes.
        var category = entry.CompetitionCategory ?? "";
        if (!CompetitionCategories.IsDoubles(category) && category != "زوجي")
            return null;

        var partnerId = entry.PartnerPlayerProfileId;
        var guest = string.IsNullOrWhiteSpace(entry.PartnerGuestName)
            ? null
            : entry.PartnerGuestName.Trim();

        // Exactly one partner source is allowed. A whitespace-only guest name was turned into null
        // above, so it counts as absent.
        if (partnerId is not null && guest is not null)
            return "اختَر شريك مسجّل أو ضيف — مش الاتنين.";
        if (partnerId is null && guest is null)
            return $"فئة «{category}»: اختَر شريكك أو سجّله كضيف.";
        if (partnerId is not null)
        {
            // A registered partner must exist as a player profile and must not be the subscriber's
            // own profile.
            var partner = await _db.PlayerProfiles.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == partnerId.Value);
            if (partner is null)
                return "لاعب الشريك غير موجود.";
            if (partner.UserId == userId)
                return "مش هتقدر تختار نفسك كشريك.";
        }

        return null;
    }

    /// <summary>
    /// Both bounds are inclusive. With min 35 and no max, 35 passes and 34 fails. With no min and
    /// max 12, 12 passes and 13 fails.
    /// </summary>
    public static bool IsEligible(int age, int? minAge, int? maxAge)
    {
        if (minAge is null && maxAge is null)
            return true; // no restriction
        if (minAge is null)
            return age <= maxAge!.Value;
        return age >= minAge.Value && (maxAge is null || age <= maxAge.Value);
    }

    /// <summary>
    /// A blank category gender restricts nothing. Otherwise a missing player gender fails, and
    /// spellings are compared after normalizing, so category "m" matches player "Male".
    /// </summary>
    public static bool GenderMatches(string? categoryGender, string? playerGender)
    {
        var cat = NormalizeGender(categoryGender);
        if (cat is null)
            return true; // no restriction
        var player = NormalizeGender(playerGender);
        return player is not null && player == cat;
    }

    private static string? NormalizeGender(string? gender)
    {
        if (string.IsNullOrWhiteSpace(gender))
            return null;
        // Unknown values come back lowercased but otherwise unchanged. GenderMatches then compares
        // them literally, while ValidateGender rejects them.
        var g = gender.Trim().ToLowerInvariant();
        return g switch
        {
            "male" or "رجل" or "ذكر" or "m" => "male",
            "female" or "سيدات" or "أنثى" or "انثى" or "سيدة" or "f" => "female",
            _ => g,
        };
    }

    private static string? ValidateGender(string? gender)
    {
        var g = NormalizeGender(gender);
        if (g is null)
            return null;
        // A blank gender is accepted as meaning no gender.
        return g is "male" or "female" ? null : "الجنس يجب أن يكون male أو female أو فاضي.";
    }

    /// <summary>رسوم الفئة: من extras أو RegistrationFee للبطولة.</summary>
    private static decimal? ResolveCategoryFee(
        Tournament tournament,
        TournamentExtrasDto? extras,
        string? category)
    {
        // A category fee in extras takes priority, and when several names match, the last one
        // wins. If there is no category, no fee list or no match, the tournament's RegistrationFee
        // is used, which may itself be null.
        if (!string.IsNullOrWhiteSpace(category) && extras?.CategoryFees is { Count: > 0 })
        {
            var match = extras.CategoryFees
                .LastOrDefault(f => CompetitionCategories.NamesMatch(f.Name, category!))
                ?.Fee;
            if (match.HasValue)
                return match.Value;
        }

        return tournament.RegistrationFee is { } f ? f : null;
    }

    private static string? ValidateAges(int? min, int? max)
    {
        // Each bound is optional and must lie within 0 to 120 inclusive. Equal bounds are allowed.
        if (min is < 0 or > 120)
            return "الحد الأدنى للسن غير صالح.";
        if (max is < 0 or > 120)
            return "الحد الأقصى للسن غير صالح.";
        if (min is not null && max is not null && min > max)
            return "الحد الأدنى أكبر من الحد الأقصى.";
        return null;
    }

    /// <summary>
    /// CanJoin and CurrentPlayers come from the caller, not from the entity.
    /// </summary>
    private static TournamentAgeCategoryDto ToDto(TournamentAgeCategory c, bool eligible, int count) => new()
    {
        Id = c.Id,
        TournamentId = c.TournamentId,
        Name = c.Name,
        NameEn = c.NameEn,
        MinAge = c.MinAge,
        MaxAge = c.MaxAge,
        TargetGender = c.TargetGender,
        MaxPlayers = c.MaxPlayers,
        IsMatchEligible = c.IsMatchEligible,
        SortOrder = c.SortOrder,
        CanJoin = eligible,
        CurrentPlayers = count,
    };

    private async Task<HashSet<string>> TournamentAdminIdsAsync(Tournament tournament)
    {
        // Ordinal set, so a user who is organizer, staff and admin at once appears only once. The
        // organizer is skipped when OrganizerProfile is null or has no user id.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(tournament.OrganizerProfile?.UserId))
            ids.Add(tournament.OrganizerProfile.UserId);

        // Only approved staff assignments count.
        var staff = await _db.TournamentStaffAssignments.AsNoTracking()
            .Where(a => a.TournamentId == tournament.Id && a.IsApproved)
            .Select(a => a.UserId)
            .ToListAsync();
        foreach (var id in staff) ids.Add(id);

        // Role is stored as text and compared with the enum member's name, and inactive admins are
        // excluded.
        var systemAdmins = await _db.Users.AsNoTracking()
            .Where(u => u.Role == UserRole.Admin.ToString() && u.IsActive)
            .Select(u => u.Id)
            .ToListAsync();
        foreach (var id in systemAdmins) ids.Add(id);

        return ids;
    }

    private async Task<string> DisplayNameAsync(string userId, string? fullName, string email)
    {
        // Prefers the user's player profile Arabic name, then the given full name, then the email.
        var profileName = await _db.PlayerProfiles.AsNoTracking()
            .Where(p => p.UserId == userId)
            .Select(p => p.FullNameAr)
            .FirstOrDefaultAsync();
        return FirstNonEmpty(profileName, fullName, email);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed. If every value is blank, it returns a fixed
    /// default label.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "مشترك";

    /// <summary>True for doubles-style categories.</summary>
    public static bool IsDoublesCategory(string? text)
        => CompetitionCategories.IsDoubles(text);
}
