namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Service interface for generating images using OpenAI DALL-E
    /// </summary>
    public interface IReplicateImageService
    {
        /// <summary>
        /// Generate a thumbnail image based on selected topic, name, and description
        /// </summary>
        /// <param name="topic">Selected topic (e.g., Streaming & Media)</param>
        /// <param name="name">Domain name (e.g., Example Media)</param>
        /// <param name="description">Domain description (e.g., Your Gateway to Live TV)</param>
        /// <returns>Image URL from DALL-E</returns>
        Task<string> GenerateThumbnailAsync(string topic, string name, string description);

        /// <summary>
        /// Generate a banner image based on a prompt
        /// </summary>
        /// <param name="prompt">Banner prompt or organization context</param>
        /// <returns>Image URL from DALL-E</returns>
        Task<string> GenerateBannerImageAsync(string prompt);

        /// <summary>
        /// Generate two thumbnail images based on selected topic, name, and description
        /// </summary>
        /// <param name="topic">Selected topic (e.g., Streaming & Media)</param>
        /// <param name="name">Domain name (e.g., Example Media)</param>
        /// <param name="description">Domain description (e.g., Your Gateway to Live TV)</param>
        /// <returns>List of two image URLs from DALL-E</returns>
        Task<List<string>> GenerateTwoThumbnailsAsync(string topic, string name, string description);

        /// <summary>
        /// Generate five thumbnail images based on selected topic, name, and description
        /// </summary>
        /// <param name="topic">Selected topic (e.g., Streaming & Media)</param>
        /// <param name="name">Domain name (e.g., Example Media)</param>
        /// <param name="description">Domain description (e.g., Your Gateway to Live TV)</param>
        /// <returns>List of five image URLs from DALL-E</returns>
        Task<List<string>> GenerateFiveThumbnailsAsync(string topic, string name, string description);

        /// <summary>
        /// Generate two banner images based on a prompt
        /// </summary>
        /// <param name="prompt">Banner prompt or organization context</param>
        /// <returns>List of two image URLs from DALL-E</returns>
        Task<List<string>> GenerateTwoBannersAsync(string prompt);

        /// <summary>
        /// Generate eight thumbnail images based on selected topic, name, and description
        /// </summary>
        /// <param name="topic">Selected topic (e.g., Streaming & Media)</param>
        /// <param name="name">Domain name (e.g., Example Media)</param>
        /// <param name="description">Domain description (e.g., Your Gateway to Live TV)</param>
        /// <returns>List of eight image URLs from DALL-E</returns>
        Task<List<string>> GenerateEightThumbnailsAsync(string topic, string name, string description);

        /// <summary>
        /// Build thumbnail prompt using topic, name, and description
        /// </summary>
        /// <param name="topic">Selected topic</param>
        /// <param name="name">Domain name</param>
        /// <param name="description">Domain description</param>
        /// <returns>Formatted prompt for DALL-E</returns>
        string BuildThumbnailPrompt(string topic, string name, string description);

        /// <summary>
        /// Build banner prompt using organization context and optional OpenAI context fields.
        /// </summary>
        /// <param name="organizationContext">Base organization context.</param>
        /// <param name="organizationName">Optional organization name.</param>
        /// <param name="industry">Optional industry/topic.</param>
        /// <param name="variationNote">Optional variation note (e.g. variation number).</param>
        /// <returns>Formatted prompt for DALL-E.</returns>
        string BuildBannerPrompt(string organizationContext, string? organizationName = null, string? industry = null, string? variationNote = null);
    }
}
