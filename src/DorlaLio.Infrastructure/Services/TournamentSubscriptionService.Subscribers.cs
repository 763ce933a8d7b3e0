/*
 * Builds the subscriber list for one tournament as DTOs. It loads the tournament's subscriptions
 * joined to their users and filters them in memory by age category and guest status. It then runs
 * batch queries for the subscribers' player profiles, their registered partners' profiles and the
 * category names, and merges these into each row. Every query is no-tracking and awaited in turn
 * on the shared _db context. A user counts as a guest when their email ends with a fixed guest
 * suffix.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public partial class TournamentSubscriptionService : ITournamentSubscriptionService
{
    public async Task<ApiResponse<IEnumerable<TournamentSubscriberDto>>> GetSubscribersAsync(
        Guid tournamentId, Guid? ageCategoryId, bool includeGuests)
    {
        // A tournament flagged IsExternalPrediction gets the same failure as a missing one, so
        // such tournaments never list subscribers here.
        var tourExists = await _db.Tournaments.AsNoTracking()
            .AnyAsync(t => t.Id == tournamentId && !t.IsExternalPrediction);
        if (!tourExists)
            return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Fail("البطولة غير موجودة.");

        // جلب الاشتراكات مع بيانات المستخدم من الـ DB مباشرة (لا يعتمد على LEFT JOIN لـ PlayerProfiles)
        var subQuery = _db.TournamentSubscriptions.AsNoTracking();
        var userQuery = _db.Users.AsNoTracking();

        // This is an inner join, so a subscription whose UserId has no matching user row is
        // dropped. A null email gives IsGuest false.
        var query = subQuery
            .Join(userQuery,
                s => s.UserId,
                u => u.Id,
                (s, u) => new { s, u })
            .Where(x => x.s.TournamentId == tournamentId)
            .Select(x => new
            {
                x.s.UserId,
                x.s.AgeCategoryId,
                x.s.CompetitionCategory,
                x.s.TeamName,
                x.s.PartnerPlayerProfileId,
                x.s.PartnerGuestName,
                x.s.PaymentReceiptUrl,
                x.s.UnitFee,
                x.s.PaymentStatus,
                x.s.PaymentReviewedAt,
                FullName = x.u.FullName,
                Email    = x.u.Email,
                x.s.CreatedAt,
                IsGuest  = x.u.Email != null && x.u.Email.EndsWith("@guest.welmera.local"),
            });

        string? filterName = null;
        string? filterNameEn = null;

        if (ageCategoryId.HasValue)
        {
            var filterId = ageCategoryId.Value;
            var cat = await _db.TournamentAgeCategories.AsNoTracking()
                .Where(c => c.Id == filterId && c.TournamentId == tournamentId)
                .Select(c => new { c.Name, c.NameEn }).FirstOrDefaultAsync();
            filterName = cat?.Name; filterNameEn = cat?.NameEn;
        }

        // Rows come back ordered by CreatedAt, and the in-memory Where filters below keep that
        // order. All of the tournament's subscriptions are loaded before the filters run.
        var rowList = await query
            .OrderBy(x => x.CreatedAt)
            .ToListAsync();

        // When a category filter is given, subscriptions with a null AgeCategoryId are excluded as
        // well.
        if (ageCategoryId.HasValue)
            rowList = rowList.Where(r => r.AgeCategoryId == ageCategoryId.Value).ToList();
        if (!includeGuests)
            rowList = rowList.Where(r => !r.IsGuest).ToList();

        // بروفايلات المشتركين (لعرض الاسم والصورة الصحيحة)
        var userIds = rowList.Select(r => r.UserId).Distinct().ToList();
        var profiles = await _db.PlayerProfiles.AsNoTracking()
            .Where(p => userIds.Contains(p.UserId))
            .Select(p => new { p.Id, p.UserId, p.FullNameAr, p.AvatarUrl, p.Country })
            .ToListAsync();
        // GroupBy then First keeps one profile per user, so a user with two profile rows cannot
        // make ToDictionary throw on a duplicate key. With no ordering, which row is kept is not
        // fixed.
        var profileMap = profiles.GroupBy(p => p.UserId)
            .ToDictionary(g => g.Key, g => g.First());

        // بروفايلات الشركاء
        var partnerIds = rowList
            .Where(r => r.PartnerPlayerProfileId.HasValue)
            .Select(r => r.PartnerPlayerProfileId!.Value)
            .Distinct().ToList();

        // The map is keyed by partner PlayerProfile Id, not by user Id. It is only queried when at
        // least one row has a partner.
        var partnerMap = new Dictionary<Guid, (string Name, string? Avatar, bool IsGuest)>();
        if (partnerIds.Count > 0)
        {
            // شركاء مسجّلون: PlayerProfiles
            var regPartners = await _db.PlayerProfiles.AsNoTracking()
                .Join(_db.Users.AsNoTracking(),
                    p => p.UserId, u => u.Id,
                    (p, u) => new { p, u })
                .Where(x => partnerIds.Contains(x.p.Id))
                .Select(x => new
                {
                    x.p.Id,
                    x.p.FullNameAr, x.p.FullNameEn, x.p.AvatarUrl,
                    IsGuest = x.u.Email != null && x.u.Email.EndsWith("@guest.welmera.local"),
                })
                .ToListAsync();
            // The stored name comes from FirstNonEmpty, given the Arabic name first and the
            // English name second.
            foreach (var p in regPartners)
                partnerMap[p.Id] = (
                    FirstNonEmpty(p.FullNameAr, p.FullNameEn),
                    p.AvatarUrl,
                    p.IsGuest
                );
        }

        // جلب أسماء الفئات
        var catIds = rowList.Where(r => r.AgeCategoryId.HasValue)
            .Select(r => r.AgeCategoryId!.Value).Distinct().ToList();
        // Only categories referenced by the remaining rows are fetched, so the dictionary stays
        // empty if no row has a category.
        var cats = await _db.TournamentAgeCategories.AsNoTracking()
            .Where(c => catIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Ok(
            rowList.Select(r => {
            bool isGuest = r.IsGuest;
            // The name starts from the user's FullName, or an empty string if that is null. A
            // non-blank Arabic profile name replaces it. For example, user "Sam" with profile name
            // "سام" shows "سام", while a blank profile name keeps "Sam".
            string fullName = r.FullName ?? string.Empty;
            string? avatar = null;

            // للاعبين غير المسجلين: الاسم موجود مباشرة في u.FullName
            // الصورة من PlayerProfiles (إن وجدت)
            if (profileMap.TryGetValue(r.UserId, out var prof))
            {
                // أولوية للاسم من البروفايل إن كان موجوداً
                if (!string.IsNullOrWhiteSpace(prof.FullNameAr))
                    fullName = prof.FullNameAr!;
                // The avatar comes only from the profile, so a user without a profile gets a null
                // avatar.
                avatar = prof.AvatarUrl;
            }

            string? partnerName = null;
            string? partnerAvatar = null;
            bool?   partnerIsGuest = null;
            // A non-blank guest partner name wins over PartnerPlayerProfileId and marks the
            // partner as a guest. If the profile id is not in partnerMap, the partner name, avatar
            // and guest flag stay null, but the id is still returned.
            if (!string.IsNullOrWhiteSpace(r.PartnerGuestName))
            {
                partnerName    = r.PartnerGuestName.Trim();
                partnerIsGuest = true;
            }
            else if (r.PartnerPlayerProfileId is Guid pid)
            {
                if (partnerMap.TryGetValue(pid, out var pp))
                {
                    partnerName    = pp.Name;
                    partnerAvatar  = pp.Avatar;
                    partnerIsGuest = pp.IsGuest;
                }
            }

            // In this listing, DrawType, TournamentTeamPlayingIn and PaymentReviewerName are
            // always null and IsEliminated is always false. Country and PlayerProfileId are null
            // when the user has no profile.
            return new TournamentSubscriberDto(
                PlayerProfileId:      prof?.Id,
                UserId:               r.UserId,
                FullNameAr:           fullName,
                AvatarUrl:            avatar,
                Country:              prof?.Country,
                AgeCategoryId:        r.AgeCategoryId,
                AgeCategoryName:      r.AgeCategoryId is Guid catId ? cats.GetValueOrDefault(catId) : null,
                DrawType:             null,
                CompetitionCategory:  r.CompetitionCategory,
                TeamName:             r.TeamName,
                PartnerPlayerProfileId: r.PartnerPlayerProfileId,
                PartnerName:          partnerName,
                PartnerAvatarUrl:     partnerAvatar,
                PartnerIsGuest:       partnerIsGuest,
                TournamentTeamPlayingIn: null,
                PaymentReceiptUrl:    r.PaymentReceiptUrl,
                UnitFee:              r.UnitFee,
                PaymentStatus:        r.PaymentStatus,
                PaymentReviewedAt:    r.PaymentReviewedAt,
                PaymentReviewerName:  null,
                SubscribedAt:         r.CreatedAt,
                IsEliminated:         false,
                IsGuest:              isGuest);
        }).ToList());
    }
}
