/*
 * Picks one of two products for an organization by sending its details and a fixed rule set to the
 * configured chat-completions endpoint at low temperature, then returning the parsed JSON array of
 * product names. Both actions go through GetProductRecommendationsFromOpenAI: "recommend" takes
 * the caller's body and requires UseCases, while "test" uses a hard-coded sample. Unreadable model
 * text and missing choices fall back to the first product named in the system prompt. HTTP errors
 * and other exceptions reach the actions, which notify and answer 500. Request fields and raw
 * replies are written to the console along the way.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text;
using System.Text.Json;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Controllers.User
{
    [ApiController]
    [Route("api/[controller]")]
    public class ProductRecommendationController : ControllerBase
    {
        private readonly HttpClient _httpClient;
        private readonly string _openAI_API_KEY;
        private readonly IOpenAIFailureNotificationService _openAIFailureNotification;
        private readonly string OPENAI_API_URL;

        public ProductRecommendationController(HttpClient httpClient, IConfiguration configuration, IOpenAIFailureNotificationService openAIFailureNotification)
        {
            _httpClient = httpClient;
            _openAI_API_KEY = configuration["OpenAI:ApiKey"];
            OPENAI_API_URL = configuration["OpenAI:ChatCompletionsUrl"];
            _openAIFailureNotification = openAIFailureNotification;
        }

        [HttpPost("recommend")]
        public async Task<ActionResult<List<ProductRecommendationResponse>>> RecommendProduct([FromBody] ProductRecommendationRequest request)
        {
            // An empty string is rejected here, but whitespace-only UseCases passes through to the
            // prompt.
            if (request == null || string.IsNullOrEmpty(request.UseCases))
            {
                return BadRequest("UseCases is required");
            }

            try
            {
                var recommendations = await GetProductRecommendationsFromOpenAI(request);
                return Ok(recommendations);
            }
            catch (Exception ex)
            {
                // Unlike the name endpoint, this one turns failures into a 500 response. The
                // exception message goes only to the admins' notice, not to the caller.
                _openAIFailureNotification.NotifyOpenAIFailureAsync("ProductRecommendationController_Recommend", ex.Message, ex);
                return StatusCode(500, "Error getting recommendations");
            }
        }

        /// <summary>
        /// Answers GET api/ProductRecommendation/test with no input. The sample's "Distributors
        /// Training" use case falls under the system prompt's primary rule.
        /// </summary>
        [HttpGet("test")]
        public async Task<ActionResult<List<ProductRecommendationResponse>>> TestRecommendation()
        {
            // Test endpoint with sample data
            var testRequest = new ProductRecommendationRequest
            {
                OrganizationName = "Test Org",
                Industry = "Technology",
                UseCases = "Distributors Training",
                OrgURL = "https://test.com",
                CurrentLMS = "No",
                LMSProvider = "",
                ExpectedCourses = 200,
                NoOfUser = 1000
            };

            try
            {
                var recommendations = await GetProductRecommendationsFromOpenAI(testRequest);
                return Ok(recommendations);
            }
            catch (Exception ex)
            {
                _openAIFailureNotification.NotifyOpenAIFailureAsync("ProductRecommendationController_Test", ex.Message, ex);
                return StatusCode(500, "Error getting recommendations");
            }
        }

        private async Task<List<ProductRecommendationResponse>> GetProductRecommendationsFromOpenAI(ProductRecommendationRequest request)
        {
            // These rules only steer the model. The code does not check the returned product name
            // against them, so whatever name the model gives is passed back to the caller.
            var systemPrompt = @"You are a product recommendation assistant for Violet Learning Platform. You have two products to recommend:

1. **VioletLMS** - Learning Management System
2. **VioletLXP** - Learning Experience Platform

**CRITICAL RECOMMENDATION RULES (Follow these EXACTLY):**

1. **PRIMARY RULE - Use Cases Based:**
   - If use cases contain ANY of these: 'Agent Training', 'Investors Training', 'Distributors Training', 'Sales Training' → ALWAYS recommend VioletLXP
   - This rule takes priority over all other rules

2. **Secondary Rules (only if primary rule doesn't apply):**
   - If use cases include 'Employee Training' or 'Other':
     - If expected courses ≤ 200 → Recommend VioletLMS
     - If expected courses > 200 → Recommend VioletLXP

3. **Current LMS Reference (only if primary rule doesn't apply):**
   - If current LMS is 'Yes' and LMS provider is LXP-like (Udemy, Coursera, Percipio, Skillsoft, Pluralsight) → Recommend VioletLXP
   - If current LMS is 'Yes' and LMS provider is traditional LMS (AbsorbLMS, Docebo, LearnUponLMS, Moodle, TalentLMS) → Consider other factors
   - If current LMS is 'No' → Use other logic

4. **Industry-based Fallback (only if primary rule doesn't apply):**
   - Mature industries (Technology, Finance, Healthcare, Consulting, etc.) → Prefer VioletLXP
   - Traditional industries (Manufacturing, Construction, Agriculture, etc.) → Prefer VioletLMS
   - Default → VioletLMS for new organizations

**IMPORTANT:** The use cases rule is the PRIMARY rule. If ANY of the specified use cases are present, you MUST recommend VioletLXP regardless of other factors.

**Response Format:**
Return ONLY a JSON array with the recommended product(s). Example:
[
  {
    ""ProductName"": ""VioletLXP""
  }
]

Always return exactly this JSON format with no additional text or explanation.";

            // Null optional fields read "Not specified". UseCases is not defaulted because both
            // callers supply it.
            var userPrompt = $@"Please recommend the best product based on these details:

Organization Name: {request.OrganizationName ?? "Not specified"}
Industry: {request.Industry ?? "Not specified"}
Use Cases: {request.UseCases}
Organization URL: {request.OrgURL ?? "Not specified"}
Current LMS: {request.CurrentLMS ?? "Not specified"}
LMS Provider: {request.LMSProvider ?? "Not specified"}
Number of Users: {request.NoOfUser?.ToString() ?? "Not specified"}
Expected Courses: {request.ExpectedCourses?.ToString() ?? "Not specified"}

Return the recommendation in the specified JSON format.";

            // Debug logging to see what use cases are being received
            Console.WriteLine($"DEBUG - Use Cases received: {request.UseCases}");
            Console.WriteLine($"DEBUG - Current LMS: {request.CurrentLMS}");
            Console.WriteLine($"DEBUG - Expected Courses: {request.ExpectedCourses}");

            // A temperature of 0.1 keeps repeated answers for the same input close to identical,
            // so the rule-based choice stays stable.
            var openAIRequest = new
            {
                model = "gpt-4o",
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userPrompt }
                },
                temperature = 0.1,
                max_tokens = 200
            };

            var requestJson = JsonSerializer.Serialize(openAIRequest);
            var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            // The same header reset as in the name controller: clearing first keeps a single
            // Authorization value on the client's default headers.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAI_API_KEY}");

            using var response = await _httpClient.PostAsync(OPENAI_API_URL, content);
            Console.WriteLine($"DEBUG - OpenAI API Status Code: {response.StatusCode}");
            
            if (!response.IsSuccessStatusCode)
            {
                // The body is read on this path only to build the error text.
                var errorContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"DEBUG - OpenAI API Error: {errorContent}");
                // The exception message contains the service's error body, which the action passes
                // on to the admins' failure notice.
                throw new Exception($"OpenAI API error: {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"DEBUG - OpenAI API Response: {responseContent}");
            
            // Invalid outer JSON throws a JsonException here, outside the inner try, so it reaches
            // the action and becomes a 500.
            var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);

            if (openAIResponse?.Choices?.Count > 0)
            {
                // A choice whose message or content is null throws at this point and also ends as
                // a 500 from the action.
                var content_text = openAIResponse.Choices[0].Message.Content.Trim();
                Console.WriteLine($"DEBUG - AI Assistant Response: {content_text}");
                
                // Try to parse the JSON response from OpenAI
                try
                {
                    // The reply must be a bare JSON array of objects. System.Text.Json matches
                    // property names case-sensitively by default, so a "productName" key would
                    // leave ProductName unset rather than fail.
                    var recommendations = JsonSerializer.Deserialize<List<ProductRecommendationResponse>>(content_text);
                    Console.WriteLine($"DEBUG - Parsed Recommendations: {JsonSerializer.Serialize(recommendations)}");
                    // A literal null reply deserializes to null and is replaced by the single
                    // default product.
                    return recommendations ?? new List<ProductRecommendationResponse>
                    {
                        new ProductRecommendationResponse { ProductName = "VioletLMS" }
                    };
                }
                catch (JsonException jsonEx)
                {
                    Console.WriteLine($"DEBUG - JSON Parsing Error: {jsonEx.Message}");
                    return new List<ProductRecommendationResponse>
                    {
                        new ProductRecommendationResponse { ProductName = "VioletLMS" }
                    };
                }
            }

            // This is reached when the response has no choices or a null Choices list.
            return new List<ProductRecommendationResponse>
            {
                new ProductRecommendationResponse { ProductName = "VioletLMS" }
            };
        }
    }
}
