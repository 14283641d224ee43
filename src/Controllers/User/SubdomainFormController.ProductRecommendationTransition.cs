/*
 * Builds a product-recommendation request from earlier form steps, awaits AI recommendations for
 * it and stores the recommended product names in session under "AIRecommendedProducts" as a JSON
 * array. If anything in that path throws, the catch writes a one-item fallback list to the same
 * key instead, so later steps can read it either way.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SubdomainPlatform.Models.User;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using SubdomainPlatform.Controllers.Base;
using Microsoft.AspNetCore.Http;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Returns nothing; its only output is the session value. hasCurrentLMS picks "Yes" or "No"
        /// and decides whether LMSProvider is read from model, and a null model leaves the provider
        /// empty.
        /// </summary>
        private async Task HandleProductRecommendationTransitionAsync(Dictionary<string, DynamicStepModel> formData, bool hasCurrentLMS, DynamicStepModel model = null)
        {
            try
            {
                // Form steps are read by fixed array index 2 to 4 and by StepId; absent steps or
                // fields become empty strings. Course and user counts are fixed at 200 and 1000.
                var request = new ProductRecommendationRequest
                {
                    OrganizationName = GetFormDataByArrayIndex(formData, 2)?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value ?? "",
                    Industry = GetFormDataByArrayIndex(formData, 3)?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? "",
                    UseCases = GetUseCasesFromFormData(GetFormDataByArrayIndex(formData, 4)),
                    OrgURL = GetFormDataByStepId(formData, "stp_organizationdetails")?.Fields?.FirstOrDefault(f => f.Name == "Organizationwebsiteurl")?.Value ?? "",
                    CurrentLMS = hasCurrentLMS ? "Yes" : "No",
                    LMSProvider = hasCurrentLMS ? (model?.Fields?.FirstOrDefault(f => f.Name == "LMSProvider")?.Value ?? "") : "",
                    ExpectedCourses = 200,
                    NoOfUser = 1000
                };

                _logger?.LogDebug($"Calling OpenAI API for product recommendations");

                // Any exception from this call, or from the steps after it, skips to the catch.
                var aiResponse = await GetDirectAIProductRecommendations(request);

                // Only names are kept, in response order and with duplicates intact.
                var recommendedProductNames = aiResponse.Select(r => r.ProductName).ToList();

                // An empty response stores "[]" rather than falling back.
                HttpContext.Session.SetString("AIRecommendedProducts", JsonSerializer.Serialize(recommendedProductNames));

                _logger?.LogInformation("AI Recommendations generated: {Recommendations}", string.Join(", ", recommendedProductNames));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"AI recommendation failed");

                // The key is still written after a failure.
                var fallbackProducts = new List<string> { "VioletLMS" };
                HttpContext.Session.SetString("AIRecommendedProducts", JsonSerializer.Serialize(fallbackProducts));
            }
        }
    }
}
