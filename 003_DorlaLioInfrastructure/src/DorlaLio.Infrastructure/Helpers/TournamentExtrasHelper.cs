using System.Text.Json;
using DorlaLio.Application.DTOs.Tournaments;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The extra page content of a tournament (JSON in <c>Tournament.ExtrasJson</c>).</summary>
internal static class TournamentExtrasHelper
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>The stored extras, or null when nothing (or nothing readable) is stored. Lists are never null.</summary>
    public static TournamentExtrasDto? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var extras = JsonSerializer.Deserialize<TournamentExtrasDto>(json, JsonOpts);
            if (extras is null)
                return null;

            // JSON "null" for a list overrides the initialiser; the readers enumerate these without checks.
            extras.CategoryGroups ??= [];
            extras.Faq ??= [];
            extras.Hotels ??= [];
            extras.Steps ??= [];
            extras.CategoryFees ??= [];
            foreach (var group in extras.CategoryGroups)
            {
                group.AgesAr ??= [];
                group.AgesEn ??= [];
            }
            foreach (var hotel in extras.Hotels)
                hotel.Rooms ??= [];

            return extras;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
