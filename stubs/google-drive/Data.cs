// Data types of the Google.Apis.Drive.v3 replacement (see DriveService.cs): only the members the service uses.
namespace Google.Apis.Drive.v3.Data;

/// <summary>
/// Id starts as an empty string here, while the real class leaves it null until set.
/// </summary>
public class File
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public IList<string>? Parents { get; set; }
    public string? MimeType { get; set; }
}

public class Permission
{
    public string? Type { get; set; }
    public string? Role { get; set; }
    public bool? AllowFileDiscovery { get; set; }
}
