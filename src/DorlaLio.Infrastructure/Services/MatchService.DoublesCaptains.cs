/*
 * Fills in partner details on doubles match rows from the tournament's subscriptions that name a
 * partner. Event names decide which events count as doubles. Four no-tracking queries load the
 * events, the partnered subscriptions, the subscribers' profiles and the partner profiles. The
 * player DTOs of each doubles match are then edited in place. Each stage returns early when it
 * yields nothing, so later queries are skipped.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Helpers;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    private async Task ApplyCaptainsForUnpairedDoublesPlayersAsync(Guid tournamentId, List<MatchDto> dtos)
    {
        var eventIds = dtos
            .Where(d => d.EventId.HasValue)
            .Select(d => d.EventId!.Value)
            .Distinct()
            .ToList();
        if (eventIds.Count == 0)
            return;

        var doublesEvents = await _db.TournamentEvents.AsNoTracking()
            .Where(e => eventIds.Contains(e.Id))
            .Select(e => new { e.Id, e.Name, e.NameEn })
            .ToListAsync();
        // An event counts as doubles when CompetitionCategories.IsDoubles accepts either its Name
        // or its NameEn.
        var doublesIds = doublesEvents
            .Where(e => CompetitionCategories.IsDoubles(e.Name) || CompetitionCategories.IsDoubles(e.NameEn))
            .Select(e => e.Id)
            .ToHashSet();
        if (doublesIds.Count == 0)
            return;

        // Only subscriptions with a partner profile id or a guest name are kept, so users without
        // a partner are never changed below.
        var subscriptions = await _db.TournamentSubscriptions.AsNoTracking()
            .Where(s => s.TournamentId == tournamentId && (s.PartnerPlayerProfileId != null || s.PartnerGuestName != null))
            .Select(s => new { s.UserId, s.CompetitionCategory, s.PartnerPlayerProfileId, s.PartnerGuestName })
            .ToListAsync();
        if (subscriptions.Count == 0)
            return;

        var captainUsers = subscriptions.Select(s => s.UserId).Distinct().ToList();
        var captainProfileRows = await _db.PlayerProfiles.AsNoTracking()
            .Where(p => captainUsers.Contains(p.UserId))
            .Select(p => new
            {
                p.Id,
                p.UserId,
                p.FullNameAr,
                p.FullNameEn,
                p.AvatarUrl
            })
            .ToListAsync();
        // A user with several profile rows maps to the first one returned, which keeps
        // ToDictionary from throwing on duplicate keys.
        var captainByUser = captainProfileRows
            .GroupBy(p => p.UserId)
            .ToDictionary(g => g.Key, g => g.First());

        var partnerIds = subscriptions
            .Where(s => s.PartnerPlayerProfileId.HasValue)
            .Select(s => s.PartnerPlayerProfileId!.Value)
            .Distinct()
            .ToList();
        var partnerProfiles = await _db.PlayerProfiles.AsNoTracking()
            .Where(p => partnerIds.Contains(p.Id))
            .Select(p => new { p.Id, p.FullNameAr, p.FullNameEn, p.AvatarUrl })
            .ToDictionaryAsync(p => p.Id);

        foreach (var match in dtos.Where(d => d.EventId.HasValue && doublesIds.Contains(d.EventId!.Value)))
        {
            // First cannot fail, because doublesIds was built from doublesEvents.
            var ev = doublesEvents.First(e => e.Id == match.EventId!.Value);
            foreach (var player in match.Players)
            {
                var userSubscriptions = subscriptions
                    .Where(s => s.UserId == player.UserId)
                    .ToList();
                // An exact match between the category and either event name wins. Otherwise any
                // doubles subscription of the same user is used.
                var sub = userSubscriptions
                    .FirstOrDefault(s => s.CompetitionCategory == ev.Name || s.CompetitionCategory == ev.NameEn)
                    ?? userSubscriptions.FirstOrDefault(s => CompetitionCategories.IsDoubles(s.CompetitionCategory));
                if (sub == null || !captainByUser.TryGetValue(sub.UserId, out var captain))
                    continue;

                string? partnerName = null;
                string? partnerAvatar = null;
                // A found partner profile takes precedence. If the id is set but no profile was
                // loaded, a non-blank guest name is used instead.
                if (sub.PartnerPlayerProfileId.HasValue &&
                    partnerProfiles.TryGetValue(sub.PartnerPlayerProfileId.Value, out var partner))
                {
                    partnerName = FirstName(partner.FullNameAr, partner.FullNameEn);
                    partnerAvatar = partner.AvatarUrl;
                }
                else if (!string.IsNullOrWhiteSpace(sub.PartnerGuestName))
                {
                    partnerName = sub.PartnerGuestName.Trim();
                }

                if (string.IsNullOrWhiteSpace(partnerName))
                    continue;

                // When this row's profile differs from the user's chosen profile, the row is
                // paired with that profile rather than with the registered partner.
                var isCaptainRow = captain.Id == player.PlayerProfileId;
                var captainName = isCaptainRow
                    ? FirstName(captain.FullNameAr, captain.FullNameEn)
                    : player.PlayerName;
                var otherName = isCaptainRow ? partnerName : FirstName(captain.FullNameAr, captain.FullNameEn);
                player.PartnerPlayerProfileId = isCaptainRow ? sub.PartnerPlayerProfileId : captain.Id;
                player.PartnerName = otherName;
                player.PartnerAvatarUrl = isCaptainRow ? partnerAvatar : captain.AvatarUrl;
                // For example, "Sara" and "Lina" become "Sara / Lina". The ordinal, case-sensitive
                // check leaves a name that already contains the partner's name unchanged.
                if (!captainName.Contains(otherName, StringComparison.Ordinal))
                {
                    player.PlayerName = $"{captainName} / {otherName}";
                }
            }
        }
    }
}
