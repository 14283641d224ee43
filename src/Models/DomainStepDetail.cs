/*
 * Holds one stored label/value row of a domain setup step, with its user, session and status
 * fields, and derives the key that groups rows by session, falling back to an email address for
 * rows that carry no session id.
 */
namespace SubdomainPlatform.Models;

/// <summary>
/// Represents a row of domain step detail data.
/// </summary>
public class DomainStepDetail
{
    public int Id { get; set; }
    public int Ref_Step_ID { get; set; }
    public string LabelName { get; set; } = null!;
    public string? LabelValues { get; set; }
    public DateTime CreateDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public int Sequence { get; set; }
    public string? UserEmailID { get; set; }
    public string? DomainUrl { get; set; }
    public string? StepName { get; set; }
    public string? UserSessionID { get; set; }
    public string? SessionId { get; set; }
    public string? Status { get; set; }
    public string? Email { get; set; }

    /// <summary>Session grouping key: UserSessionID (preferred), else SessionId, else email.</summary>
    public string? GetSessionGroupKey()
    {
        var sessionId = !string.IsNullOrWhiteSpace(UserSessionID) ? UserSessionID.Trim() : null;
        if (string.IsNullOrEmpty(sessionId))
            sessionId = !string.IsNullOrWhiteSpace(SessionId) ? SessionId.Trim() : null;
        if (!string.IsNullOrEmpty(sessionId))
            return sessionId;
        
        var email = !string.IsNullOrWhiteSpace(UserEmailID) ? UserEmailID.Trim() : null;
        if (string.IsNullOrEmpty(email))
            email = !string.IsNullOrWhiteSpace(Email) ? Email.Trim() : null;
        if (!string.IsNullOrEmpty(email))
            return "__legacy_email__" + email;
        
        // Null when all four fields are null, empty or whitespace.
        return null;
    }
}
