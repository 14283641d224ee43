namespace SubdomainPlatform.Services.Interfaces
{
    /// <summary>
    /// Sends an email to the admin distribution list when domain provisioning fails,
    /// including a link to review step details for the session.
    /// </summary>
    public interface IDomainProvisioningFailureNotificationService
    {
        /// <param name="domain">Generated or resolved domain name (e.g., example.com).</param>
        /// <param name="userEmail">Signed-in user email from session (UserEmailId) for report filter.</param>
        /// <param name="sessionId">Session id for report filter.</param>
        /// <param name="errorMessage">Optional failure detail from the provisioning response.</param>
        Task SendFailureAlertAsync(string domain, string userEmail, string? sessionId, string? errorMessage);
    }
}
