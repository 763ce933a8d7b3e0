/*
 * Ad banner operations, each returning its result wrapped in ApiResponse.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.AdBanners;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.Interfaces;

public interface IAdBannerService
{
    /// <summary>
    /// The placement filter may be omitted and then defaults to null.
    /// </summary>
    Task<ApiResponse<IEnumerable<AdBannerDto>>> GetActiveBannersAsync(AdBannerPlacement? placement = null);
    Task<ApiResponse<IEnumerable<AdBannerDto>>> GetAllBannersAsync();
    Task<ApiResponse<AdBannerDto>> GetByIdAsync(Guid id);
    Task<ApiResponse<AdBannerDto>> CreateAsync(CreateAdBannerRequest request);
    Task<ApiResponse<AdBannerDto>> UpdateAsync(Guid id, UpdateAdBannerRequest request);
    /// <summary>
    /// Returns a bool result, while the other operations return one banner DTO or a list of them.
    /// </summary>
    Task<ApiResponse<bool>> DeleteAsync(Guid id);
}
