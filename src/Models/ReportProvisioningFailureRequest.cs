/*
 * Every member is nullable, so a body that lacks any field still binds, with that member left
 * null.
 */
namespace SubdomainPlatform.Models
{
    /// <summary>Body of POST api/DomainApi/report-provisioning-failure.</summary>
    public class ReportProvisioningFailureRequest
    {
        public string? Domain { get; set; }
        public string? UserEmail { get; set; }
        public string? SessionId { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
