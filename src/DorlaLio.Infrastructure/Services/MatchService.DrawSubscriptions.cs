/*
 * Ensures that each player profile drawn into a tournament event has a subscription for the
 * event's category. It creates missing subscriptions and fills empty fields on existing ones.
 * EnsureDrawSubscriptionsAsync loads the event and uses EventDisplayName to find a matching age
 * category. It then maps profiles to users, loads their tracked subscriptions and the tournament
 * fee, and checks requested partners. Finally it adds or patches subscriptions and saves once at
 * the end.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    public async Task EnsureDrawSubscriptionsAsync(
        Guid tournamentId,
        Guid? eventId,
        List<Guid> profileIds,
        IReadOnlyDictionary<Guid, Guid>? partners = null)
    {
        // Without an event or any profiles, it returns before any query or save.
        if (!eventId.HasValue || profileIds.Count == 0) return;

        var ev = await _db.TournamentEvents
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (ev == null) return;

        var category = (ev.Name ?? string.Empty).Trim();
        // The trimmed event name is the category key, so a blank name leaves nothing to subscribe
        // to.
        if (string.IsNullOrWhiteSpace(category)) return;

        var ageRows = await _db.TournamentAgeCategories
            .AsNoTracking()
            .Where(c => c.TournamentId == tournamentId)
            .Select(c => new { c.Id, c.Name, c.NameEn })
            .ToListAsync();
        // Takes the first age category whose Name or NameEn matches the event under NamesMatch and
        // whose trimmed text also equals the category ignoring case, otherwise null.
        var ageCategoryId = ageRows
            .FirstOrDefault(c => EventDisplayName(category, c.Name, c.NameEn) is { } en
                && en.Equals(category, StringComparison.OrdinalIgnoreCase))
            ?.Id;

        var profiles = await _db.PlayerProfiles
            .AsNoTracking()
            .Where(p => profileIds.Contains(p.Id))
            .Select(p => new { p.Id, p.UserId })
            .ToListAsync();
        if (profiles.Count == 0) return;

        var userIds = profiles.Select(p => p.UserId).Distinct().ToList();
        // These subscriptions are tracked, so edits made to them in the loop are written by the
        // final save.
        var subs = await _db.TournamentSubscriptions
            .Where(s => s.TournamentId == tournamentId && userIds.Contains(s.UserId))
            .ToListAsync();

        var unitFee = await _db.Tournaments
            .AsNoTracking()
            .Where(t => t.Id == tournamentId)
            .Select(t => t.RegistrationFee)
            .FirstOrDefaultAsync();

        // A requested partner is kept only if a profile with that id exists; Guid.Empty means no
        // partner.
        var wantedPartners = partners?.Values.Where(id => id != Guid.Empty).Distinct().ToList()
                              ?? new List<Guid>();
        var validPartnerIds = wantedPartners.Count == 0
            ? new HashSet<Guid>()
            : (await _db.PlayerProfiles
                .AsNoTracking()
                .Where(p => wantedPartners.Contains(p.Id))
                .Select(p => p.Id)
                .ToListAsync())
              .ToHashSet();

        var now = DateTime.UtcNow;
        foreach (var p in profiles)
        {
            Guid requested = Guid.Empty;
            // A profile missing from the map keeps requested as Guid.Empty and so gets no partner.
            partners?.TryGetValue(p.Id, out requested);
            Guid? chosen = requested != Guid.Empty && validPartnerIds.Contains(requested)
                ? requested
                : null;

            var existing = subs.FirstOrDefault(s => s.UserId == p.UserId && CompetitionCategories.NamesMatch(s.CompetitionCategory, category));
            if (existing == null)
            {
                var newSub = new TournamentSubscription
                {
                    Id = Guid.NewGuid(),
                    TournamentId = tournamentId,
                    UserId = p.UserId,
                    CompetitionCategory = category,
                    AgeCategoryId = ageCategoryId,
                    UnitFee = unitFee,
                    PartnerPlayerProfileId = chosen,
                    PaymentStatus = SubscriptionPaymentStatus.None,
                    CreatedAt = now
                };
                _db.TournamentSubscriptions.Add(newSub);
                // Two profiles of one user in the same call then reuse this subscription instead
                // of creating a second one.
                subs.Add(newSub);
            }
            else
            {
                // Existing partner and age category values are never overwritten, only filled when
                // empty.
                if (chosen.HasValue && !existing.PartnerPlayerProfileId.HasValue)
                    existing.PartnerPlayerProfileId = chosen;
                if (ageCategoryId.HasValue && !existing.AgeCategoryId.HasValue)
                    existing.AgeCategoryId = ageCategoryId;
            }
        }

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the trimmed name that matched, trying Name before NameEn.
    /// </summary>
    private static string? EventDisplayName(string category, string name, string? nameEn) =>
        CompetitionCategories.NamesMatch(name, category) ? name.Trim()
        : CompetitionCategories.NamesMatch(nameEn, category) ? nameEn!.Trim()
        : null;
}
