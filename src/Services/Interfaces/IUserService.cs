using SubdomainPlatform.Models.Entities;

namespace SubdomainPlatform.Services.Interfaces
{
    /// <summary>
    /// Interface for user authentication and session management
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Get domain switch value for validation in SignInSignUp action
        /// </summary>
        /// <param name="domainId">Domain ID</param>
        /// <param name="switchName">Switch name to check</param>
        /// <returns>Switch value</returns>
        Task<string> GetDomainSwitchValueAsync(long domainId, string switchName);

        /// <summary>
        /// User sign up - creates user account
        /// </summary>
        /// <param name="userProfile">User profile information</param>
        /// <returns>Tuple containing (UserId, Status)</returns>
        Task<(long UserId, string Status)> UserSignUpAsync(UserProfile userProfile);

        /// <summary>
        /// Validate user with email and OTP
        /// </summary>
        /// <param name="email">User email address</param>
        /// <param name="otp">One-time password</param>
        /// <returns>True if user validation successful</returns>
        Task<bool> ValidateUserAsync(string email, string otp);

        /// <summary>
        /// Send OTP to user email
        /// </summary>
        /// <param name="email">User email address</param>
        /// <param name="sessionId">Session ID</param>
        /// <returns>True if OTP sent successfully</returns>
        Task<bool> SendOTPAsync(string email, string sessionId);

        /// <summary>
        /// Validate email format and domain
        /// </summary>
        /// <param name="email">Email address to validate</param>
        /// <returns>True if email is valid</returns>
        Task<bool> ValidateEmailAsync(string email);

        /// <summary>
        /// Validate OTP format and timing
        /// </summary>
        /// <param name="otp">OTP to validate</param>
        /// <returns>True if OTP is valid</returns>
        Task<bool> ValidateOTPAsync(string otp);

        /// <summary>
        /// Generate OTP Request Async
        /// </summary>
        /// <param name="ObjRequest">ObjRequest</param>
        /// <returns>String with response code</returns>
        Task<string> UserOTPRequest(ClsOTPRequest ObjRequest);

        /// <summary>
        /// Validate User OTP Request Async
        /// </summary>
        /// <param name="ObjRequest">ObjRequest</param>
        /// <returns>String with response code</returns>
        Task<string> ValidateUserOTP(ClsOTPRequest ObjRequest);
    }
}
