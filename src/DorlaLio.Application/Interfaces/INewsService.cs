/*
 * Declares the news contract: paged and filtered article listing, lookup by id or slug, create,
 * update, delete, featuring, and categories; the read calls accept an optional lang.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.News;

namespace DorlaLio.Application.Interfaces;

public interface INewsService
{
    /// <summary>
    /// publishedOnly defaults to true, so callers must pass false to include unpublished articles;
    /// search and the date range are optional filters.
    /// </summary>
    Task<ApiResponse<PagedResult<NewsArticleDto>>> GetArticlesAsync(
        int page, int pageSize, bool publishedOnly = true,
        string? search = null, DateTime? fromDate = null, DateTime? toDate = null,
        string? lang = null);
    Task<ApiResponse<NewsArticleDto>> GetArticleByIdAsync(Guid id, string? lang = null);
    Task<ApiResponse<NewsArticleDto>> GetArticleBySlugAsync(string slug, string? lang = null);
    Task<ApiResponse<NewsArticleDto>> CreateArticleAsync(CreateNewsArticleRequest request, string authorId);
    Task<ApiResponse<NewsArticleDto>> UpdateArticleAsync(Guid id, UpdateNewsArticleRequest request);
    Task<ApiResponse<bool>> DeleteArticleAsync(Guid id);
    /// <summary>
    /// One method both sets and clears the featured flag, chosen by the featured argument.
    /// </summary>
    Task<ApiResponse<NewsArticleDto>> SetFeaturedArticleAsync(Guid id, bool featured);
    Task<ApiResponse<IEnumerable<NewsCategoryDto>>> GetCategoriesAsync(string? lang = null);
    Task<ApiResponse<NewsCategoryDto>> CreateCategoryAsync(CreateNewsCategoryRequest request);
}
