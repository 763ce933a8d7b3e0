namespace DorlaLio.Application.Interfaces;

/// <summary>How many items <see cref="IContentBackfillService.BackfillAllAsync"/> translated, per section.</summary>
public class ContentBackfillResult
{
    public int TournamentsUpdated { get; set; }
    public int NewsUpdated { get; set; }
    public int CourtsUpdated { get; set; }
}
