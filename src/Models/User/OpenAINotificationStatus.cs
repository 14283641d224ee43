namespace SubdomainPlatform.Models.User;

/// <summary>
/// Outcome classification for OpenAI / external pipeline notifications.
/// </summary>
public enum OpenAINotificationStatus
{
    /// <summary>
    /// Numeric values are set explicitly so stored or serialized numbers keep their meaning.
    /// Reordering or renumbering members would change what existing values mean.
    /// </summary>
    Success = 0,
    Partial = 1,
    Failure = 2
}
