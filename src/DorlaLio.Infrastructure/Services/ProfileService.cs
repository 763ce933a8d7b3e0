/*
 * Stores the database context, Identity user manager and player service passed to the constructor,
 * so the members of this partial class share them.
 */
using DorlaLio.Application.Interfaces;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using Microsoft.AspNetCore.Identity;

namespace DorlaLio.Infrastructure.Services;

public partial class ProfileService : IProfileService
{
    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IPlayerService _playerService;

    public ProfileService(AppDbContext db, UserManager<ApplicationUser> userManager, IPlayerService playerService)
    {
        _db = db;
        _userManager = userManager;
        _playerService = playerService;
    }
}
