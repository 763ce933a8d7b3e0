/*
 * Serves news articles and categories through EF Core. It offers paged, filtered listing and
 * single-article lookups for readers, plus create, update, delete, featuring and category creation
 * for editors. Reads query articles together with their category. When English is requested, reads
 * fill any missing English fields through the translation service and save them before mapping to
 * DTOs. Writes derive a slug, resolve the publish time, run the translator on the entity and then
 * save. Not-found and validation outcomes come back as ApiResponse failures.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs;
using DorlaLio.Application.DTOs.News;
using DorlaLio.Application.Interfaces;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public class NewsService : INewsService
{
    /// <summary>
    /// Scoped context shared by every method. Translation helpers save through it too, so
    /// translated fields persist alongside any other tracked changes.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IContentTranslationService _translator;
    private readonly IContentDisplayService _displayService;

    public NewsService(AppDbContext db, IContentTranslationService translator, IContentDisplayService displayService)
    {
        _db = db;
        _translator = translator;
        _displayService = displayService;
    }

    public async Task<ApiResponse<PagedResult<NewsArticleDto>>> GetArticlesAsync(
        int page,
        int pageSize,
        bool publishedOnly = true,
        string? search = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? lang = null)
    {
        // Out-of-range paging is corrected, not rejected. For example, page 0 becomes 1 and
        // pageSize 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);

        var query = _db.NewsArticles
            .Include(a => a.Category)
            .AsQueryable();

        if (publishedOnly)
        {
            // Captured once so the same instant is used for the whole query. Articles scheduled
            // for a later time stay hidden until then, and a null publish time counts as already
            // live.
            var now = DateTime.UtcNow;
            query = query.Where(a =>
                a.IsPublished &&
                (!a.PublishedAt.HasValue || a.PublishedAt <= now));
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term is matched as a substring of title, summary, content or category
            // name; a match in any one of them is enough.
            var term = search.Trim();
            query = query.Where(a =>
                a.Title.Contains(term) ||
                a.Summary.Contains(term) ||
                a.Content.Contains(term) ||
                a.Category.Name.Contains(term));
        }

        // An article is dated by its publish time, falling back to its creation time. The lower
        // bound is inclusive and the upper bound is compared with < as an exclusive limit.
        var (fromUtc, toExclusive) = DateRangeFilter.Normalize(fromDate, toDate);
        if (fromUtc.HasValue)
            query = query.Where(a => (a.PublishedAt ?? a.CreatedAt) >= fromUtc.Value);
        if (toExclusive.HasValue)
            query = query.Where(a => (a.PublishedAt ?? a.CreatedAt) < toExclusive.Value);

        // Counted before sorting and paging, so TotalCount covers every match and not just this
        // page.
        var total = await query.CountAsync();

        var displaySettings = await _displayService.GetSettingsAsync();
        // The sort order comes from the site display settings. The skip is (page - 1) * pageSize;
        // for example, page 3 of size 20 skips 40 rows.
        var items = await DisplayOrderHelper.ApplyNewsSort(query, displaySettings.NewsSortMode)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Only the current page is translated, and only its title and summary, which keeps the
        // list path cheaper than the single-article path.
        if (LocalizationHelper.UseEnglish(lang))
            await EnsureNewsListTranslationsAsync(items);

        return ApiResponse<PagedResult<NewsArticleDto>>.Ok(new PagedResult<NewsArticleDto>
        {
            Items = items.Select(a => a.ToDto(lang)),
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        });
    }

    public async Task<ApiResponse<NewsArticleDto>> GetArticleByIdAsync(Guid id, string? lang = null)
    {
        var article = await _db.NewsArticles
            .Include(a => a.Category)
            .FirstOrDefaultAsync(a => a.Id == id);
        if (article is null)
            return ApiResponse<NewsArticleDto>.Fail("Article not found.");
        // Unpublished or scheduled articles get the same message as missing ones, so callers
        // cannot tell the two cases apart.
        if (!NewsArticleLinksHelper.IsPubliclyVisible(article))
            return ApiResponse<NewsArticleDto>.Fail("Article not found.");

        // Single-article reads use the full translation, which also covers the category name.
        if (LocalizationHelper.UseEnglish(lang))
            await EnsureNewsTranslationsAsync(new[] { article });

        return ApiResponse<NewsArticleDto>.Ok(article.ToDto(lang));
    }

    public async Task<ApiResponse<NewsArticleDto>> GetArticleBySlugAsync(string slug, string? lang = null)
    {
        var article = await _db.NewsArticles
            .Include(a => a.Category)
            .FirstOrDefaultAsync(a => a.Slug == slug);
        if (article is null)
            return ApiResponse<NewsArticleDto>.Fail("Article not found.");
        if (!NewsArticleLinksHelper.IsPubliclyVisible(article))
            return ApiResponse<NewsArticleDto>.Fail("Article not found.");

        if (LocalizationHelper.UseEnglish(lang))
            await EnsureNewsTranslationsAsync(new[] { article });

        return ApiResponse<NewsArticleDto>.Ok(article.ToDto(lang));
    }

    public async Task<ApiResponse<NewsArticleDto>> CreateArticleAsync(CreateNewsArticleRequest request, string authorId)
    {
        // A null, empty or unknown category does not fail the create. The article goes under the
        // alphabetically first category instead. If no category exists at all, a "General"
        // category is created and saved in its own SaveChanges.
        var categoryId = request.CategoryId ?? Guid.Empty;
        if (categoryId == Guid.Empty || !await _db.NewsCategories.AnyAsync(c => c.Id == categoryId))
        {
            var fallback = await _db.NewsCategories.OrderBy(c => c.Name).FirstOrDefaultAsync();
            if (fallback is null)
            {
                fallback = new NewsCategory
                {
                    Id = Guid.NewGuid(),
                    Name = "General",
                    Slug = "general",
                    Description = "General news"
                };
                _db.NewsCategories.Add(fallback);
                await _db.SaveChangesAsync();
            }
            categoryId = fallback.Id;
        }

        // An explicit slug is only trimmed, while a derived one goes through Slugify. If either
        // ends up blank, it becomes "article".
        var slug = string.IsNullOrWhiteSpace(request.Slug)
            ? Slugify(request.Title)
            : request.Slug.Trim();

        if (string.IsNullOrWhiteSpace(slug))
            slug = "article";

        // On a clash, six hex characters from a new Guid are appended, turning "my-post" into
        // something like "my-post-4e1a9c".
        if (await _db.NewsArticles.AnyAsync(a => a.Slug == slug))
            slug = $"{slug}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";

        var utcNow = DateTime.UtcNow;
        // On create there is no existing time. A published article with no requested time
        // therefore gets utcNow, and an unpublished one gets null.
        var publishedAt = ResolvePublishedAt(request.PublishedAt, request.IsPublished, utcNow);

        var article = new NewsArticle
        {
            Id = Guid.NewGuid(),
            Title = request.Title.Trim(),
            Slug = slug,
            Summary = request.Summary?.Trim() ?? string.Empty,
            Content = request.Content?.Trim() ?? string.Empty,
            ImageUrl = request.MediaFiles.FirstImageUrl() ?? request.ImageUrl,
            VideoUrl = request.MediaFiles.FirstVideoUrl() ?? request.VideoUrl,
            MediaFilesJson = request.MediaFiles.Serialize(),
            LinksJson = NewsArticleLinksHelper.Serialize(request.Links),
            CategoryId = categoryId,
            AuthorId = authorId,
            IsPublished = request.IsPublished,
            PublishedAt = publishedAt,
            CreatedAt = utcNow,
            UpdatedAt = utcNow
        };

        // Translated before Add so the English fields go into the same insert.
        await _translator.TranslateNewsArticleAsync(article);

        _db.NewsArticles.Add(article);
        await _db.SaveChangesAsync();
        // Only CategoryId was set, so the navigation is loaded explicitly before ToDto reads it.
        await _db.Entry(article).Reference(a => a.Category).LoadAsync();

        return ApiResponse<NewsArticleDto>.Ok(article.ToDto(), "Article created.");
    }

    public async Task<ApiResponse<NewsArticleDto>> UpdateArticleAsync(Guid id, UpdateNewsArticleRequest request)
    {
        var article = await _db.NewsArticles
            .Include(a => a.Category)
            .FirstOrDefaultAsync(a => a.Id == id);
        if (article is null)
            return ApiResponse<NewsArticleDto>.Fail("Article not found.");

        // Unlike create, an unknown category here fails before any field is touched. A null or
        // empty CategoryId leaves the current category unchanged.
        if (request.CategoryId.HasValue &&
            request.CategoryId.Value != Guid.Empty &&
            !await _db.NewsCategories.AnyAsync(c => c.Id == request.CategoryId))
            return ApiResponse<NewsArticleDto>.Fail("Category not found.");

        article.Title = request.Title.Trim();
        article.Summary = request.Summary?.Trim() ?? string.Empty;
        article.Content = request.Content?.Trim() ?? string.Empty;
        article.ImageUrl = request.MediaFiles.FirstImageUrl() ?? request.ImageUrl;
        article.VideoUrl = request.MediaFiles.FirstVideoUrl() ?? request.VideoUrl;
        article.MediaFilesJson = request.MediaFiles.Serialize();
        article.LinksJson = NewsArticleLinksHelper.Serialize(request.Links);
        if (request.CategoryId.HasValue && request.CategoryId.Value != Guid.Empty)
            article.CategoryId = request.CategoryId.Value;
        article.IsPublished = request.IsPublished;
        // The stored publish time is passed in, so saving an already published article again keeps
        // its original time instead of resetting it to now.
        article.PublishedAt = ResolvePublishedAt(
            request.PublishedAt, request.IsPublished, DateTime.UtcNow, article.PublishedAt);
        article.UpdatedAt = DateTime.UtcNow;

        // Translation runs on every update so the English fields follow the edited text.
        await _translator.TranslateNewsArticleAsync(article);

        await _db.SaveChangesAsync();
        await _db.Entry(article).Reference(a => a.Category).LoadAsync();
        return ApiResponse<NewsArticleDto>.Ok(article.ToDto(), "Article updated.");
    }

    public async Task<ApiResponse<bool>> DeleteArticleAsync(Guid id)
    {
        // FindAsync looks the article up by primary key, and may return an entity the context is
        // already tracking.
        var article = await _db.NewsArticles.FindAsync(id);
        if (article is null)
            return ApiResponse<bool>.Fail("Article not found.");

        _db.NewsArticles.Remove(article);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Article deleted.");
    }

    public async Task<ApiResponse<NewsArticleDto>> SetFeaturedArticleAsync(Guid id, bool featured)
    {
        var article = await _db.NewsArticles
            .Include(a => a.Category)
            .FirstOrDefaultAsync(a => a.Id == id);
        if (article is null)
            return ApiResponse<NewsArticleDto>.Fail("Article not found.");

        // Only publicly visible articles can be featured. Removing the flag is allowed for any
        // article.
        if (featured && !NewsArticleLinksHelper.IsPubliclyVisible(article))
            return ApiResponse<NewsArticleDto>.Fail("Only published articles can be featured.");

        if (featured)
        {
            // Every other featured article is cleared first, so after this save no other article
            // is featured.
            var others = await _db.NewsArticles
                .Where(a => a.IsFeatured && a.Id != id)
                .ToListAsync();
            foreach (var other in others)
                other.IsFeatured = false;

            article.IsFeatured = true;
        }
        else
        {
            article.IsFeatured = false;
        }

        // One SaveChanges writes the cleared flags and the new flag together.
        article.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return ApiResponse<NewsArticleDto>.Ok(
            article.ToDto(),
            featured ? "Article set as featured." : "Featured removed.");
    }

    public async Task<ApiResponse<IEnumerable<NewsCategoryDto>>> GetCategoriesAsync(string? lang = null)
    {
        var categories = await _db.NewsCategories.OrderBy(c => c.Name).ToListAsync();
        // Categories missing an English name are translated. The dirty flag limits this to a
        // single save, and only when something changed.
        if (LocalizationHelper.UseEnglish(lang))
        {
            var dirty = false;
            foreach (var category in categories.Where(c => string.IsNullOrWhiteSpace(c.NameEn)))
            {
                await _translator.TranslateNewsCategoryAsync(category);
                dirty = true;
            }

            if (dirty)
                await _db.SaveChangesAsync();
        }

        return ApiResponse<IEnumerable<NewsCategoryDto>>.Ok(
            categories.Select(c => c.ToDto(lang)));
    }

    public async Task<ApiResponse<NewsCategoryDto>> CreateCategoryAsync(CreateNewsCategoryRequest request)
    {
        // The name is trimmed before both the required check and the exact-match duplicate check.
        var name = request.Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
            return ApiResponse<NewsCategoryDto>.Fail("Category name is required.");

        if (await _db.NewsCategories.AnyAsync(c => c.Name == name))
            return ApiResponse<NewsCategoryDto>.Fail("Category name already exists.");

        // An explicit slug is lowercased here, which create-article does not do. A derived slug
        // uses SoftSlugify.
        var slug = string.IsNullOrWhiteSpace(request.Slug)
            ? SoftSlugify(name)
            : request.Slug.Trim().ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(slug))
            slug = "category";

        // Same six-character Guid suffix as for articles when the slug is already taken.
        if (await _db.NewsCategories.AnyAsync(c => c.Slug == slug))
            slug = $"{slug}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";

        var category = new NewsCategory
        {
            Id = Guid.NewGuid(),
            Name = name,
            Slug = slug,
            Description = request.Description
        };

        // Translated before the insert so English values are stored with the new row.
        await _translator.TranslateNewsCategoryAsync(category);

        _db.NewsCategories.Add(category);
        await _db.SaveChangesAsync();

        return ApiResponse<NewsCategoryDto>.Ok(category.ToDto(), "Category created.");
    }

    /// <summary>
    /// Falls back to "cat-" plus eight hex characters when the name yields no usable slug, for
    /// example a name made only of punctuation.
    /// </summary>
    private static string SoftSlugify(string input)
    {
        var slug = Slugify(input);
        if (!string.IsNullOrWhiteSpace(slug))
            return slug;

        return $"cat-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
    }

    /// <summary>
    /// Light pass for lists that translates the title and, when present, the summary one string at
    /// a time. Articles are chosen by NeedsNewsTranslation, so already translated ones cost
    /// nothing.
    /// </summary>
    private async Task EnsureNewsListTranslationsAsync(IEnumerable<NewsArticle> articles)
    {
        var dirty = false;
        foreach (var article in articles.Where(a => a.NeedsNewsTranslation()))
        {
            article.TitleEn = await _translator.TranslateToEnglishAsync(article.Title);
            if (!string.IsNullOrWhiteSpace(article.Summary))
                article.SummaryEn = await _translator.TranslateToEnglishAsync(article.Summary);
            dirty = true;
        }

        if (dirty)
            await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Full pass for single articles: the translator handles the whole article, and the category is
    /// translated only if its English name is blank. Everything is saved once at the end.
    /// </summary>
    private async Task EnsureNewsTranslationsAsync(IEnumerable<NewsArticle> articles)
    {
        var dirty = false;
        foreach (var article in articles.Where(a => a.NeedsNewsTranslation()))
        {
            await _translator.TranslateNewsArticleAsync(article);
            if (article.Category is not null && string.IsNullOrWhiteSpace(article.Category.NameEn))
                await _translator.TranslateNewsCategoryAsync(article.Category);
            dirty = true;
        }

        if (dirty)
            await _db.SaveChangesAsync();
    }

    /// <summary>
    /// An explicit time wins and is relabelled as UTC without converting its value. Otherwise an
    /// unpublished article keeps whatever it had, which is null on create, and a published one
    /// keeps its existing time or takes utcNow.
    /// </summary>
    private static DateTime? ResolvePublishedAt(
        DateTime? requestedAt,
        bool isPublished,
        DateTime utcNow,
        DateTime? existing = null)
    {
        if (requestedAt.HasValue)
            return DateTime.SpecifyKind(requestedAt.Value, DateTimeKind.Utc);
        if (!isPublished)
            return existing;
        return existing ?? utcNow;
    }

    /// <summary>
    /// Lowercases the input and keeps letters and digits, including non-Latin ones. Spaces become
    /// hyphens and every other character is dropped. For example, "Hello, World!  2" becomes
    /// "hello-world--2", which is then collapsed to "hello-world-2".
    /// </summary>
    private static string Slugify(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        var chars = input.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : c == ' ' ? '-' : '\0')
            .Where(c => c != '\0')
            .ToArray();

        var slug = new string(chars);
        // Looped because one Replace turns "---" into "--", so a single pass cannot collapse
        // longer runs.
        while (slug.Contains("--"))
            slug = slug.Replace("--", "-");

        // Removes hyphens left at either end, for example by a title that begins with "- ".
        return slug.Trim('-');
    }
}
