/*
 * Plain data holder for a one-time-password request or its validation, in which every member
 * except the domain id is optional.
 */
namespace SubdomainPlatform.Models.Entities
{
    /// <summary>OTP request and validation data for [API].[UserOTPRequest] and [API].[ValidateUserOTP].</summary>
    public class ClsOTPRequest
    {
        /// <summary>
        /// Non-nullable, so it is 0 whenever the caller leaves it unset.
        /// </summary>
        public long Ref_Domain_ID { get; set; }
        public long? Ref_User_ID { get; set; }
        public string? UserEmail { get; set; }
        public string? UserCode { get; set; }
        public string? PlainOTP { get; set; }
        public string? OTP { get; set; }
        public string? EventIdentifier { get; set; }
        public string? Flag { get; set; }
        public string? UserFieldValue { get; set; }
        public string? UserFieldCode { get; set; }
    }
}
