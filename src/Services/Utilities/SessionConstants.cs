namespace SubdomainPlatform.Services.Utilities
{
    /// <summary>
    /// Session key constants
    /// </summary>
    public static class SessionConstants
    {
        /// <summary>
        /// Session key name. It equals its own value, so changing the string orphans values already
        /// stored under the old key.
        /// </summary>
        public const string ResolvedPublicBaseUrl = "ResolvedPublicBaseUrl";
    }
}
