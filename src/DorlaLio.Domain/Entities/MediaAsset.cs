/*
 * An uploaded file's name, URL, content type and size, with its uploader and upload time,
 * soft-delete fields recording when and by whom, and a display sort order.
 */
namespace DorlaLio.Domain.Entities;

public class MediaAsset
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    // Not a user FK: also holds markers such as "registration" or "payment-receipts/{id}".
    public string? UploadedByUserId { get; set; }
    public DateTime UploadedAt { get; set; }
    public long SizeBytes { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string? DeletedByUserId { get; set; }
    public int DisplaySortOrder { get; set; }
}
