/*
 * Declares the asynchronous operations for product and communication-medium recommendations,
 * platform-name generation and branding lookup by organization URL, plus two URL checks that
 * return true or false.
 */
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Models.User;

namespace SubdomainPlatform.Services.Interfaces
{
    public interface IAIRecommendationService
    {
        /// <summary>
        /// Returns a list, so a single request can yield several recommendations.
        /// </summary>
        Task<List<ProductRecommendationResponse>> GetAIRecommendationAsync(ProductRecommendationRequest request);
        Task<PlatformNameResponse> GeneratePlatformNamesAsync(PlatformNameRequest request);
        Task<BrandingResponse> GetBrandingAsync(string orgUrl);
        Task<bool> IsValidImageUrlAsync(string imageUrl);
        Task<bool> IsUrlWorkingAsync(string url);
        Task<CommunicationMediumRecommendationResponse> GetCommunicationMediumRecommendationAsync(CommunicationMediumRecommendationRequest request);
    }
}
