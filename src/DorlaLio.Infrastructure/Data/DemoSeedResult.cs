/*
 * Plain settable integer counters with no logic, so any count that is never set stays at zero.
 */
namespace DorlaLio.Infrastructure.Data;

/// <summary>Rows added by <see cref="BulkDemoDataSeeder.SeedAsync"/> per section, and each section's total afterwards.</summary>
public class DemoSeedResult
{
    public int NewsAdded { get; set; }
    public int CourtsAdded { get; set; }
    public int PlayersAdded { get; set; }
    public int TournamentsAdded { get; set; }
    public int MatchesAdded { get; set; }
    public int MediaAdded { get; set; }
    /// <summary>
    /// Banners have an added count but no matching total field.
    /// </summary>
    public int BannersAdded { get; set; }
    /// <summary>
    /// The totals are listed in a different order from the added counts, with CourtsTotal after
    /// MatchesTotal.
    /// </summary>
    public int NewsTotal { get; set; }
    public int PlayersTotal { get; set; }
    public int TournamentsTotal { get; set; }
    public int MatchesTotal { get; set; }
    public int CourtsTotal { get; set; }
    public int MediaTotal { get; set; }
}
