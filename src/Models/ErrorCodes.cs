namespace SubdomainPlatform.Models
{
    /// <summary>
    /// Reusable error codes and messages for API responses. Use these global codes for standardized error handling.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// Clients may match on these literal strings, so changing a value is a breaking change
        /// even when the constant name stays the same.
        /// </summary>
        public const string ValidationError = "VALIDATION_ERROR";
        public const string NotFound = "NOT_FOUND";
        public const string Conflict = "CONFLICT";
        public const string Unauthorized = "UNAUTHORIZED";
        public const string AiServiceError = "AI_SERVICE_ERROR";
        public const string ExternalServiceError = "EXTERNAL_SERVICE_ERROR";
        public const string InternalError = "INTERNAL_ERROR";
    }
}
