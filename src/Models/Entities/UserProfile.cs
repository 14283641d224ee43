/*
 * Sign-up data holder: the user's details plus an optional list of name pairs linking the user to
 * master data entries.
 */
namespace SubdomainPlatform.Models.Entities
{
    /// <summary>Sign-up data sent to [API].[UserSignUp].</summary>
    public class UserProfile
    {
        public long Ref_Domain_ID { get; set; }
        public string? UserCode { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? MobileNumber { get; set; }
        public string? User_Password { get; set; }
        /// <summary>
        /// A plain bool, so it is false unless set.
        /// </summary>
        public bool IsOTPRequired { get; set; }
        public List<UserMasterMapping>? UserMasters { get; set; }
    }

    /// <summary>
    /// Pairs a master's name with the name of one of its data entries; both are matched by name,
    /// not by id.
    /// </summary>
    public class UserMasterMapping
    {
        public string? UserMaster_Name { get; set; }
        public string? UserMasterData_Name { get; set; }
    }
}
