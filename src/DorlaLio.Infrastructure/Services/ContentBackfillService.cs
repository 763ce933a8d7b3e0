/*
 * Runs a one-pass translation backfill over tournaments, news articles and courts. It loads every
 * row of each table and hands only those whose Needs...Translation check returns true to the
 * translation service, counting them in a ContentBackfillResult. It pauses 120 ms between items
 * and persists all tracked changes with one SaveChangesAsync at the end.
 */
using DorlaLio.Application.Interfaces;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using Microsoft.EntityFrameworkCore;

namespace DorlaLio.Infrastructure.Services;

public class ContentBackfillService : IContentBackfillService
{
    private readonly AppDbContext _db;
    private readonly IContentTranslationService _translator;

    public ContentBackfillService(AppDbContext db, IContentTranslationService translator)
    {
        _db = db;
        _translator = translator;
    }

    public async Task<ContentBackfillResult> BackfillAllAsync(CancellationToken cancellationToken = default)
    {
        var result = new ContentBackfillResult();

        // Loads the whole table into memory, so the Needs...Translation filter runs client-side
        // rather than in SQL.
        var tournaments = await _db.Tournaments.ToListAsync(cancellationToken);
        foreach (var tournament in tournaments.Where(t => t.NeedsTournamentTranslation()))
        {
            await _translator.TranslateTournamentAsync(tournament);
            result.TournamentsUpdated++;
            // Delay throws on cancellation, so a cancelled run never reaches the final save and
            // persists nothing.
            await Task.Delay(120, cancellationToken);
        }

        var news = await _db.NewsArticles.ToListAsync(cancellationToken);
        foreach (var article in news.Where(n => n.NeedsNewsTranslation()))
        {
            await _translator.TranslateNewsArticleAsync(article);
            result.NewsUpdated++;
            await Task.Delay(120, cancellationToken);
        }

        var courts = await _db.Courts.ToListAsync(cancellationToken);
        foreach (var court in courts.Where(c => c.NeedsCourtTranslation()))
        {
            await _translator.TranslateCourtAsync(court);
            result.CourtsUpdated++;
            await Task.Delay(120, cancellationToken);
        }

        await _db.SaveChangesAsync(cancellationToken);
        return result;
    }
}
