/*
 * Keeps every draw recipe of a tournament in one JSON dictionary on the tournament, keyed by event
 * id, with a separate finals key. Each change reads the whole dictionary, edits one entry and
 * writes it all back to ManagedDrawJson; saving the tournament is left to the caller. UpdateRecipe
 * must create the entry before ApplyToTournament can attach the drawn seats.
 */
using System.Text.Json;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Services;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>An entrant of a managed draw: a player (or guest) with an optional partner.</summary>
internal record ManagedDrawPlayer(
    Guid? PlayerProfileId,
    string? GuestName,
    string? ClubName,
    int? PositionInClub,
    Guid? PartnerPlayerProfileId,
    string? PartnerGuestName);

/// <summary>The draw an organizer made for a competition: entrants, bye settings and the drawn seats.</summary>
internal class ManagedDrawRecipe
{
    public string Type { get; set; } = string.Empty;
    public bool UseByes { get; set; }
    public int NumberOfByes { get; set; }
    public string? ByeMode { get; set; }
    public List<ManagedDrawPlayer> Players { get; set; } = [];
    public List<ManagedDrawPlayer?> Seats { get; set; } = [];
}

/// <summary>Managed draws per competition (and its finals), kept as JSON in <c>Tournament.ManagedDrawJson</c>.</summary>
internal static class ManagedDrawService
{
    public static string? UpdateRecipe(Tournament t, Guid eventId, bool isFinals, GenerateDrawRequest request, List<ManagedDrawPlayer> players)
    {
        // Returns the error to show, or null once the recipe is stored. Fewer than two entrants
        // cannot form a draw.
        if (players.Count < 2)
            return "Add at least two players to the draw.";
        // The gap between NextPowerOfTwo and the entrant count. If that gives 8 for 5 players, 3
        // seats are empty and byes may be 0 to 3. The limit is checked only when byes are used.
        var emptySeats = MatchService.NextPowerOfTwo(players.Count) - players.Count;
        if (request.UseByes && (request.NumberOfByes < 0 || request.NumberOfByes > emptySeats))
            return $"The number of byes must be between 0 and {emptySeats} for {players.Count} players.";

        var recipes = Read(t);
        // A fresh recipe replaces any earlier one for this key, so previously drawn Seats are
        // dropped.
        recipes[Key(eventId, isFinals)] = new ManagedDrawRecipe
        {
            Type = request.Type,
            UseByes = request.UseByes,
            NumberOfByes = request.NumberOfByes,
            ByeMode = request.ByeMode,
            Players = players
        };
        Write(t, recipes);
        return null;
    }

    /// <summary>Seats the entrants: knockout first-round seats (null = empty seat) or the group-stage order.</summary>
    public static List<ManagedDrawPlayer?> BuildPreviewSeats(Tournament t, Guid eventId, bool isFinals, List<ManagedDrawPlayer> players, GenerateDrawRequest request, bool scheduleAllStages)
        => BracketGenerator.Seat(players, BracketGenerator.IsRoundRobin(isFinals ? t.EliminationFormat : request.Type), request.ShuffleSeed, request.ByeMode);

    public static void ApplyToTournament(Tournament t, Guid eventId, bool isFinals, List<ManagedDrawPlayer?> seats)
    {
        var recipes = Read(t);
        // Without a recipe for this key, the seats are kept nowhere.
        if (!recipes.TryGetValue(Key(eventId, isFinals), out var recipe))
            return;
        recipe.Seats = seats;
        Write(t, recipes);
    }

    public static bool TryGetRecipe(Tournament t, Guid eventId, bool isFinals, out ManagedDrawRecipe? recipe)
        => Read(t).TryGetValue(Key(eventId, isFinals), out recipe);

    /// <summary>
    /// The finals of an event use "&lt;guid&gt;:finals", and its main draw uses the bare guid.
    /// </summary>
    private static string Key(Guid eventId, bool isFinals) => isFinals ? $"{eventId}:finals" : eventId.ToString();

    private static Dictionary<string, ManagedDrawRecipe> Read(Tournament t)
    {
        // Empty or unreadable JSON reads as no recipes.
        if (string.IsNullOrWhiteSpace(t.ManagedDrawJson))
            return [];
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, ManagedDrawRecipe>>(t.ManagedDrawJson, JsonSerializerOptions.Web) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static void Write(Tournament t, Dictionary<string, ManagedDrawRecipe> recipes)
        => t.ManagedDrawJson = JsonSerializer.Serialize(recipes, JsonSerializerOptions.Web);
}
