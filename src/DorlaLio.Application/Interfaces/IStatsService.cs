/*
 * Exposes one call returning public platform statistics wrapped in ApiResponse.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Stats;

namespace DorlaLio.Application.Interfaces;

public interface IStatsService
{
    Task<ApiResponse<PlatformStatsDto>> GetPublicStatsAsync();
}
