/*
 * Resolves a guest player's profile id from a display name: it reuses a profile whose guest
 * account has exactly the trimmed name, or else creates a new guest user and a player profile
 * linked to it. Guest accounts are recognised only by their email domain suffix, and Guid.Empty
 * signals that no profile could be produced.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    private async Task<Guid> FindGuestProfileByName(string fullName)
    {
        var name = fullName.Trim();
        // Blank or whitespace-only names return Guid.Empty before any query or account creation.
        if (string.IsNullOrWhiteSpace(name)) return Guid.Empty;
        var hit = await _db.PlayerProfiles
            .Join(_db.Users, pp => pp.UserId, u => u.Id, (pp, u) => new { pp, u })
            .Where(x => x.u.Email != null && x.u.Email.EndsWith("@guest.welmera.local") && x.u.FullName == name)
            .Select(x => x.pp.Id).FirstOrDefaultAsync();
        // The lookup matches the trimmed name exactly, so "Ann " finds an existing guest named
        // "Ann".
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
        // The password is built from a fresh random Guid and is not kept after this call.
        var guestResult = await _userManager.CreateAsync(guestUser, $"Guest@{Guid.NewGuid():N}aA1!");
        // A failed user creation returns Guid.Empty and adds no profile.
        if (!guestResult.Succeeded) return Guid.Empty;
        var gp = new PlayerProfile { Id = Guid.NewGuid(), UserId = guestUser.Id, Ranking = 9999, Country = "—", FullNameAr = name, FullNameEn = name, CreatedAt = DateTime.UtcNow };
        _db.PlayerProfiles.Add(gp);
        // UserManager.CreateAsync has already stored the user, so this save adds only the profile.
        await _db.SaveChangesAsync();
        return gp.Id;
    }
}
