/*
 * Exposes HTTP endpoints for ad banners at api/ad-banners. Each endpoint forwards to the banner
 * service and turns the ApiResponse it gets back into a status code through ControllerExtensions.
 * The class requires the Admin role, and only the active-banner listing opts out with
 * AllowAnonymous, so that read is open while every management call stays admin-only.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.AdBanners;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/ad-banners")]
[Authorize(Roles = "Admin")]
public class AdBannersController : ControllerBase
{
    private readonly IAdBannerService _bannerService;

    public AdBannersController(IAdBannerService bannerService)
    {
        _bannerService = bannerService;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetActive([FromQuery] AdBannerPlacement? placement = null)
    {
        // When the placement query parameter is absent it binds to null, and that null reaches the
        // service unchanged; an unrecognised enum name fails model binding, and [ApiController]
        // answers 400 before this line runs.
        var result = await _bannerService.GetActiveBannersAsync(placement);
        return this.ToActionResult(result);
    }

    [HttpGet("all")]
    public async Task<IActionResult> GetAll()
    {
        var result = await _bannerService.GetAllBannersAsync();
        return this.ToActionResult(result);
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var result = await _bannerService.GetByIdAsync(id);
        // Unlike the other actions here, a failed lookup maps to 404 rather than 400.
        return this.ToNotFoundResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateAdBannerRequest request)
    {
        var result = await _bannerService.CreateAsync(request);
        return this.ToActionResult(result);
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateAdBannerRequest request)
    {
        var result = await _bannerService.UpdateAsync(id, request);
        return this.ToActionResult(result);
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _bannerService.DeleteAsync(id);
        return this.ToActionResult(result);
    }
}
