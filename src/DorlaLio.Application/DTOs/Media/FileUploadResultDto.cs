/*
 * Result of a file upload: the stored file's URL, name, content type, size and kind, plus a media
 * asset id.
 */
namespace DorlaLio.Application.DTOs.Media;

public class FileUploadResultDto
{
    public string Url { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>"image", "video" or "document".</summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// MediaAssetId is a plain Guid, so every result carries an asset id.
    /// </summary>
    public Guid MediaAssetId { get; set; }
}
