using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    /// <summary>
    /// Folds FROM's subscription into TO's within one tournament. Changes are tracked only.
    /// </summary>
    public async Task RemovePairUserFromTournamentAsync(Guid tournamentId, Guid fromId, Guid toId, Guid? eventId)
    {
        // An unknown event name leaves the category unset, so subscriptions in every category are
        // affected.
        string? category = null;
        // Try to find the event name if eventId is provided
        if (eventId.HasValue)
        {
            var eventName = await _db.TournamentEvents.AsNoTracking().Where(e => e.Id == eventId && e.TournamentId == tournamentId).Select(e => e.Name).FirstOrDefaultAsync();
            if (eventName != null) category = eventName;
        }
        // Get user IDs from player profiles
        var fromUser = await _db.PlayerProfiles.AsNoTracking().Where(p => p.Id == fromId).Select(p => p.UserId).FirstOrDefaultAsync();
        var toUser = await _db.PlayerProfiles.AsNoTracking().Where(p => p.Id == toId).Select(p => p.UserId).FirstOrDefaultAsync();
        // Nothing changes unless both profiles have a user.
        if (string.IsNullOrWhiteSpace(fromUser) || string.IsNullOrWhiteSpace(toUser)) return;
        // Find both subscriptions (regardless of category)
        var subs = await _db.TournamentSubscriptions.Where(s => s.TournamentId == tournamentId).ToListAsync();
        if (!string.IsNullOrWhiteSpace(category))
        {
            subs = subs.Where(s => s.CompetitionCategory == category).ToList();
        }
        // First, point every subscription partnered with FROM (other than TO's own) to TO's PlayerProfileId.
        foreach (var s in subs.Where(s => s.PartnerPlayerProfileId == fromId && s.UserId != toUser))
        {
            s.PartnerPlayerProfileId = toId; // FROM's partners now partner TO
        }

        // Then, consolidate or remove the duplicate subscription
        foreach (var sub in subs.Where(s => s.UserId == fromUser).ToList())
        {
            if (sub.UserId != toUser)
            {
                // Find the sub for toUser
                var toSub = subs.FirstOrDefault(s => s.UserId == toUser && s.CompetitionCategory == sub.CompetitionCategory);
                // TO keeps its own partner. FROM's partner is copied only when TO has none.
                if (toSub != null)
                {
                    // Optionally move partner link if still null
                    if (!toSub.PartnerPlayerProfileId.HasValue)
                        toSub.PartnerPlayerProfileId = sub.PartnerPlayerProfileId;
                    // Remove this FROM subscription
                    _db.TournamentSubscriptions.Remove(sub);
                }
                else
                {
                    // If no TO subscription exists, just convert this FROM to TO
                    sub.UserId = toUser;
                }
            }
        }
        // (Caller is responsible for SaveChanges)
    }
}
