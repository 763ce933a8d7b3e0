/*
 * Shapes for recording a visit and for reporting site traffic: visit, unique-visitor and login
 * counts for today, the week and all time, plus recent login and visit rows.
 */
namespace DorlaLio.Application.DTOs.Analytics;

public class TrackVisitRequest
{
    /// <summary>
    /// Both fields are nullable, so a visit can be sent without a visitor key or a path.
    /// </summary>
    public string? VisitorKey { get; set; }
    public string? Path { get; set; }
}

public class SiteTrafficDto
{
    public TrafficPeriodDto Today { get; set; } = new();
    public TrafficPeriodDto Week { get; set; } = new();
    public TrafficPeriodDto AllTime { get; set; } = new();
    public List<TrafficLoginRowDto> RecentLogins { get; set; } = [];
    public List<TrafficVisitRowDto> RecentVisits { get; set; } = [];
}

public class TrafficPeriodDto
{
    public int Visits { get; set; }
    public int UniqueVisitors { get; set; }
    public int Logins { get; set; }
}

public class TrafficLoginRowDto
{
    public string UserId { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public DateTime OccurredAt { get; set; }
}

public class TrafficVisitRowDto
{
    /// <summary>
    /// VisitorKey is non-null while UserId is nullable, so a row always has a key even when no user
    /// is attached; LoggedIn is a separate field from UserId.
    /// </summary>
    public string VisitorKey { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public bool LoggedIn { get; set; }
    public string? Path { get; set; }
    public DateTime OccurredAt { get; set; }
}
