using SubdomainPlatform.Models.User;

namespace SubdomainPlatform.Services.Interfaces;

/// <summary>
/// NotifyOpenAIResultAsync takes the outcome from the payload. The failure and success methods fix
/// the outcome through the method chosen.
/// </summary>
public interface IOpenAIFailureNotificationService
{
    /// <summary>
    /// Notifies admins based on outcome: success, partial warning, or failure.
    /// </summary>
    Task NotifyOpenAIResultAsync(OpenAINotificationPayload payload);

    /// <summary>
    /// The HTTP status code is passed as text and may be null, for example when no response was
    /// received.
    /// </summary>
    Task NotifyOpenAIFailureAsync(
        string context,
        string errorMessage,
        Exception? ex = null,
        string? additionalInfo = null,
        string? httpStatusCode = null);

    Task NotifyOpenAISuccessAsync(string context, string summary, string? additionalInfo = null);

    /// <summary>
    /// Mails the admins, platform support and the user that a background task failed.
    /// </summary>
    Task SendBackgroundTaskFailureNotificationAsync(string taskType, string errorMessage, string? email, string? organizationName);
}
