using System.Net.Mail;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Services.Admin;

/// <summary>
/// Mails the admin list (setting Notifications:AdminEmails) that provisioning a domain failed, with the session's
/// details and the path of its step-detail report, over the SMTP server named in the Smtp settings.
/// </summary>
public class DomainProvisioningFailureNotificationService : IDomainProvisioningFailureNotificationService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<DomainProvisioningFailureNotificationService> _logger;

    public DomainProvisioningFailureNotificationService(IConfiguration configuration, ILogger<DomainProvisioningFailureNotificationService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task SendFailureAlertAsync(string domain, string userEmail, string? sessionId, string? errorMessage)
    {
        var recipients = (_configuration.GetSection("Notifications:AdminEmails").Get<List<string>>() ?? new List<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var subject = $"Domain provisioning failed: {domain}";
        if (recipients.Count == 0)
        {
            _logger.LogWarning("No recipients for notification {Subject}", subject);
            return;
        }
        var body = $"Domain: {domain}\nUser: {userEmail}\nSession: {sessionId}\nError: {errorMessage}\n"
            + $"Step details: /api/DomainApi/domain-step-details/{Uri.EscapeDataString(sessionId ?? "")}";
        try
        {
            using var message = new MailMessage { From = new MailAddress(_configuration["Smtp:From"]!), Subject = subject, Body = body };
            recipients.ForEach(message.To.Add);
            using var client = new SmtpClient(_configuration["Smtp:Host"], _configuration.GetValue("Smtp:Port", 25));
            await client.SendMailAsync(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sending notification {Subject} failed", subject);
        }
    }
}
