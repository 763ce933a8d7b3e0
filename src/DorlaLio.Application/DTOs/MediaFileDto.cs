namespace DorlaLio.Application.DTOs;

/// <summary>One image or video attached to a news article, tournament or court (stored as JSON in <c>MediaFilesJson</c>).</summary>
public class MediaFileDto
{
    public string Url { get; set; } = string.Empty;
    /// <summary>"image" or "video".</summary>
    public string Type { get; set; } = "image";
}
