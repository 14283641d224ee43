/*
 * Drives the AI-related transitions of a multi-step form wizard, using the ASP.NET Core session to
 * pass data between requests. The product recommender sends the form details to the OpenAI chat
 * completions endpoint and turns every failure or unusable reply into a one-item list naming the
 * LMS product. The communication-medium recommendation is fetched when the earlier step is
 * submitted. Its result, reasoning and elapsed milliseconds are written to session, and the next
 * step's transition handler moves the timing into ViewBag exactly once and copies manual medium
 * selections into a hidden field. Platform names are filled from session first and then from a
 * static cache keyed by the cache session id, with no model call.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System.ComponentModel.DataAnnotations;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Violet.API.DataAccessLayer;

namespace SubdomainPlatform.Controllers.User
{
    /// <summary>
    /// Wizard-step handlers: AI product and communication-medium
    /// recommendations, plus session hydration of manual selections and platform names between
    /// steps.
    /// </summary>
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Ask OpenAI directly which product (VioletLMS or VioletLXP) fits the organization.
        /// Falls back to VioletLMS on any error or unusable answer.
        /// </summary>
        private async Task<List<ProductRecommendationResponse>> GetDirectAIProductRecommendations(ProductRecommendationRequest request)
        {
            // The catch below turns any exception from serialization, the network call or the
            // timeout into the same fallback list, so callers get a list instead of an exception.
            try
            {
                Console.WriteLine($"DEBUG - Request JSON being sent: {JsonSerializer.Serialize(request)}");

                // The system prompt holds the decision rules for the model. Listed sales-type use
                // cases force the LXP product; after that, course count (200 or fewer picks LMS),
                // current provider and industry decide. The model must answer with a bare JSON
                // array of objects carrying ProductName, which is the shape the parse further down
                // expects.
                var systemPrompt = "You are a product recommendation assistant for Violet Learning Platform. You have two products to recommend:\r\n\r\n1. **VioletLMS** - Learning Management System\r\n2. **VioletLXP** - Learning Experience Platform\r\n\r\n**CRITICAL RECOMMENDATION RULES (Follow these EXACTLY):**\r\n\r\n1. **PRIMARY RULE - Use Cases Based:**\r\n   - If use cases contain ANY of these: 'Agent Training', 'Investors Training', 'Distributors Training', 'Sales Training' → ALWAYS recommend VioletLXP\r\n   - This rule takes priority over all other rules\r\n\r\n2. **Secondary Rules (only if primary rule doesn't apply):**\r\n   - If use cases include 'Employee Training' or 'Other':\r\n     - If expected courses ≤ 200 → Recommend VioletLMS\r\n     - If expected courses > 200 → Recommend VioletLXP\r\n\r\n3. **Current LMS Reference (only if primary rule doesn't apply):**\r\n   - If current LMS is 'Yes' and LMS provider is LXP-like (Udemy, Coursera, Percipio, Skillsoft, Pluralsight) → Recommend VioletLXP\r\n   - If current LMS is 'Yes' and LMS provider is traditional LMS (AbsorbLMS, Docebo, LearnUponLMS, Moodle, TalentLMS) → Consider other factors\r\n   - If current LMS is 'No' → Use other logic\r\n\r\n4. **Industry-based Fallback (only if primary rule doesn't apply):**\r\n   - Mature industries (Technology, Finance, Healthcare, Consulting, etc.) → Prefer VioletLXP\r\n   - Traditional industries (Manufacturing, Construction, Agriculture, etc.) → Prefer VioletLMS\r\n   - Default → VioletLMS for new organizations\r\n\r\n**IMPORTANT:** The use cases rule is the PRIMARY rule. If ANY of the specified use cases are present, you MUST recommend VioletLXP regardless of other factors.\r\n\r\n**Response Format:**\r\nReturn ONLY a JSON array with the recommended product(s). Example:\r\n[\r\n  {\r\n    \"ProductName\": \"VioletLXP\"\r\n  }\r\n]\r\n\r\nAlways return exactly this JSON format with no additional text or explanation.";

                // Null optional fields are rendered as "Not specified" so every prompt line has a
                // value, but UseCases has no such default and becomes an empty string when null.
                // Nullable numbers use ?.ToString(), so an ExpectedCourses of 250 becomes "250"
                // and null becomes "Not specified".
                var userPrompt = $"Please recommend the best product based on these details:\r\n\r\nOrganization Name: {request.OrganizationName ?? "Not specified"}\r\nIndustry: {request.Industry ?? "Not specified"}\r\nUse Cases: {request.UseCases}\r\nOrganization URL: {request.OrgURL ?? "Not specified"}\r\nCurrent LMS: {request.CurrentLMS ?? "Not specified"}\r\nLMS Provider: {request.LMSProvider ?? "Not specified"}\r\nNumber of Users: {request.NoOfUser?.ToString() ?? "Not specified"}\r\nExpected Courses: {request.ExpectedCourses?.ToString() ?? "Not specified"}\r\n\r\nReturn the recommendation in the specified JSON format.";

                Console.WriteLine($"DEBUG - Direct AI - Use Cases: {request.UseCases}");
                Console.WriteLine($"DEBUG - Direct AI - Current LMS: {request.CurrentLMS}");

                // An anonymous object serialized by System.Text.Json keeps the lowercase property
                // names the chat completions API reads. Temperature 0.1 keeps answers close to
                // deterministic. max_tokens 200 is enough for the short JSON array, but a longer
                // reply would be cut off, fail to parse and fall back.
                var requestBody = new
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

                var json = JsonSerializer.Serialize(requestBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A new HttpClient is created and disposed on each call. If the 120-second timeout
                // expires, an exception is raised, and the outer catch turns it into the fallback.
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(120);
                    httpClient.DefaultRequestHeaders.Clear();
                    // The default headers are cleared before the bearer token is added, so this is
                    // the only Authorization header sent. The endpoint URL is read from
                    // configuration key OpenAI:ChatCompletionsUrl.
                    httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAI_API_KEY}");

                    var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);
                    Console.WriteLine($"DEBUG - Direct AI - OpenAI API Status Code: {response.StatusCode}");

                    // PostAsync does not throw on error status codes. The body is read for logging
                    // and passed to the failure notifier, and then the LMS fallback is returned.
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        Console.WriteLine($"DEBUG - Direct AI - OpenAI API Error: {errorContent}");
                        _openAIFailureNotification.NotifyOpenAIFailureAsync("DirectAI_ProductRecommendations", errorContent, null, null, response.StatusCode.ToString());
                        return new List<ProductRecommendationResponse> { new ProductRecommendationResponse { ProductName = "VioletLMS" } };
                    }

                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"DEBUG - Direct AI - OpenAI API Response: {responseContent}");

                    // The outer API envelope is parsed first, and only the first choice's message
                    // content is used. An envelope with no choices skips to the fallback after the
                    // using block.
                    var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);
                    if (openAIResponse?.Choices?.Count > 0)
                    {
                        // Trim removes surrounding whitespace only. If the model wraps the array
                        // in a code fence or adds prose, the inner deserialize throws
                        // JsonException and the LMS fallback is returned.
                        var assistantMessage = openAIResponse.Choices[0].Message.Content.Trim();
                        Console.WriteLine($"DEBUG - Direct AI - Assistant Response: {assistantMessage}");

                        try
                        {
                            // A literal JSON null deserializes to null and is replaced by the
                            // fallback, while an empty array [] is returned as an empty list with
                            // no product.
                            var recommendations = JsonSerializer.Deserialize<List<ProductRecommendationResponse>>(assistantMessage);
                            Console.WriteLine($"DEBUG - Direct AI - Parsed Recommendations: {JsonSerializer.Serialize(recommendations)}");
                            return recommendations ?? new List<ProductRecommendationResponse> { new ProductRecommendationResponse { ProductName = "VioletLMS" } };
                        }
                        catch (JsonException jsonEx)
                        {
                            Console.WriteLine($"DEBUG - Direct AI - JSON Parsing Error: {jsonEx.Message}");
                            return new List<ProductRecommendationResponse> { new ProductRecommendationResponse { ProductName = "VioletLMS" } };
                        }
                    }
                }

                // Reached when the envelope parsed but held no choices, or when the envelope
                // itself deserialized to null.
                return new List<ProductRecommendationResponse> { new ProductRecommendationResponse { ProductName = "VioletLMS" } };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DEBUG - Direct AI - Exception: {ex.Message}");
                return new List<ProductRecommendationResponse> { new ProductRecommendationResponse { ProductName = "VioletLMS" } };
            }
        }

        /// <summary>
        /// Handle Communication Medium step transitions: move the persisted AI timing from session to the view
        /// and carry the manual communication medium selections into the step.
        /// </summary>
        private async Task HandleCommunicationMediumTransition(DynamicStepModel step)
        {
            try
            {
                // GetCommunicationMediumRecommendationFromChatGPT writes this timing when the
                // previous step is submitted. Both keys are removed after reading, so the timer is
                // shown once; a reload of this step finds nothing and leaves ViewBag unset.
                var timerMs = HttpContext.Session.GetInt32("AIStepTimerMs_CommunicationMedium");
                if (timerMs.HasValue)
                {
                    ViewBag.AIStepTimerMs = timerMs.Value;
                    // If the timing exists but the label key is missing, a generic label is used.
                    ViewBag.AIStepTimerLabel = HttpContext.Session.GetString("AIStepTimerLabel_CommunicationMedium") ?? "Communication medium";
                    HttpContext.Session.Remove("AIStepTimerMs_CommunicationMedium");
                    HttpContext.Session.Remove("AIStepTimerLabel_CommunicationMedium");
                }

                // Display manual communication medium selections on review page
                var manualSelections = HttpContext.Session.GetString("ManualCommunicationMedium");
                Console.WriteLine($"[COMMUNICATION MEDIUM] Manual selections from session: {manualSelections}");
                ViewData["ManualCommunicationMedium"] = manualSelections;
                
                // If we have a model with fields, add the manual selections as a hidden field
                // so it gets included in the dynamicForm model when form is submitted
                if (step.Fields != null && step.Fields.Count > 0 && !string.IsNullOrEmpty(manualSelections))
                {
                    var manualField = step.Fields.FirstOrDefault(f => f.Name == "ManualCommunicationMedium");
                    if (manualField == null)
                    {
                        manualField = new FieldModel
                        {
                            Name = "ManualCommunicationMedium",
                            Type = "hidden",
                            Value = manualSelections
                        };
                        step.Fields.Add(manualField);
                    }
                    else
                    {
                        manualField.Value = manualSelections;
                    }
                    Console.WriteLine($"[COMMUNICATION MEDIUM] Added hidden field with manual selections: {manualSelections}");
                }
            }
            catch (Exception cmError)
            {
                Console.WriteLine($"[COMMUNICATION MEDIUM] Error processing communication medium step: {cmError.Message}");
                // Error processing communication medium step
            }
        }

        /// <summary>
        /// Get communication medium recommendation from ChatGPT at 16→17 transition.
        /// Called when user submits step 16, before loading step 17.
        /// </summary>
        private async Task GetCommunicationMediumRecommendationFromChatGPT(Dictionary<string, DynamicStepModel> formData, DynamicStepModel? model)
        {
            try
            {
                _logger?.LogDebug("Step 16 to 17 - Generating communication medium recommendation");

                // Extract form data to build API request
                var useCases = GetUseCasesFromFormData(GetFormDataByArrayIndex(formData, 4));
                var expectedUserCountStr = GetFormDataByArrayIndex(formData, 7)?.Fields?.FirstOrDefault(f => f.Name == "ExpectedUserCount")?.Value ?? "1000";
                var selectedMOOCProvider = HttpContext.Session.GetString("SelectedMOOCProvider") ?? "";
                // The virtual classroom value comes from the step being submitted, not from the
                // stored form data. A null model or a missing field gives an empty string.
                var virtualClassroomIntegration = model?.Fields?.FirstOrDefault(f => f.Name == "virtualclassroomintegration")?.Value ?? "";

                // Build API request
                var request = new CommunicationMediumRecommendationRequest
                {
                    UseCases = useCases.Split(',').Select(s => s.Trim()).ToList(),
                    ExpectedUserCount = expectedUserCountStr,
                    SelectedMOOCProvider = selectedMOOCProvider,
                    VirtualClassroomIntegration = virtualClassroomIntegration
                };

                // Call ChatGPT API
                _logger?.LogDebug("Calling OpenAI API for communication medium recommendation");
                // The stopwatch covers only the API call. The elapsed milliseconds go to the email
                // timing record and, cast to int, to session, where the next step's transition
                // handler picks them up.
                var timerSw = System.Diagnostics.Stopwatch.StartNew();
                var response = await GetCommunicationMediumRecommendation(request);
                timerSw.Stop();
                Console.WriteLine($"[AI_TIMER] HandleCommunicationMediumTransition (communication medium) {timerSw.ElapsedMilliseconds} ms");
                RecordAIStepTimingForEmail("Communication medium", timerSw.ElapsedMilliseconds);
                HttpContext.Session.SetInt32("AIStepTimerMs_CommunicationMedium", (int)timerSw.ElapsedMilliseconds);
                HttpContext.Session.SetString("AIStepTimerLabel_CommunicationMedium", "Communication medium");

                // Store results in Session
                HttpContext.Session.SetString("RecommendedCommunicationMedium", response.RecommendedMedium);
                // The recommendation and its reasoning are stored under session keys that later
                // steps read.
                HttpContext.Session.SetString("CommunicationMediumReasoning", response.Reasoning);

                _logger?.LogInformation("Communication medium recommendation generated: {Medium}", response.RecommendedMedium);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Communication medium recommendation failed");
                // Set default fallback
                HttpContext.Session.SetString("RecommendedCommunicationMedium", "Email");
                HttpContext.Session.SetString("CommunicationMediumReasoning", "Default fallback due to API error");
            }
        }

        /// <summary>
        /// Handle Platform Name step transitions.
        /// Platform names are hydrated from session cache or static cache.
        /// If still not ready, they are picked up on page load once the background job has finished.
        /// </summary>
        private async Task HandlePlatformNameTransition()
        {
            try
            {
                _logger?.LogDebug("Platform name step - hydrating platform names from cache/defaults (no synchronous OpenAI call).");

                // Hydration order is session first, then the static PlatformNameCache keyed by the
                // cache session id. No model call is made here.
                var cacheSessionId = GetCacheSessionId();
                var cachedPlatformNames = HttpContext.Session.GetString("PlatformNames");
                var cachedRecommended = HttpContext.Session.GetString("RecommendedPlatformName");

                // Both session keys must be non-empty to return early. If only one is present, the
                // static cache is checked and both keys are written together.
                if (!string.IsNullOrEmpty(cachedPlatformNames) && !string.IsNullOrEmpty(cachedRecommended))
                {
                    _logger?.LogDebug("Using platform names from session cache.");
                    return;
                }

                // A blank cache session id skips the static cache entirely, which leaves the names
                // to be picked up on page load.
                var staticResponse = !string.IsNullOrWhiteSpace(cacheSessionId)
                    ? PlatformNameCache.GetPlatformNames(cacheSessionId)
                    : null;

                // Only a non-empty name list is copied. The names are stored as a JSON array
                // string, and the recommended name is stored as-is.
                if (staticResponse?.PlatformNames != null && staticResponse.PlatformNames.Count > 0)
                {
                    cachedPlatformNames = JsonSerializer.Serialize(staticResponse.PlatformNames);
                    cachedRecommended = staticResponse.RecommendedName;
                    HttpContext.Session.SetString("PlatformNames", cachedPlatformNames);
                    HttpContext.Session.SetString("RecommendedPlatformName", cachedRecommended);
                    _logger?.LogDebug("Platform names loaded from static cache into session.");
                }
                else
                {
                    _logger?.LogDebug("Platform names not ready yet - will wait for background job on page load.");
                }
            }
            catch (Exception pnError)
            {
                // Failures are only logged. Session stays unchanged, so the page-load path can
                // still fill it once the background job has finished.
                _logger?.LogError(pnError, "Platform name transition failed - will retry on page load");
            }
        }

    }
}
