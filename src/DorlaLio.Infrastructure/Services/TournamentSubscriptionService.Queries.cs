/*
 * Reads tournament subscription data for two views: an admin list of every subscriber with
 * profile, category and partner details, and a list of the tournament's categories with fill
 * counts and, for a signed-in caller, whether they may join each one. Both public methods first
 * check that the tournament exists and is not an external prediction. They then load rows
 * untracked, in a few round trips through _db and _userManager, and do the filtering, matching and
 * shaping in memory. Lookups are joined through dictionaries keyed by user id, category id or
 * partner profile id. Join eligibility combines the caller's age and gender from
 * GetPlayerAgeAndGenderAsync with ResolveJoinState.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Helpers;

namespace DorlaLio.Infrastructure.Services;

public partial class TournamentSubscriptionService : ITournamentSubscriptionService
{
    /// <summary>
    /// Lists every subscription of the tournament, newest first, optionally narrowed by a name or
    /// email search, and fails with a message when the tournament is missing or is an external
    /// prediction.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<TournamentSubscriberDto>>> GetSubscribersAsync(
        Guid tournamentId,
        string? search,
        CancellationToken ct = default)
    {
        var exists = await _db.Tournaments.AsNoTracking().AnyAsync(t => t.Id == tournamentId && !t.IsExternalPrediction, ct);
        if (!exists)
            return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Fail("البطولة غير موجودة.");

        var q = _db.TournamentSubscriptions.AsNoTracking().Where(s => s.TournamentId == tournamentId);
        // المشرف يرى كل طلبات الاشتراك — الموافقة / الرفض لا يتوقفان على حالة قبول المجموعة.
        var list = await q.OrderByDescending(s => s.CreatedAt)
            .Select(s => new
            {
                s.UserId,
                s.FullName,
                s.Email,
                s.IsGuest,
                s.AgeCategoryId,
                s.CompetitionCategory,
                s.TeamName,
                s.PartnerPlayerProfileId,
                s.PartnerGuestName,
                s.PaymentReceiptUrl,
                s.UnitFee,
                s.PaymentStatus,
                s.PaymentReviewedAt,
                s.CreatedAt
            })
            .ToListAsync(ct);

        // The search runs in memory after all rows are loaded, so the newest-first order is kept.
        // It matches case-insensitively on either the full name or the email, and null values
        // count as empty.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            list = list.Where(x =>
                (x.FullName ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)
                || (x.Email ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var categories = await _db.TournamentAgeCategories.AsNoTracking()
            .Where(c => c.TournamentId == tournamentId)
            .AsNoTracking()
            .ToListAsync(ct);
        // Maps category id to name so each row can show its category name. A row whose category id
        // is not in this tournament gets a null name.
        var cats = categories.ToDictionary(c => c.Id, c => c.Name);

        var userIds = list.Select(s => s.UserId).Distinct().ToList();
        // A left join from users to profiles keeps users who have no player profile. The cast to
        // Guid? lets their profile id come back as null.
        var profiles = await (
            from u in _userManager.Users
            join profile in _db.PlayerProfiles.AsNoTracking() on u.Id equals profile.UserId into pr
            from profile in pr.DefaultIfEmpty()
            where userIds.Contains(u.Id)
            select new
            {
                UserId = u.Id,
                ProfileId = (Guid?)profile.Id,
                Country = profile.Country,
                FullNameAr = profile.FullNameAr,
                AvatarUrl = profile.AvatarUrl
            }).ToListAsync(ct);
        // Expects at most one profile row per user, because ToDictionary throws on a repeated key.
        var profileMap = profiles.ToDictionary(p => p.UserId, p => new
        {
            Id = p.ProfileId,
            p.Country,
            p.FullNameAr,
            p.AvatarUrl
        });

        // جلب ملفات الشريك الحقيقي (إذا كان اللاعب الجيو هو نفسه الشريك)
        var partnerIds = list.Where(s => s.PartnerPlayerProfileId != null).Select(s => s.PartnerPlayerProfileId!.Value).Distinct().ToList();
        // Holds partner details by profile id, and is filled only when at least one row links a
        // partner profile.
        var partnerMap = new Dictionary<Guid, (string? Name, string? AvatarUrl, bool IsGuest)>();
        if (partnerIds.Count > 0)
        {
            // The left join keeps partner profiles that have no matching user. Such a partner is
            // not marked as a guest, since the guest flag needs an email ending in the guest
            // domain.
            var pps = await (from pp in _db.PlayerProfiles.AsNoTracking()
                             join u in _userManager.Users on pp.UserId equals u.Id into us
                             from u in us.DefaultIfEmpty()
                             where partnerIds.Contains(pp.Id)
                             select new { pp.Id, pp.FullNameAr, pp.FullNameEn, pp.AvatarUrl, IsGuest = u!.Email != null && u.Email.EndsWith("@guest.welmera.local") }).ToListAsync(ct);

            foreach (var p in pps)
            {
                // The partner name prefers the Arabic name, then the English one. If both are
                // blank the name is null.
                var nm = !string.IsNullOrWhiteSpace(p.FullNameAr) ? p.FullNameAr : (!string.IsNullOrWhiteSpace(p.FullNameEn) ? p.FullNameEn : null);
                partnerMap[p.Id] = (nm, p.AvatarUrl, p.IsGuest);
            }
        }

        var dtos = list.Select(r =>
                {
                    profileMap.TryGetValue(r.UserId, out var prof);
                    // The display name tries the profile's Arabic name, then the subscription's
                    // full name, then its email, in that order.
                    var display = FirstNonEmpty(prof?.FullNameAr, r.FullName, r.Email);

                    string? catName = null;
                    if (r.AgeCategoryId is { } aid && cats.TryGetValue(aid, out var cn))
                        catName = cn;

                    string? pName = null;
                    string? pAvatar = null;
                    bool pIsGuest = false;

                    // A typed guest partner name wins over a linked partner profile. A linked id
                    // with no loaded profile leaves the partner name and avatar null and the guest
                    // flag false.
                    if (!string.IsNullOrWhiteSpace(r.PartnerGuestName))
                    {
                        pName = r.PartnerGuestName.Trim();
                        pIsGuest = true;
                    }
                    else if (r.PartnerPlayerProfileId is { } pid)
                    {
                        if (partnerMap.TryGetValue(pid, out var partner))
                        {
                            pName = partner.Name;
                            pAvatar = partner.AvatarUrl;
                            pIsGuest = partner.IsGuest;
                        }
                    }

                    // Blank text fields become null and the others are trimmed. The country is
                    // also upper-cased, so " eg " becomes "EG".
                    return new TournamentSubscriberDto
                    {
                        UserId = r.UserId,
                        PlayerProfileId = prof?.Id,
                        FullNameAr = display,
                        AvatarUrl = prof?.AvatarUrl,
                        Country = string.IsNullOrWhiteSpace(prof?.Country) ? null : prof.Country!.Trim().ToUpperInvariant(),
                        IsGuest = r.IsGuest,
                        AgeCategoryId = r.AgeCategoryId,
                        AgeCategoryName = catName,
                        CompetitionCategory = string.IsNullOrWhiteSpace(r.CompetitionCategory) ? null : r.CompetitionCategory.Trim(),
                        TeamName = string.IsNullOrWhiteSpace(r.TeamName) ? null : r.TeamName.Trim(),
                        PartnerPlayerProfileId = r.PartnerPlayerProfileId,
                        PartnerName = pName,
                        PartnerAvatarUrl = string.IsNullOrWhiteSpace(pAvatar) ? null : pAvatar.Trim(),
                        PartnerIsGuest = pIsGuest,
                        PaymentReceiptUrl = string.IsNullOrWhiteSpace(r.PaymentReceiptUrl) ? null : r.PaymentReceiptUrl.Trim(),
                        UnitFee = r.UnitFee,
                        PaymentStatus = r.PaymentStatus,
                        PaymentReviewedAt = r.PaymentReviewedAt,
                        SubscribedAt = r.CreatedAt
                    };
                })
            .ToList();
        return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Ok(dtos);
    }

    /// <summary>
    /// Returns the tournament's categories in SortOrder, then Name order, each with its subscriber
    /// count and fill percentage. When userId is given, it also says whether that user can join and
    /// why not.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<TournamentAgeCategoryDto>>> GetAgeCategoriesAsync(
        Guid tournamentId,
        string? userId,
        CancellationToken cancellationToken = default)
    {
        var exists = await _db.Tournaments.AsNoTracking()
            .AnyAsync(t => t.Id == tournamentId && !t.IsExternalPrediction);
        if (!exists)
            return ApiResponse<IEnumerable<TournamentAgeCategoryDto>>.Fail("البطولة غير موجودة.");

        var categories = await _db.TournamentAgeCategories
            .AsNoTracking()
            .Where(c => c.TournamentId == tournamentId)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();

        // نسبة الامتلاء = إجمالي المشتركين (مميزون + عاديون + إداريون) من صف الاشتراك نفسه.
        var subRows = await _db.TournamentSubscriptions
            .AsNoTracking()
            .Where(s => s.TournamentId == tournamentId)
            .Select(s => new { s.UserId, s.AgeCategoryId, s.CompetitionCategory })
            .ToListAsync();

        // For an anonymous caller, age and gender stay null and no profile lookup is made.
        int? playerAge = null;
        string? playerGender = null;
        if (!string.IsNullOrWhiteSpace(userId))
        {
            (playerAge, playerGender) = await GetPlayerAgeAndGenderAsync(userId);
        }
        var isLoggedIn = !string.IsNullOrWhiteSpace(userId);

        var dtos = categories.Select(c =>
        {
            // A subscription counts toward a category when its AgeCategoryId matches. A row with
            // no category id counts when its CompetitionCategory text matches the category's
            // Arabic or English name through NamesMatch.
            var catSubRows = subRows.Where(s =>
                s.AgeCategoryId == c.Id ||
                (s.AgeCategoryId == null &&
                 !string.IsNullOrWhiteSpace(s.CompetitionCategory) &&
                 (CompetitionCategories.NamesMatch(c.Name, s.CompetitionCategory) ||
                  CompetitionCategories.NamesMatch(c.NameEn, s.CompetitionCategory)))).ToList();
            var current = catSubRows.Count;
            bool? canJoin = null;
            string? reason = null;

            if (isLoggedIn)
            {
                // The state is worked out from this category's own subscriber user ids. JOINED and
                // OPEN allow joining, and every other state gives false. Only AGE_MISMATCH and
                // FULL carry a reason; other refusals return a null reason.
                var state = ResolveJoinState(userId!, c, catSubRows.Select(s => s.UserId), playerAge, playerGender);
                canJoin = state == "JOINED" || state == "OPEN";
                reason = state switch
                {
                    "AGE_MISMATCH" => "عذراً، عمرك غير مطابق لفئة هذه المجموعة.",
                    "FULL" => "اكتمل عدد المشتركين في هذه المجموعة.",
                    _ => null
                };
            }

            // Completeness example: with MaxPlayers 16 and 5 subscribers, 500/16 = 31.25, which
            // rounds to 31. With 20 subscribers the 125 is capped at 100, and a MaxPlayers of zero
            // or less gives 0. Decimal Math.Round rounds halves to even, so 1 of 8 (12.5) gives
            // 12.
            return new TournamentAgeCategoryDto
            {
                Id = c.Id,
                TournamentId = c.TournamentId,
                Name = c.Name,
                NameEn = c.NameEn,
                MinAge = c.MinAge,
                MaxAge = c.MaxAge,
                TargetGender = c.TargetGender,
                MaxPlayers = c.MaxPlayers,
                CurrentPlayers = current,
                // نفس الصيغة في backend/frontend/mobile: current/max × 100 مقرباً + يُقتطع عند 100%.
                Completeness = c.MaxPlayers <= 0 ? 0 : Math.Min(100, (int)Math.Round((decimal)current * 100 / c.MaxPlayers)),
                SortOrder = c.SortOrder,
                IsMatchEligible = c.IsMatchEligible,
                CanJoin = canJoin,
                CannotJoinReason = reason
            };
        }).ToList();

        return ApiResponse<IEnumerable<TournamentAgeCategoryDto>>.Ok(dtos);
    }

    /// <summary>
    /// Reads the caller's date of birth and gender from their player profile. It returns nulls for
    /// both when there is no profile, and a null age when the birth date is missing.
    /// </summary>
    private async Task<(int? PlayerAge, string? PlayerGender)> GetPlayerAgeAndGenderAsync(string userId)
    {
        var profile = await _db.PlayerProfiles
            .AsNoTracking()
            .Where(p => p.UserId == userId)
            .Select(p => new { p.DateOfBirth, p.Gender })
            .FirstOrDefaultAsync();

        if (profile == null) return (null, null);

        int? age = null;
        if (profile.DateOfBirth.HasValue)
        {
            var dob = profile.DateOfBirth.Value;
            var today = DateTime.UtcNow.Date;
            var years = today.Year - dob.Year;
            // The year difference is lowered by one when this year's birthday has not yet come.
            // For a birthday one month from now, a difference of 14 years becomes an age of 13.
            if (dob.Date > today.AddYears(-years)) years--;
            // A birth date later than today gives a negative count, so the age is left null.
            if (years >= 0) age = years;
        }

        return (age, NormalizeGender(profile.Gender));
    }
}
