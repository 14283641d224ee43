using System.Text.RegularExpressions;

namespace SubdomainPlatform.Services.Utilities
{
    /// <summary>
    /// Format checks for e-mail, phone, OTP and domain input
    /// </summary>
    public static class ValidationUtility
    {
        private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.Compiled);
        private static readonly Regex PhoneRegex = new(@"^\+?[0-9]{7,15}$", RegexOptions.Compiled);
        private static readonly Regex OtpRegex = new(@"^[0-9]{6}$", RegexOptions.Compiled);
        private static readonly Regex DomainRegex = new(@"^(?=.{1,253}$)([a-zA-Z0-9]([a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\.)+[a-zA-Z]{2,63}$", RegexOptions.Compiled);

        public static bool IsValidEmail(string? email) =>
            !string.IsNullOrWhiteSpace(email) && EmailRegex.IsMatch(email.Trim());

        // Spaces, dashes, dots and brackets are allowed between digits
        public static bool IsValidPhoneNumber(string? phone) =>
            !string.IsNullOrWhiteSpace(phone) && PhoneRegex.IsMatch(Regex.Replace(phone.Trim(), @"[\s\-\.\(\)]", ""));

        public static bool IsValidOTP(string? otp) =>
            !string.IsNullOrWhiteSpace(otp) && OtpRegex.IsMatch(otp.Trim());

        // A bare host name (no scheme, path or port)
        public static bool IsValidDomain(string? domain) =>
            !string.IsNullOrWhiteSpace(domain) && DomainRegex.IsMatch(domain.Trim());
    }
}
