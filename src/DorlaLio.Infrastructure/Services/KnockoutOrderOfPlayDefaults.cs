/*
 * Supplies fixed knockout order-of-play schedules and stores them as JSON. ForPreset picks a
 * schedule from a preset name, and InferFromGroupCount picks one from a group count. Each schedule
 * is a list of slots built by S, and each slot ties a bracket round and slot index to a start time
 * and a court. Serialize and Deserialize share one set of JSON options, so text written by one
 * reads back through the other.
 */
using System.Text.Json;
using DorlaLio.Application.DTOs.Matches;

namespace DorlaLio.Infrastructure.Services;

/// <summary>Built-in knockout order-of-play presets.</summary>
public static class KnockoutOrderOfPlayDefaults
{
    /// <summary>
    /// Camel-case, unindented JSON is used for both writing and reading, so stored text keeps the
    /// same property names in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static KnockoutOrderOfPlayDto ForPreset(string preset)
    {
        // Input is trimmed and lower-cased before matching, so " U30 " picks Under30. Any unknown
        // name falls back to an empty "custom" preset that still has AutoApplyOnBuild set.
        return preset.Trim().ToLowerInvariant() switch
        {
            "under30" or "u30" or "under-30" => Under30(),
            "above30" or "+30" or "p30" or "plus30" => Plus30(),
            "above40" or "+40" or "p40" or "b40" or "plus40" => Plus40(),
            _ => new KnockoutOrderOfPlayDto { Preset = "custom", AutoApplyOnBuild = true },
        };
    }

    /// <summary>Infer preset from pool/group count after group stage.</summary>
    public static KnockoutOrderOfPlayDto InferFromGroupCount(int groupCount)
    {
        // Only 7, 6 and 5 groups map to a built-in schedule. Any other count, including zero or a
        // negative number, yields the "custom" preset.
        return groupCount switch
        {
            7 => Under30(),
            6 => Plus30(),
            5 => Plus40(),
            _ => new KnockoutOrderOfPlayDto { Preset = "custom", AutoApplyOnBuild = true },
        };
    }

    /// <summary>
    /// Writes with the same options that Deserialize reads with.
    /// </summary>
    public static string Serialize(KnockoutOrderOfPlayDto dto)
        => JsonSerializer.Serialize(dto, JsonOpts);

    public static KnockoutOrderOfPlayDto? Deserialize(string? json)
    {
        // Null, empty or whitespace-only text counts as having no stored schedule.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<KnockoutOrderOfPlayDto>(json, JsonOpts);
        }
        catch
        {
            // Malformed JSON, or any other exception from deserializing, also gives null, so
            // callers see one "nothing usable" result.
            return null;
        }
    }

    /// <summary>7 groups: 13 slots (F last).</summary>
    public static KnockoutOrderOfPlayDto Under30() => new()
    {
        Preset = "under30",
        AutoApplyOnBuild = true,
        Slots =
        [
            S(1, 6, "09:00", 6),
            S(1, 5, "09:00", 2),
            S(1, 4, "09:00", 3),
            S(1, 3, "09:00", 4),
            S(1, 2, "10:00", 6),
            S(1, 1, "10:00", 2),
            S(2, 3, "10:15", 3),
            S(2, 1, "10:15", 4),
            S(2, 2, "10:45", 6),
            S(2, 0, "10:45", 2),
            S(3, 0, "11:30", 1),
            S(3, 1, "11:30", 2),
            S(4, 0, "12:00", 1),
        ],
    };

    /// <summary>6 groups: 11 slots (F last).</summary>
    public static KnockoutOrderOfPlayDto Plus30() => new()
    {
        Preset = "plus30",
        AutoApplyOnBuild = true,
        Slots =
        [
            S(1, 1, "13:00", 6),
            S(1, 2, "13:00", 2),
            S(1, 5, "14:00", 1),
            S(1, 6, "15:00", 2),
            S(2, 0, "15:00", 3),
            S(2, 1, "15:00", 4),
            S(2, 2, "15:30", 6),
            S(2, 3, "15:30", 2),
            S(3, 0, "16:00", 1),
            S(3, 1, "16:00", 2),
            S(4, 0, "17:00", 1),
        ],
    };

    /// <summary>5 groups: 9 slots (F last).</summary>
    public static KnockoutOrderOfPlayDto Plus40() => new()
    {
        Preset = "plus40",
        AutoApplyOnBuild = true,
        Slots =
        [
            S(1, 2, "16:00", 6),
            S(1, 6, "16:30", 2),
            S(2, 0, "17:00", 1),
            S(2, 1, "17:30", 2),
            S(2, 2, "18:00", 6),
            S(2, 3, "18:00", 2),
            S(3, 0, "19:00", 1),
            S(3, 1, "19:00", 2),
            S(4, 0, "20:00", 1),
        ],
    };

    /// <summary>
    /// Keeps each preset table down to one line per slot, with arguments in the order round, slot
    /// index, time text and court number.
    /// </summary>
    private static KnockoutOrderOfPlaySlotDto S(int round, int slot, string time, int court) => new()
    {
        BracketRound = round,
        SlotIndex = slot,
        Time = time,
        CourtNumber = court,
    };
}
