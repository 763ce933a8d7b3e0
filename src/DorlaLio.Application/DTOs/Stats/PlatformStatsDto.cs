/*
 * Four platform-wide counts returned together as one statistics response.
 */
namespace DorlaLio.Application.DTOs.Stats;

public class PlatformStatsDto
{
    public int ActiveTournaments { get; set; }
    public int LiveMatches { get; set; }
    public int RegisteredPlayers { get; set; }
    public int CourtsAvailable { get; set; }
}
