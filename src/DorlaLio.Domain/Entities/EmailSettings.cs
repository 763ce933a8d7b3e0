/*
 * SMTP settings for outgoing email: an on/off switch, host, port, SSL flag, credentials, and the
 * sender address and name.
 */
namespace DorlaLio.Domain.Entities;

public class EmailSettings
{
    public int Id { get; set; }
    public bool IsEnabled { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public bool SmtpUseSsl { get; set; }
    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }
    public string? FromEmail { get; set; }
    public string? FromName { get; set; }
}
