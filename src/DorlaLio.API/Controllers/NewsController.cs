/*
 * Serves news articles and categories under api/news. There is no class-level authorization, so
 * reads are anonymous and each write carries its own Admin requirement. Reads accept an optional
 * lang, and an article can be looked up by Guid or by slug. A failed single-article lookup gives
 * 404, and every other failure gives 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.News;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/news")]
public class NewsController : ControllerBase
{
    private readonly INewsService _newsService;

    public NewsController(INewsService newsService)
    {
        _newsService = newsService;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetAll(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10,
        [FromQuery] string? search = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] string? lang = null)
    {
        // The third argument is true for every caller not in the Admin role, anonymous callers
        // included, so only an admin identity sends false; paging, search and date bounds pass
        // through unchecked.
        var result = await _newsService.GetArticlesAsync(page, pageSize, !User.IsInRole("Admin"), search, fromDate, toDate, lang);
        return this.ToActionResult(result);
    }

    [HttpGet("{id:guid}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetById(Guid id, [FromQuery] string? lang = null)
    {
        var result = await _newsService.GetArticleByIdAsync(id, lang);
        return this.ToNotFoundResult(result);
    }

    /// <summary>
    /// The literal slug prefix keeps this route from colliding with the {id:guid} route.
    /// </summary>
    [HttpGet("slug/{slug}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetBySlug(string slug, [FromQuery] string? lang = null)
    {
        var result = await _newsService.GetArticleBySlugAsync(slug, lang);
        return this.ToNotFoundResult(result);
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Create([FromBody] CreateNewsArticleRequest request)
    {
        // The author id is the caller's NameIdentifier claim; the ! only silences the nullable
        // warning.
        var result = await _newsService.CreateArticleAsync(request, User.GetUserId()!);
        return this.ToActionResult(result);
    }

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateNewsArticleRequest request)
    {
        var result = await _newsService.UpdateArticleAsync(id, request);
        return this.ToActionResult(result);
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _newsService.DeleteArticleAsync(id);
        return this.ToActionResult(result);
    }

    /// <summary>
    /// The body is a bare JSON boolean such as true rather than an object, and the article id comes
    /// from the route.
    /// </summary>
    [HttpPatch("{id:guid}/featured")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SetFeatured(Guid id, [FromBody] bool featured)
    {
        var result = await _newsService.SetFeaturedArticleAsync(id, featured);
        return this.ToActionResult(result);
    }

    [HttpGet("categories")]
    [AllowAnonymous]
    public async Task<IActionResult> GetCategories([FromQuery] string? lang = null)
    {
        var result = await _newsService.GetCategoriesAsync(lang);
        return this.ToActionResult(result);
    }

    [HttpPost("categories")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CreateCategory([FromBody] CreateNewsCategoryRequest request)
    {
        var result = await _newsService.CreateCategoryAsync(request);
        return this.ToActionResult(result);
    }
}
