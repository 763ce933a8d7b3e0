namespace DorlaLio.Application.Interfaces;

/// <summary>
/// Sends transactional email (password resets, etc.). Implementations decide
/// the transport — production uses SmtpEmailSender, dev may use a no-op.
/// </summary>
public interface IEmailSender
{
    /// <summary>
    /// Sends an email with a UTF-8 plain-text body. Throws on transport errors;
    /// callers are responsible for swallowing for non-critical flows (e.g.
    /// password reset, where we MUST NOT reveal whether the address exists).
    /// </summary>
    Task SendAsync(string toEmail, string subject, string body,
                   CancellationToken cancellationToken = default);
}
