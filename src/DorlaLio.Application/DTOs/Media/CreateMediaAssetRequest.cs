/*
 * Body for recording a file as a media asset: its name, URL, content type and size in bytes.
 */
namespace DorlaLio.Application.DTOs.Media;

public class CreateMediaAssetRequest
{
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}
