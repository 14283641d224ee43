/*
 * Holds bracket-quoted, API-schema-qualified database object names as string constants, so every
 * caller refers to each name through one shared value instead of repeating the string.
 */
namespace SubdomainPlatform.Services
{
    public static class Constants
    {
        public const string GetDomainSwitchValue = "[API].[GetDomainSwitchValue]";
        public const string UserSignUp = "[API].[UserSignUp]";
        public const string UserMasterMapping = "[API].[UserMasterMapping]";
        public const string UserOTPRequest = "[API].[UserOTPRequest]";
        public const string ValidateUserOTP = "[API].[ValidateUserOTP]";
        public const string ImportUserMasterMapping = "[API].[ImportUserMasterMapping]";
    }
}
