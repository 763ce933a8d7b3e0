/*
 * Turns domain entities and identity users into application DTOs through extension methods. Text
 * fields are localized by handing a base value, its English counterpart and the requested `lang`
 * to `LocalizationHelper.Pick`, and stored JSON columns are expanded by the matching helper
 * classes. Display names come first from caller-supplied values or lookup dictionaries, then from
 * loaded navigation properties. `IncludeDetails` eager-loads the navigations that the match and
 * result mappers read; without it those fields fall back to empty strings or null. Banner status
 * is judged against a time passed in by the caller, not one read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.AdBanners;
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.DTOs.Bookings;
using DorlaLio.Application.DTOs.Media;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.DTOs.News;
using DorlaLio.Application.DTOs.Notifications;
using DorlaLio.Application.DTOs.Organizers;
using DorlaLio.Application.DTOs.Players;
using DorlaLio.Application.DTOs.Predictions;
using DorlaLio.Application.DTOs.Products;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Products;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Services;

namespace DorlaLio.Infrastructure.Mapping;

/// <summary>
/// Internal, so these extensions can only be called from code inside this assembly.
/// </summary>
internal static class EntityMappers
{
    /// <summary>
    /// Roles passed by the caller take precedence over the single `Role` column on the user, and
    /// `Roles` and `Role` are derived from the same list so they stay consistent.
    /// </summary>
    public static UserDto ToDto(this ApplicationUser user, IReadOnlyCollection<string>? roles = null)
    {
        // A null or empty `roles` collection falls back to `user.Role`. For example, null roles
        // with `Role` set to "Player" gives ["Player"], while a blank `Role` gives an empty list.
        var roleList = roles is { Count: > 0 }
            ? roles.ToList()
            : (!string.IsNullOrWhiteSpace(user.Role) ? new List<string> { user.Role! } : new List<string>());
        // With an empty list the raw `user.Role` is returned, which may be null or whitespace.
        // Otherwise `UserRoleResolver.PickPrimary` picks one role from the list.
        var primary = roleList.Count == 0
            ? user.Role
            : UserRoleResolver.PickPrimary(roleList);

        return new UserDto
        {
            Id = user.Id,
            Email = user.Email ?? string.Empty,
            FullName = user.FullName,
            Role = primary,
            Roles = roleList,
            IsActive = user.IsActive,
            CanChangeEmail = !user.HasChangedEmail,
            CanChangeDateOfBirth = !user.HasChangedDateOfBirth
        };
    }

    /// <summary>
    /// A null description becomes an empty string before localization, so `Pick` always receives a
    /// non-null base value.
    /// </summary>
    public static NewsCategoryDto ToDto(this NewsCategory category, string? lang = null) => new()
    {
        Id = category.Id,
        Name = LocalizationHelper.Pick(category.Name, category.NameEn, lang),
        Slug = category.Slug,
        Description = LocalizationHelper.Pick(category.Description ?? string.Empty, category.DescriptionEn, lang)
    };

    /// <summary>
    /// Category names are sent in both languages and are not localized by `lang`. Both are empty
    /// when `Category` was not loaded, and a blank English name becomes an empty string.
    /// </summary>
    public static NewsArticleDto ToDto(this NewsArticle article, string? lang = null) => new()
    {
        Id = article.Id,
        Title = LocalizationHelper.Pick(article.Title, article.TitleEn, lang),
        Slug = article.Slug,
        Summary = LocalizationHelper.Pick(article.Summary, article.SummaryEn, lang),
        Content = LocalizationHelper.Pick(article.Content, article.ContentEn, lang),
        ImageUrl = article.ImageUrl,
        VideoUrl = article.VideoUrl,
        MediaFiles = MediaFilesHelper.Deserialize(article.MediaFilesJson),
        Links = NewsArticleLinksHelper.Deserialize(article.LinksJson),
        CategoryId = article.CategoryId,
        CategoryName = article.Category?.Name ?? string.Empty,
        CategoryNameEn = string.IsNullOrWhiteSpace(article.Category?.NameEn) ? string.Empty : article.Category!.NameEn,
        AuthorId = article.AuthorId,
        PublishedAt = article.PublishedAt,
        IsPublished = article.IsPublished,
        IsFeatured = article.IsFeatured,
        IsScheduled = NewsArticleLinksHelper.IsScheduled(article),
        CreatedAt = article.CreatedAt,
        UpdatedAt = article.UpdatedAt
    };

    /// <summary>
    /// Most text fields are localized, but `ResultsText` and the company name are copied as stored.
    /// The company name is empty unless `OrganizerProfile` was loaded.
    /// </summary>
    public static TournamentDto ToDto(this Tournament tournament, string? lang = null) => new()
    {
        Id = tournament.Id,
        Name = LocalizationHelper.Pick(tournament.Name, tournament.NameEn, lang),
        Description = LocalizationHelper.Pick(tournament.Description, tournament.DescriptionEn, lang),
        StartDate = tournament.StartDate,
        EndDate = tournament.EndDate,
        Location = LocalizationHelper.Pick(tournament.Location, tournament.LocationEn, lang),
        Status = tournament.Status,
        OrganizerProfileId = tournament.OrganizerProfileId,
        OrganizerCompanyName = tournament.OrganizerProfile?.CompanyName ?? string.Empty,
        ImageUrl = tournament.ImageUrl,
        VideoUrl = tournament.VideoUrl,
        MediaFiles = MediaFilesHelper.Deserialize(tournament.MediaFilesJson),
        TournamentType = LocalizationHelper.Pick(tournament.TournamentType, tournament.TournamentTypeEn, lang),
        Category = LocalizationHelper.Pick(tournament.Category, tournament.CategoryEn, lang),
        MaxParticipants = tournament.MaxParticipants,
        CurrentParticipants = tournament.CurrentParticipants,
        RegistrationFee = tournament.RegistrationFee,
        Currency = tournament.Currency,
        Prizes = LocalizationHelper.Pick(tournament.Prizes, tournament.PrizesEn, lang),
        PredictionPrizes = LocalizationHelper.Pick(tournament.PredictionPrizes, tournament.PredictionPrizesEn, lang),
        PredictionClosesAt = tournament.PredictionClosesAt,
        PredictionCategories = PredictionCategoriesHelper.Deserialize(tournament.PredictionCategoriesJson),
        FormatRules = LocalizationHelper.Pick(tournament.FormatRules, tournament.FormatRulesEn, lang),
        RegistrationInfo = LocalizationHelper.Pick(tournament.RegistrationInfo, tournament.RegistrationInfoEn, lang),
        Extras = TournamentExtrasHelper.Deserialize(tournament.ExtrasJson),
        ShowJoinButton = tournament.ShowJoinButton,
        ShowSubscribersButton = tournament.ShowSubscribersButton,
        ResultsText = tournament.ResultsText,
        ResultsFiles = TournamentResultsHelper.DeserializeFiles(tournament.ResultsFilesJson),
        HasResults = TournamentResultsHelper.HasResults(tournament),
        IsExternalPrediction = tournament.IsExternalPrediction,
        PredictionCount = 0,
        PredictionResults = TournamentPredictionResultsHelper.ToDto(tournament.PredictionWinnersJson),
        CreatedAt = tournament.CreatedAt,
        UpdatedAt = tournament.UpdatedAt
    };

    /// <summary>
    /// The same `playerNames` dictionary is passed on to the result mapper, so player and winner
    /// names resolve the same way.
    /// </summary>
    public static MatchDto ToDto(this Match match, IReadOnlyDictionary<Guid, string>? playerNames = null)
    {
        // A null `Players` collection yields an empty list. Each name is tried from the
        // dictionary, then the profile's English name, then its Arabic name, then an empty string.
        // A blank `Availability` is reported as "Active", and players are ordered by `Side`.
        var orderedPlayers = match.Players?
            .Select(p => new MatchPlayerDto
            {
                Id = p.Id,
                PlayerProfileId = p.PlayerProfileId,
                PlayerName = ResolveName(playerNames, p.PlayerProfileId) ?? p.PlayerProfile?.FullNameEn ?? p.PlayerProfile?.FullNameAr ?? string.Empty,
                Country = p.PlayerProfile?.Country ?? string.Empty,
                Seed = p.Seed,
                Side = p.Side,
                AvatarUrl = p.PlayerProfile?.AvatarUrl,
                Availability = string.IsNullOrWhiteSpace(p.Availability) ? "Active" : p.Availability!
            })
            .OrderBy(p => p.Side)
            .ToList() ?? [];

        return new MatchDto
        {
            Id = match.Id,
            TournamentId = match.TournamentId,
            TournamentName = match.Tournament?.Name ?? string.Empty,
            EventId = match.EventId,
            EventName = match.Event?.Name,
            CourtId = match.CourtId,
            CourtName = match.Court?.Name,
            Round = match.Round,
            DrawStage = match.DrawStage ?? string.Empty,
            GroupCode = match.GroupCode,
            BracketRound = match.BracketRound,
            SlotIndex = match.SlotIndex,
            NextMatchId = match.NextMatchId,
            NextSide = match.NextSide,
            ScheduledAt = match.ScheduledAt,
            Status = match.Status,
            CreatedAt = match.CreatedAt,
            Result = match.Result?.ToDto(playerNames),
            Players = orderedPlayers,
            Side1Label = match.Side1Label,
            Side2Label = match.Side2Label
        };
    }

    /// <summary>
    /// `WinnerName` is null when there is no winner id. Otherwise it uses the dictionary, then the
    /// English name, then the Arabic name, and it can still be null if the winner profile was not
    /// loaded.
    /// </summary>
    public static MatchResultDto ToDto(this MatchResult result, IReadOnlyDictionary<Guid, string>? playerNames = null) => new()
    {
        Id = result.Id,
        WinnerPlayerProfileId = result.WinnerPlayerProfileId,
        WinnerName = result.WinnerPlayerProfileId is { } winnerId
            ? ResolveName(playerNames, winnerId) ?? result.WinnerPlayerProfile?.FullNameEn ?? result.WinnerPlayerProfile?.FullNameAr
            : null,
        Score = result.Score,
        SetsWonSide1 = result.SetsWonSide1,
        SetsWonSide2 = result.SetsWonSide2,
        CompletedAt = result.CompletedAt
    };

    /// <summary>
    /// A null dictionary or a missing id returns null, so the caller's `??` chain moves on to the
    /// navigation properties.
    /// </summary>
    private static string? ResolveName(IReadOnlyDictionary<Guid, string>? names, Guid playerProfileId)
        => names is not null && names.TryGetValue(playerProfileId, out var name) ? name : null;

    /// <summary>
    /// The display name is the first non-blank value among the English name, the Arabic name, the
    /// caller's `fullName` and the user id, trimmed. For example, an English name of "  ", a null
    /// Arabic name and a `fullName` of " Sam Lee " give "Sam Lee".
    /// </summary>
    public static PlayerProfileDto ToDto(this PlayerProfile profile, string? fullName = null) => new()
    {
        Id = profile.Id,
        UserId = profile.UserId,
        FullName = FirstNonEmpty(profile.FullNameEn, profile.FullNameAr, fullName, profile.UserId),
        FullNameAr = profile.FullNameAr,
        FullNameEn = profile.FullNameEn,
        Ranking = profile.Ranking,
        Country = profile.Country,
        Bio = profile.Bio,
        DateOfBirth = profile.DateOfBirth,
        Age = ComputeAge(profile.DateOfBirth),
        Gender = profile.Gender,
        AvatarUrl = profile.AvatarUrl,
        CreatedAt = profile.CreatedAt
    };

    /// <summary>
    /// Age is whole years on the current UTC date. It is null when no birth date is set or when the
    /// result would be negative, as with a future birth date.
    /// </summary>
    private static int? ComputeAge(DateTime? dob)
    {
        if (!dob.HasValue) return null;
        var today = DateTime.UtcNow.Date;
        // Counts calendar years first, then removes one if this year's birthday has not yet
        // arrived. For someone born on 15 June, checked on 14 June, the year difference is cut by
        // one.
        var age = today.Year - dob.Value.Date.Year;
        if (dob.Value.Date > today.AddYears(-age)) age--;
        return age >= 0 ? age : null;
    }

    /// <summary>
    /// Blank strings are skipped, only the chosen value is trimmed, and if every value is blank the
    /// result is an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

    /// <summary>
    /// Names passed by the caller override the loaded navigations. Without either, the winner and
    /// team names become empty strings.
    /// </summary>
    public static PredictionDto ToDto(this Prediction prediction, string? predictedWinnerName = null, string? teamName = null) => new()
    {
        Id = prediction.Id,
        UserId = prediction.UserId,
        MatchId = prediction.MatchId,
        MatchRound = prediction.Match?.Round ?? string.Empty,
        TournamentId = prediction.TournamentId,
        TournamentName = prediction.Tournament?.Name ?? string.Empty,
        Category = prediction.Category,
        PredictedWinnerPlayerProfileId = prediction.PredictedWinnerPlayerProfileId,
        PredictedWinnerName = predictedWinnerName ?? prediction.PredictedWinnerPlayerProfile?.FullNameEn ?? prediction.PredictedWinnerPlayerProfile?.FullNameAr ?? string.Empty,
        PredictedEntryId = prediction.PredictedEntryId,
        PredictedTeamName = teamName ?? prediction.PredictedEntry?.TeamName ?? string.Empty,
        CreatedAt = prediction.CreatedAt,
        PointsEarned = prediction.PointsEarned
    };

    /// <summary>
    /// A null `Features` value becomes an empty string before localization. Price bands are
    /// expanded from JSON by `CourtPricing`, while `HourlyRate` is copied separately.
    /// </summary>
    public static CourtDto ToDto(this Court court, string? lang = null) => new()
    {
        Id = court.Id,
        Name = LocalizationHelper.Pick(court.Name, court.NameEn, lang),
        Surface = court.Surface,
        Location = LocalizationHelper.Pick(court.Location, court.LocationEn, lang),
        HourlyRate = court.HourlyRate,
        PriceBands = CourtPricing.Deserialize(court.PriceBandsJson),
        IsActive = court.IsActive,
        ImageUrl = court.ImageUrl,
        Features = LocalizationHelper.Pick(court.Features ?? string.Empty, court.FeaturesEn, lang),
        MediaFiles = MediaFilesHelper.Deserialize(court.MediaFilesJson),
        OpenHour = court.OpenHour,
        CloseHour = court.CloseHour,
        SlotMinutes = court.SlotMinutes
    };

    /// <summary>
    /// A missing user name stays null here. The organizer mapper, by contrast, falls back to the
    /// user id.
    /// </summary>
    public static BookingDto ToDto(this Booking booking, string? userFullName = null) => new()
    {
        Id = booking.Id,
        CourtId = booking.CourtId,
        CourtName = booking.Court?.Name ?? string.Empty,
        UserId = booking.UserId,
        UserFullName = userFullName,
        StartTime = booking.StartTime,
        EndTime = booking.EndTime,
        Status = booking.Status,
        TotalPrice = booking.TotalPrice,
        CreatedAt = booking.CreatedAt
    };

    /// <summary>
    /// With no `fullName`, the user id stands in as the display name.
    /// </summary>
    public static OrganizerProfileDto ToDto(this OrganizerProfile profile, string? fullName = null) => new()
    {
        Id = profile.Id,
        UserId = profile.UserId,
        FullName = fullName ?? profile.UserId,
        CompanyName = profile.CompanyName,
        Bio = profile.Bio,
        Website = profile.Website,
        LogoUrl = profile.LogoUrl,
        CreatedAt = profile.CreatedAt
    };

    public static NotificationDto ToDto(this Notification notification) => new()
    {
        Id = notification.Id,
        Type = notification.Type,
        Title = notification.Title,
        Message = notification.Message,
        IsRead = notification.IsRead,
        CreatedAt = notification.CreatedAt,
        RelatedEntityId = notification.RelatedEntityId
    };

    public static MediaAssetDto ToDto(this MediaAsset asset) => new()
    {
        Id = asset.Id,
        FileName = asset.FileName,
        Url = asset.Url,
        ContentType = asset.ContentType,
        UploadedByUserId = asset.UploadedByUserId,
        UploadedAt = asset.UploadedAt,
        SizeBytes = asset.SizeBytes,
        IsDeleted = asset.IsDeleted,
        DeletedAt = asset.DeletedAt
    };

    /// <summary>
    /// `nowUtc` comes from the caller, so every banner in one batch is judged against the same
    /// instant.
    /// </summary>
    public static AdBannerDto ToDto(this AdBanner banner, DateTime nowUtc) => new()
    {
        Id = banner.Id,
        Name = banner.Name,
        Placement = banner.Placement,
        ImageUrl = banner.ImageUrl,
        VideoUrl = banner.VideoUrl,
        LinkUrl = banner.LinkUrl,
        AltText = banner.AltText,
        StartDate = banner.StartDate,
        EndDate = banner.EndDate,
        SchedulePreset = banner.SchedulePreset,
        IsActive = banner.IsActive,
        SortOrder = banner.SortOrder,
        Status = ResolveBannerStatus(banner, nowUtc),
        CreatedAt = banner.CreatedAt,
        UpdatedAt = banner.UpdatedAt
    };

    /// <summary>
    /// Pricing is resolved once from the stored price, sale price and discount. The DTO's sale
    /// price and discount are the resolved values, while `Price` is the raw stored price.
    /// </summary>
    public static ProductDto ToDto(this Product product)
    {
        var pricing = ProductPricing.Resolve(product.Price, product.SalePrice, product.DiscountPercent);
        return new ProductDto
        {
            Id = product.Id,
            Name = product.Name,
            NameEn = product.NameEn,
            Description = product.Description,
            DescriptionEn = product.DescriptionEn,
            Price = product.Price,
            SalePrice = pricing.SalePrice,
            DiscountPercent = pricing.DiscountPercent,
            FinalPrice = pricing.FinalPrice,
            HasDiscount = pricing.HasDiscount,
            BadgePercent = pricing.BadgePercent,
            Currency = product.Currency,
            ImageUrl = product.ImageUrl,
            Category = product.Category,
            Stock = product.Stock,
            IsPublished = product.IsPublished,
            SortOrder = product.SortOrder,
            CreatedAt = product.CreatedAt,
            UpdatedAt = product.UpdatedAt
        };
    }

    /// <summary>
    /// Checks run in order: an inactive banner is "Inactive" even inside its date window. The
    /// comparisons are strict, so a time exactly equal to `StartDate` or `EndDate` counts as
    /// "Live".
    /// </summary>
    private static string ResolveBannerStatus(AdBanner banner, DateTime nowUtc)
    {
        if (!banner.IsActive) return "Inactive";
        if (nowUtc < banner.StartDate) return "Scheduled";
        if (nowUtc > banner.EndDate) return "Expired";
        return "Live";
    }

    /// <summary>
    /// Eager-loads the navigations used when mapping a match: tournament, event and court names,
    /// player profiles for names, country and avatar, and the result's winner profile. The `!` only
    /// silences nullable warnings in the include paths.
    /// </summary>
    public static IQueryable<Match> IncludeDetails(this IQueryable<Match> query)
    {
        return query
            .Include(m => m.Tournament)
            .ThenInclude(t => t!.OrganizerProfile)
            .Include(m => m.Event)
            .Include(m => m.Court)
            .Include(m => m.Players).ThenInclude(p => p.PlayerProfile)
            .Include(m => m.Result).ThenInclude(r => r!.WinnerPlayerProfile);
    }
}
