/*
 * Read shape of a media asset, with its uploader, upload time, size and deletion state.
 */
namespace DorlaLio.Application.DTOs.Media;

public class MediaAssetDto
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// UploadedByUserId is nullable, so an asset can show no uploader; DeletedAt is nullable and
    /// sits beside IsDeleted.
    /// </summary>
    public string? UploadedByUserId { get; set; }
    public DateTime UploadedAt { get; set; }
    public long SizeBytes { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}
