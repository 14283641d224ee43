using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.User;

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

    public Task SendFailureAlertAsync(string domain, string userEmail, string? sessionId, string? errorMessage)
    {
        var body = $"Domain: {domain}\nUser: {userEmail}\nSession: {sessionId}\nError: {errorMessage}\n"
            + $"Step details: /api/DomainApi/domain-step-details/{Uri.EscapeDataString(sessionId ?? "")}";
        return AdminMail.SendAsync(_configuration, _logger, $"Domain provisioning failed: {domain}", body, AdminMail.Recipients(_configuration));
    }
}
