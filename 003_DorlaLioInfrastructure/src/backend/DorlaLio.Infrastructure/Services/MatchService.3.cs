using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    private async Task RegenerateKnockoutIfNeeded(Guid tournamentId, Guid? eventId, DateTime when)
    {
        var existing = await _db.Matches.Include(m => m.Players)
            .Where(m => m.TournamentId == tournamentId && m.EventId == eventId && m.DrawStage == "knockout")
            .ToListAsync();
        var played = existing.Where(m => m.Status == "completed" || m.Players.Any(p => p.Score != null)).ToList();
        if (played.Count == 0) return;

        // Size the new bracket from the live seeded draw.
        var dev = Math.Max(played.Max(m => m.SlotIndex) + 1, played.Count);
        dev = played.Count is 1 or 2 or 4 or 8 or 16 ? played.Count : MatchService.NextPowerOfTwo(Math.Max(dev, 1));
        var N = dev * 2; // bracket bound: the live draw's size (byes included)
        var rounds = new List<(int roundNumber, int count, int size, string label)>();
        int rn = 1;
        for (int sz = N; sz >= 2; sz /= 2) { rounds.Add((rn, sz / 2, sz, MatchService.KnockoutRoundName(sz))); rn++; }
        foreach (var m in played) m.Round = MatchService.KnockoutRoundName(N);
        foreach (var (roundNumber, count, size, label) in rounds.Where(r => r.roundNumber > 1)) for (int s = 0; s < count; s++) EnsureRoundSlot(roundNumber, s, label);
        var maxRound = rounds.Max(r => r.roundNumber);
        var validKeys = rounds.SelectMany(r => Enumerable.Range(0, r.count).Select(s => (round: r.roundNumber, slot: s))).ToHashSet();
        var all = existing.Where(m => !validKeys.Contains((m.RoundNumber, m.SlotIndex)));
        // Rows that already hold a recorded result are live data — never culled.
        var stale = all.Where(m => m.MatchType != "third_place" && m.Status != "completed" && m.Players.All(p => p.Score == null)).ToList();
        if (stale.Count > 0)
        {
            foreach (var cat in stale)
            {
                cat.NextMatchId = null;
                cat.NextSide = null;
            }
            await _db.SaveChangesAsync();
            _db.Matches.RemoveRange(stale);
            foreach (var v in stale) existing.Remove(v);
        }
        await _db.SaveChangesAsync();
        foreach (var step in rounds.Where(r => r.roundNumber < maxRound))
        {
            foreach (var m in existing.Where(x => x.RoundNumber == step.roundNumber))
            {
                var next = existing.FirstOrDefault(n => n.RoundNumber == step.roundNumber + 1 && n.SlotIndex == m.SlotIndex / 2);
                if (next is not null) { m.NextMatchId = next.Id; m.NextSide = m.SlotIndex % 2 + 1; }
            }
        }
        foreach (var final in existing.Where(m => m.RoundNumber == maxRound))
        { final.NextMatchId = null; final.NextSide = null; final.Round = "Final"; }
        await _db.SaveChangesAsync();
        _db.ChangeTracker.Clear();
    }
    private async Task<Guid> FindGuestProfileByName(string fullName)
    {
        var name = fullName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return Guid.Empty;
        var hit = await _db.PlayerProfiles
            .Join(_db.Users, pp => pp.UserId, u => u.Id, (pp, u) => new { pp, u })
            .Where(x => x.u.Email != null && x.u.Email.EndsWith("@guest.welmera.local") && x.u.FullName == name)
            .Select(x => x.pp.Id).FirstOrDefaultAsync();
        if (hit != Guid.Empty) return hit;
        var email = $"guest.{Guid.NewGuid():N}@guest.welmera.local";
        var guestUser = new DorlaLio.Infrastructure.Identity.ApplicationUser
        {
            UserName = email,
            Email = email,
            FullName = name,
            Role = UserRole.Player.ToString(),
            IsActive = false,
            PendingApproval = false,
            EmailConfirmed = true,
            CreatedAt = DateTime.UtcNow
        };
        var guestResult = await _userManager.CreateAsync(guestUser, $"Guest@{Guid.NewGuid():N}aA1!");
        if (!guestResult.Succeeded) return Guid.Empty;
        var gp = new PlayerProfile { Id = Guid.NewGuid(), UserId = guestUser.Id, Ranking = 9999, Country = "—", FullNameAr = name, FullNameEn = name, CreatedAt = DateTime.UtcNow };
        _db.PlayerProfiles.Add(gp);
        await _db.SaveChangesAsync();
        return gp.Id;
    }
}
