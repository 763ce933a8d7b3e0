/*
 * Sends a plain-text email over SMTP using the EmailSettings row read from the database on each
 * call, so edits to that row apply to the next send. A blank recipient, a missing settings row,
 * disabled sending, or a missing host or sender address each raise InvalidOperationException
 * before any connection is made. Transport errors are logged with the recipient and rethrown.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DorlaLio.Application.Interfaces;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public class SmtpEmailSender : IEmailSender
{
    private readonly AppDbContext _db;
    private readonly ILogger<SmtpEmailSender> _logger;

    public SmtpEmailSender(AppDbContext db, ILogger<SmtpEmailSender> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task SendAsync(string toEmail, string subject, string body, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(toEmail))
            throw new InvalidOperationException("Recipient email is required.");

        // No ordering is applied, so if several settings rows exist, the database decides which
        // one is used.
        var settings = await _db.EmailSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("Email settings are not configured.");

        if (!settings.IsEnabled)
            throw new InvalidOperationException("Email sending is disabled.");

        if (string.IsNullOrWhiteSpace(settings.SmtpHost) || string.IsNullOrWhiteSpace(settings.FromEmail))
            throw new InvalidOperationException("SMTP host and from email are required.");

        using var message = new MailMessage
        {
            From = new MailAddress(settings.FromEmail.Trim(), string.IsNullOrWhiteSpace(settings.FromName) ? null : settings.FromName.Trim()),
            Subject = subject,
            Body = body,
            IsBodyHtml = false
        };
        message.To.Add(toEmail.Trim());

        // A port of zero or below falls back to 587. For example, SmtpPort 0 connects on 587,
        // while 465 is used as given.
        using var client = new SmtpClient(settings.SmtpHost.Trim(), settings.SmtpPort > 0 ? settings.SmtpPort : 587)
        {
            EnableSsl = settings.SmtpUseSsl,
            DeliveryMethod = SmtpDeliveryMethod.Network
        };

        // Credentials are set only when a username is present, and a null password is sent as an
        // empty string.
        if (!string.IsNullOrWhiteSpace(settings.SmtpUsername))
        {
            client.Credentials = new NetworkCredential(
                settings.SmtpUsername.Trim(),
                settings.SmtpPassword ?? string.Empty);
        }

        // A bare throw keeps the original exception and stack trace for the caller. A cancellation
        // is also logged here as an error.
        try
        {
            await client.SendMailAsync(message, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email to {Email}", toEmail);
            throw;
        }
    }
}
