/*
 * Manages advertising banners in AppDbContext: it lists the banners that are live now, lists all
 * banners for administration, and reads, creates, updates and deletes single banners. Every result
 * is wrapped in ApiResponse, so a missing banner or an invalid request returns Fail instead of
 * throwing. Create and update run the same two checks before saving, media via ValidateMedia and
 * dates via ResolveSchedule, and the DTO mapping receives the current UTC time.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.AdBanners;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public class AdBannerService : IAdBannerService
{
    private readonly AppDbContext _db;

    public AdBannerService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<ApiResponse<IEnumerable<AdBannerDto>>> GetActiveBannersAsync(AdBannerPlacement? placement = null)
    {
        var now = DateTime.UtcNow;
        // Both bounds are inclusive, so a banner whose EndDate equals the current instant is still
        // returned.
        var query = _db.AdBanners.Where(b => b.IsActive && b.StartDate <= now && b.EndDate >= now);
        if (placement.HasValue)
            query = query.Where(b => b.Placement == placement.Value);

        // A lower SortOrder shows first, and among equal SortOrder values the newest banner comes
        // first.
        var banners = await query.OrderBy(b => b.SortOrder).ThenByDescending(b => b.CreatedAt).ToListAsync();
        return ApiResponse<IEnumerable<AdBannerDto>>.Ok(banners.Select(b => b.ToDto(now)));
    }

    public async Task<ApiResponse<IEnumerable<AdBannerDto>>> GetAllBannersAsync()
    {
        var now = DateTime.UtcNow;
        // Sorting by Placement first groups banners by the enum's numeric value before applying
        // the same order used for active banners.
        var banners = await _db.AdBanners.OrderBy(b => b.Placement).ThenBy(b => b.SortOrder).ThenByDescending(b => b.CreatedAt).ToListAsync();
        return ApiResponse<IEnumerable<AdBannerDto>>.Ok(banners.Select(b => b.ToDto(now)));
    }

    public async Task<ApiResponse<AdBannerDto>> GetByIdAsync(Guid id)
    {
        // FindAsync checks tracked entities before querying the database.
        var banner = await _db.AdBanners.FindAsync(id);
        return banner is null
            ? ApiResponse<AdBannerDto>.Fail("Banner not found.")
            : ApiResponse<AdBannerDto>.Ok(banner.ToDto(DateTime.UtcNow));
    }

    public async Task<ApiResponse<AdBannerDto>> CreateAsync(CreateAdBannerRequest request)
    {
        var mediaError = ValidateMedia(request.ImageUrl, request.VideoUrl);
        if (mediaError is not null)
            return ApiResponse<AdBannerDto>.Fail(mediaError);

        var (start, end) = ResolveSchedule(request.SchedulePreset, request.StartDate, request.EndDate);
        // Fixed presets always add a positive duration, so this can only fail for Custom with an
        // EndDate at or before the start.
        if (end <= start)
            return ApiResponse<AdBannerDto>.Fail("End date must be after start date.");

        var now = DateTime.UtcNow;
        var banner = new AdBanner
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            Placement = request.Placement,
            ImageUrl = request.ImageUrl,
            VideoUrl = request.VideoUrl,
            LinkUrl = request.LinkUrl,
            AltText = request.AltText,
            StartDate = start,
            EndDate = end,
            SchedulePreset = request.SchedulePreset,
            IsActive = request.IsActive,
            SortOrder = request.SortOrder,
            CreatedAt = now,
            UpdatedAt = now
        };
        _db.AdBanners.Add(banner);
        await _db.SaveChangesAsync();
        return ApiResponse<AdBannerDto>.Ok(banner.ToDto(now), "Banner created.");
    }

    public async Task<ApiResponse<AdBannerDto>> UpdateAsync(Guid id, UpdateAdBannerRequest request)
    {
        var banner = await _db.AdBanners.FindAsync(id);
        if (banner is null)
            return ApiResponse<AdBannerDto>.Fail("Banner not found.");

        // Both checks run before any property is assigned, so a rejected update leaves the tracked
        // entity unchanged.
        var mediaError = ValidateMedia(request.ImageUrl, request.VideoUrl);
        if (mediaError is not null)
            return ApiResponse<AdBannerDto>.Fail(mediaError);

        var (start, end) = ResolveSchedule(request.SchedulePreset, request.StartDate, request.EndDate);
        if (end <= start)
            return ApiResponse<AdBannerDto>.Fail("End date must be after start date.");

        banner.Name = request.Name.Trim();
        banner.Placement = request.Placement;
        banner.ImageUrl = request.ImageUrl;
        banner.VideoUrl = request.VideoUrl;
        banner.LinkUrl = request.LinkUrl;
        banner.AltText = request.AltText;
        banner.StartDate = start;
        banner.EndDate = end;
        banner.SchedulePreset = request.SchedulePreset;
        banner.IsActive = request.IsActive;
        banner.SortOrder = request.SortOrder;
        banner.UpdatedAt = DateTime.UtcNow;

        // The banner came from FindAsync and is tracked, so SaveChangesAsync writes only the
        // properties that changed.
        await _db.SaveChangesAsync();
        return ApiResponse<AdBannerDto>.Ok(banner.ToDto(DateTime.UtcNow), "Banner updated.");
    }

    public async Task<ApiResponse<bool>> DeleteAsync(Guid id)
    {
        var banner = await _db.AdBanners.FindAsync(id);
        if (banner is null)
            return ApiResponse<bool>.Fail("Banner not found.");

        // The row is removed permanently; there is no inactive or deleted flag.
        _db.AdBanners.Remove(banner);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Banner deleted.");
    }

    private static string? ValidateMedia(string imageUrl, string? videoUrl)
    {
        // Whitespace-only URLs count as missing, but valid URLs are stored exactly as sent,
        // without trimming.
        if (string.IsNullOrWhiteSpace(imageUrl) && string.IsNullOrWhiteSpace(videoUrl))
            return "Banner must have an image or video.";
        return null;
    }

    /// <summary>
    /// Turns a preset and optional dates into a UTC start and end, and holds no state.
    /// </summary>
    internal static (DateTime start, DateTime end) ResolveSchedule(AdSchedulePreset preset, DateTime? startDate, DateTime? endDate)
    {
        // A missing start means "now"; ToUniversalTime treats an Unspecified-kind value as local
        // server time and shifts it.
        var start = (startDate ?? DateTime.UtcNow).ToUniversalTime();
        if (preset == AdSchedulePreset.Custom)
        {
            // Custom uses the given end, or start plus 7 days when no end is given.
            var end = (endDate ?? start.AddDays(7)).ToUniversalTime();
            return (start, end);
        }

        // Fixed presets ignore endDate: OneMonth starting 1 March 10:00 UTC ends 31 March 10:00
        // UTC (30 days), and an unlisted preset value gets 7 days.
        var duration = preset switch
        {
            AdSchedulePreset.OneDay => TimeSpan.FromDays(1),
            AdSchedulePreset.OneWeek => TimeSpan.FromDays(7),
            AdSchedulePreset.OneMonth => TimeSpan.FromDays(30),
            _ => TimeSpan.FromDays(7)
        };

        return (start, start.Add(duration));
    }
}
