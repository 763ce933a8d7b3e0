/*
 * Declares one cancellable backfill over all content, returning a ContentBackfillResult.
 */
namespace DorlaLio.Application.Interfaces;

public interface IContentBackfillService
{
    Task<ContentBackfillResult> BackfillAllAsync(CancellationToken cancellationToken = default);
}
