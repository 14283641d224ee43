using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Html;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http.Features;
using System.Diagnostics;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models.Admin;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        // Generate 50 AI-powered platform names based on the organization details
        private async Task<PlatformNameResponse> GeneratePlatformNames(PlatformNameRequest request)
        {
            // The outer catch turns exceptions from the domain lookup, the HTTP call and the
            // parsing into the default suggestions instead of letting them reach the caller.
            try
            {
                // Debug: Log the request data
                Console.WriteLine($"DEBUG - Platform Name Generation - Request: {JsonSerializer.Serialize(request)}");
                
                // Get existing domains to ensure uniqueness across all environments
                // First try to get from static cache, then from session, then database
                List<string> existingDomains = null;
                
                // Try to get from static cache first
                var cacheSessionId = GetCacheSessionId();
                // An empty list is treated the same as a miss, so an empty cached entry falls
                // through to the session copy and then to the database.
                existingDomains = PlatformNameCache.GetDomains(cacheSessionId);
                
                // If not in cache, try session
                if (existingDomains == null || existingDomains.Count == 0)
                {
                    // The session copy is a JSON array of strings under "CachedExistingDomains"; a
                    // hit here also refills the static cache for this cache session id.
                    var cachedDomainsJson = HttpContext.Session.GetString("CachedExistingDomains");
                    if (!string.IsNullOrEmpty(cachedDomainsJson))
                    {
                        // Malformed session JSON is only logged, which leaves existingDomains null
                        // so the database lookup below still runs.
                        try
                        {
                            // A stored value of the JSON literal null deserializes to null, so
                            // that case also falls through to the database.
                            existingDomains = System.Text.Json.JsonSerializer.Deserialize<List<string>>(cachedDomainsJson);
                            Console.WriteLine($"[GeneratePlatformNames] Using cached existing domains from session: {existingDomains?.Count ?? 0} domains");
                            // Also update static cache from session
                            if (existingDomains != null && existingDomains.Any())
                            {
                                // Only non-empty lists are stored, which keeps an empty result a
                                // cache miss.
                                PlatformNameCache.StoreDomains(cacheSessionId, existingDomains);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[GeneratePlatformNames] Error deserializing cached domains: {ex.Message}");
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"[GeneratePlatformNames] Using cached existing domains from static cache: {existingDomains.Count} domains");
                }
                
                // If still not found, fetch from database and cache it
                if (existingDomains == null || existingDomains.Count == 0)
                {
                    Console.WriteLine($"[GeneratePlatformNames] No cached domains found, fetching from database...");
                    // The fetched list is cached only when it is non-empty, so an empty result
                    // queries the service again on every call; a null or empty result leaves the
                    // exclusion block out of the prompt and skips the existing-domain filter.
                    existingDomains = await _domainService.GetAllDomainListFromAllEnvironmentsAsync();
                    // Cache the fetched domains in both static cache and session
                    if (existingDomains != null && existingDomains.Any())
                    {
                        PlatformNameCache.StoreDomains(cacheSessionId, existingDomains);
                        // The session is written here but not in the session branch above, because
                        // that branch already read its list from the session.
                        HttpContext.Session.SetString("CachedExistingDomains", System.Text.Json.JsonSerializer.Serialize(existingDomains));
                        Console.WriteLine($"[GeneratePlatformNames] Cached {existingDomains.Count} existing domains in session and static cache");
                    }
                }
                
                Console.WriteLine($"[GeneratePlatformNames] Retrieved {existingDomains?.Count ?? 0} existing domains from all environments (Dev, UAT, Production) for filtering");
                if (existingDomains != null && existingDomains.Any())
                {
                    // Every existing domain is written to the console, so this line grows with the
                    // number of domains.
                    Console.WriteLine($"[GeneratePlatformNames] Existing domain names (across all environments): {string.Join(", ", existingDomains)}");
                }
                
                // Prepare the prompt for OpenAI
                var systemMessage = @"You are a creative platform name generator for learning management systems. Generate unique, professional, and memorable platform names based on the organization's details.

**Guidelines for Platform Names:**
1. **Professional & Modern**: Names should sound professional and trustworthy
2. **Learning-Focused**: Incorporate words related to learning, growth, education, or development
3. **Brandable**: Names should be unique and brandable
4. **Length**: 2-3 words maximum, easy to remember
5. **Domain-Friendly**: Consider that these will be used as domain names
6. **Industry-Appropriate**: Consider the organization's industry and use cases
7. **MUST Contain Org Name**: When an organization name is provided, every suggested platform name (including the RecommendedName) MUST directly contain that exact organization name string in a meaningful way (e.g., ""<OrgName> Academy"", ""<OrgName> Hub"", ""<OrgName> Learn""). Do not generate any name that omits the organization name if it is available.
8. **Ensure Uniqueness**: All suggested names in the list must be unique (no duplicates or trivial variants differing only by spacing, hyphens, or punctuation).
9. **Style Variety**: Within the constraint that the organization name is always included (when provided), mix styles such as ""<OrgName> Academy"", ""<OrgName> Learning Hub"", ""<OrgName> Knowledge Center"", etc.

**Response Format:**
Return ONLY a JSON object with platform names and a recommended name. Example:
{
  ""PlatformNames"": [""EduFlow"", ""LearnQuest"", ""GrowthHub"", ""SkillForge""],
  ""RecommendedName"": ""EduFlow""
}

Always return exactly this JSON format with no additional text or explanation.

If an organization name is provided in the user message, you MUST:
- Ensure that EVERY value in ""PlatformNames"" contains the exact organization name string.
- Ensure that ""RecommendedName"" also contains the exact organization name string.
- Never return any name that does not include the organization name when it is provided.";

                // Null request fields print as "Not specified", but the ?? only catches null, so
                // an empty Organization such as the "" built from form data prints "Organization:
                // " and the later quoted lines read "". A user count of 0 prints "Not specified".
                // The exclusion block appears only when existing domains were found, and it embeds
                // every one of them, so the prompt grows with the domain count.
                var userMessage = $@"Please generate 50 unique platform names based on these organization details:

Organization: {request.Organization ?? "Not specified"}
Industry: {request.Industry ?? "Not specified"}
Use Cases: {string.Join(", ", request.UseCases ?? new List<string>())}
Selected Product: {request.SelectedProduct ?? "Not specified"}
Selected Features: {string.Join(", ", request.SelectedFeatures ?? new List<string>())}
Expected User Count: {(request.ExpectedUserCount == 0 ? "Not specified" : request.ExpectedUserCount.ToString())}
{(existingDomains != null && existingDomains.Any() ? $@"

CRITICAL: The following platform names ALREADY EXIST in our database across Dev, UAT, and Production environments:
{string.Join(", ", existingDomains)}

ABSOLUTELY DO NOT generate any names that:
- Match these existing names exactly
- Are similar to these names (e.g., 'LearnAcad' is similar to 'LearningAcademy')
- Have similar phonetics or spelling variations of these names
- Contain the same root words as these names

You MUST generate completely unique and original names that have no resemblance whatsoever to the list above.
" : "")}

Generate names that reflect the organization's learning goals and industry context.

If an organization name is provided (Organization is not ""Not specified""), then:
- EVERY generated platform name MUST include the organization name string ""{request.Organization}"" somewhere in the name.
- The ""RecommendedName"" MUST also include ""{request.Organization}"".
- Do NOT generate any name that does not contain the organization name.

All 50 names must be unique within the list with no duplicate or near-duplicate variants (differences only in punctuation, hyphens, spacing, or trivial suffixes are not allowed).

Return the response in the specified JSON format with exactly 50 unique platform names in the PlatformNames array.";

                // Debug: Log the prompt being sent
                Console.WriteLine($"DEBUG - Platform Name - OpenAI Request: {userMessage}");
                
                // Call OpenAI API
                var requestData = new
                {
                    model = "gpt-4o",
                    messages = new[]
                    {
                        new { role = "system", content = systemMessage },
                        new { role = "user", content = userMessage }
                    },
                    temperature = 0.8,
                    max_tokens = 1500
                };

                // System.Text.Json keeps the anonymous object's property names as declared, so the
                // body carries model, messages, temperature and max_tokens exactly as spelled.
                var json = System.Text.Json.JsonSerializer.Serialize(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A new client is created for each call and is disposed when the method returns. A
                // request that exceeds the 120-second timeout throws, and the outer catch turns
                // that into the defaults.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(120);
                // The default headers are cleared and then the bearer Authorization header is
                // added. The target URL comes from the "OpenAI:ChatCompletionsUrl" setting;
                // without it the client has no address to post to and throws, which ends in the
                // defaults.
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAI_API_KEY}");
                var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);

                // Debug: Log the API response
                Console.WriteLine($"DEBUG - Platform Name - OpenAI API Status Code: {response.StatusCode}");
                
                // A non-success status ends the attempt at once, and the error body is read for
                // logging and for the notification.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The following notification call's task is discarded rather than awaited, so
                    // the fallback names are returned without waiting for the notification to
                    // finish.
                    Console.WriteLine($"DEBUG - Platform Name - OpenAI API Error: {errorContent}");
                    
                    // OpenAI API failure during Platform Name Generation → notify owner
                    _ = _openAIFailureNotification.NotifyOpenAIFailureAsync(
                        "PlatformName",
                        errorContent,
                        httpStatusCode: response.StatusCode.ToString()
                    );
                    
                    // Fallback to default platform names if AI fails
                    return GetDefaultPlatformNames();
                }

                // The reply body is logged in full before parsing.
                var responseContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"DEBUG - Platform Name - OpenAI API Response: {responseContent}");
                var openAIResponse = System.Text.Json.JsonSerializer.Deserialize<OpenAIResponse>(responseContent);
                
                // A null parse result, a missing Choices list or an empty one skips to the
                // defaults at the end of the method.
                if (openAIResponse?.Choices?.Count > 0)
                {
                    // Only the first choice is used. A null Message or Content throws here and is
                    // handled by the outer catch, not the JsonException handler.
                    var assistantResponse = openAIResponse.Choices[0].Message.Content.Trim();
                    Console.WriteLine($"DEBUG - Platform Name - Assistant Response: {assistantResponse}");

                    // Strip code fences and parse
                    try
                    {
                        // When the reply starts with a fence, every "```json" and "```" is removed
                        // from the whole string, so "```json\n{...}\n```" becomes "{...}". A reply
                        // with text before the fence is left as it is and fails to parse.
                        if (assistantResponse.StartsWith("```json") || assistantResponse.StartsWith("```"))
                        {
                            assistantResponse = assistantResponse.Replace("```json", "").Replace("```", "").Trim();
                        }

                        // Text that is not JSON, or JSON that is incomplete, throws JsonException,
                        // which is caught below and leads to the defaults.
                        var platformNameResponse = System.Text.Json.JsonSerializer.Deserialize<PlatformNameResponse>(assistantResponse);
                        Console.WriteLine($"DEBUG - Platform Name - Parsed Response: {JsonSerializer.Serialize(platformNameResponse)}");
                        
                        // A parsed object with a missing or empty PlatformNames list also falls
                        // through to the defaults, the same as a parse failure.
                        if (platformNameResponse != null && platformNameResponse.PlatformNames?.Count > 0)
                        {
                            Console.WriteLine($"[GeneratePlatformNames] AI returned {platformNameResponse.PlatformNames.Count} names: {string.Join(", ", platformNameResponse.PlatformNames)}");
                            
                            // Filter out any generated domains that already exist in our database
                            if (existingDomains != null && existingDomains.Any())
                            {
                                // originalNames keeps a reference to the list from before
                                // filtering. The filter assigns a new list, so the old one stays
                                // intact and the removed names can be counted from it afterwards.
                                var beforeFilter = platformNameResponse.PlatformNames.Count;
                                var originalNames = platformNameResponse.PlatformNames;
                                
                                // Filter with exact match and case-insensitive comparison
                                platformNameResponse.PlatformNames = platformNameResponse.PlatformNames
                                    .Where(name => !existingDomains.Any(existing => 
                                        string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)))
                                    .ToList();
                                
                                // The existing-domain check is an exact comparison that ignores
                                // case: an existing "learnquest" removes "LearnQuest" but not
                                // "Learn Quest". Each name is compared with every existing domain.
                                Console.WriteLine($"[GeneratePlatformNames] Filtered from {beforeFilter} to {platformNameResponse.PlatformNames.Count} unique names");
                                if (beforeFilter > platformNameResponse.PlatformNames.Count)
                                {
                                    var removed = originalNames
                                        .Where(name => existingDomains.Any(existing => 
                                            string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)))
                                        .ToList();
                                    // Only the number of removed names is logged, not the names
                                    // themselves.
                                    Console.WriteLine($"[GeneratePlatformNames] Duplicate names prevented: {removed.Count} duplicates filtered");
                                }
                            }

                            // Defensive de-duplication against AI output using normalized comparison
                            var beforeDedup = platformNameResponse.PlatformNames.Count;
                            // Names are trimmed and blank or null entries are dropped. They are
                            // then grouped by NormalizeNameForUniqueness, and the first name of
                            // each group is kept. LINQ GroupBy yields groups in order of first
                            // appearance, so the surviving names keep the reply's order. This
                            // normalization compares names only within the list, not against
                            // existing domains.
                            platformNameResponse.PlatformNames = platformNameResponse.PlatformNames
                                .Select(n => n?.Trim())
                                .Where(n => !string.IsNullOrWhiteSpace(n))
                                .GroupBy(n => NormalizeNameForUniqueness(n))
                                .Select(g => g.First())
                                .ToList();
                            
                            // The log reports how many names the normalization removed.
                            if (platformNameResponse.PlatformNames.Count < beforeDedup)
                            {
                                Console.WriteLine($"[GeneratePlatformNames] Removed {beforeDedup - platformNameResponse.PlatformNames.Count} duplicate/near-duplicate names after normalization");
                            }
                            
                            // Format all platform names
                            platformNameResponse.PlatformNames = platformNameResponse.PlatformNames
                                .Select(n => FormatPlatformName(n))
                                .ToList();
                            
                            // RecommendedName goes through neither the existing-domain filter nor
                            // the de-duplication step. It is only formatted, and only when it is
                            // non-blank.
                            if (!string.IsNullOrWhiteSpace(platformNameResponse.RecommendedName))
                            {
                                platformNameResponse.RecommendedName = FormatPlatformName(platformNameResponse.RecommendedName);
                            }

                            // Log the final list
                            Console.WriteLine($"[GeneratePlatformNames] Final platform names returned: {string.Join(", ", platformNameResponse.PlatformNames)}");
                            
                            // The list returned here can hold fewer than 50 names, or none at all
                            // if every name matched an existing domain, because the non-empty
                            // check ran before filtering.
                            return platformNameResponse;
                        }
                    }
                    catch (JsonException ex)
                    {
                        // Only JSON errors are caught here; other exceptions reach the outer
                        // catch. Both paths end in the defaults.
                        Console.WriteLine($"DEBUG - Platform Name - JSON Parsing Error: {ex.Message}");
                    }
                }

                // If parsing fails, return default suggestions
                return GetDefaultPlatformNames();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, without the stack trace.
                Console.WriteLine($"DEBUG - Platform Name - Exception: {ex.Message}");
                return GetDefaultPlatformNames();
            }
        }

        // Method to automatically generate platform names using form step data
        private async Task AutoGeneratePlatformNamesFromFormData(DynamicStepModel[] formData)
        {
            // Each path through this method ends by writing both session keys: fresh names, the
            // hard-coded five-name list, or GetDefaultPlatformNames by way of the generator.
            try
            {
                Console.WriteLine($"Step 12 - Form data count: {formData?.Length ?? 0}");
                
                // With no form data, the generator is not called and the hard-coded list is stored
                // with "ThriveLearn" as the recommendation.
                if (formData == null || formData.Length == 0)
                {
                    Console.WriteLine("Step 12 - No form data available, using defaults");
                    var defaultNames = new List<string> { "ThriveLearn", "IgnitusLMS", "BrightPath", "LearnQuest", "EduFlow" };
                    HttpContext.Session.SetString("PlatformNames", System.Text.Json.JsonSerializer.Serialize(defaultNames));
                    HttpContext.Session.SetString("RecommendedPlatformName", "ThriveLearn");
                    return;
                }

                // Check for null entries in the array
                for (int i = 0; i < formData.Length; i++)
                {
                    // This loop only logs null entries and entries without a StepId; the
                    // dictionary built below leaves those entries out.
                    if (formData[i] == null)
                    {
                        Console.WriteLine($"Step 12 - Found null entry at index {i}");
                    }
                    else if (string.IsNullOrEmpty(formData[i].StepId))
                    {
                        Console.WriteLine($"Step 12 - Found entry with null/empty StepId at index {i}");
                    }
                }

                // Create a dictionary from the array for easier access, filtering out null entries
                var formDataDict = formData
                    .Where(x => x != null && !string.IsNullOrEmpty(x.StepId))
                    .GroupBy(x => x.StepId)
                    .Select(g => g.First()) // Take first occurrence in case of duplicates
                    .ToDictionary(x => x.StepId, x => x);
                
                // Build user image context for Step 12
                var userImageContext = BuildUserImageContext(formDataDict);
                
                // The dictionary holds one entry per non-empty StepId, and the first occurrence
                // wins. Without this grouping, ToDictionary would throw on a repeated step id.
                Console.WriteLine($"Step 12 - Form data dictionary created with {formDataDict.Count} steps");
                
                // Get data from previous steps
                var organizationData = GetFormDataByStepId(formDataDict, "stp_organizationdetails");
                // Each lookup below uses a fixed step id, and a missing step is reported as not
                // found.
                Console.WriteLine($"Step 12 - Organization step found: {organizationData != null}");
                var industryData = GetFormDataByStepId(formDataDict, "stp_industrydetails");
                Console.WriteLine($"Step 12 - Industry step found: {industryData != null}");
                var userCountData = GetFormDataByStepId(formDataDict, "stp_expectedusercountdetails");
                Console.WriteLine($"Step 12 - User count step found: {userCountData != null}");

                // Create request from form data with fallbacks
                var request = new PlatformNameRequest
                {
                    Industry = industryData?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? "",
                    UseCases = GetUseCasesFromFormData(GetFormDataByStepId(formDataDict, "stp_usecasesdetails")).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList(),
                    ExpectedUserCount = int.TryParse(userCountData?.Fields?.FirstOrDefault(f => f.Name == "ExpectedUserCount")?.Value, out var userCount) ? userCount : 0,
                    Organization = organizationData?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value ?? "",
                    OrganizationWebsiteUrl = organizationData?.Fields?.FirstOrDefault(f => f.Name == "Organizationwebsiteurl")?.Value ?? ""
                };

                // In the request above, fields are matched by exact, case-sensitive name, and a
                // missing step or field yields "" rather than null. A user count that does not
                // parse as an int becomes 0. Use cases are split on commas, trimmed, and empty
                // pieces dropped, so "Onboarding, , Compliance" becomes ["Onboarding",
                // "Compliance"].
                Console.WriteLine($"Step 12 - Generating platform names for: Industry={request.Industry}, Organization={request.Organization}, Website={request.OrganizationWebsiteUrl}");
                
                // Generate fresh platform names for the current user
                var platformNameResponse = await GeneratePlatformNames(request);
                
                // Store the generated platform names in session
                HttpContext.Session.SetString("PlatformNames", System.Text.Json.JsonSerializer.Serialize(platformNameResponse.PlatformNames));
                // The recommended name falls back to the first generated name, and to "" when the
                // list is empty.
                HttpContext.Session.SetString("RecommendedPlatformName", platformNameResponse.RecommendedName ?? platformNameResponse.PlatformNames.FirstOrDefault() ?? "");
                
                // The logged count is the number of names after filtering, de-duplication and
                // formatting.
                Console.WriteLine($"Step 12 - Generated {platformNameResponse.PlatformNames.Count} fresh platform names");
            }
            catch (Exception ex)
            {
                // On failure, the message and the stack trace are logged before the hard-coded
                // defaults overwrite both session keys.
                Console.WriteLine($"Error generating platform names from form data: {ex.Message}");
                Console.WriteLine($"Error stack trace: {ex.StackTrace}");
                // Store default platform names on error
                var defaultNames = new List<string> { "ThriveLearn", "IgnitusLMS", "BrightPath", "LearnQuest", "EduFlow" };
                HttpContext.Session.SetString("PlatformNames", System.Text.Json.JsonSerializer.Serialize(defaultNames));
                HttpContext.Session.SetString("RecommendedPlatformName", "ThriveLearn");
            }
        }
    }
}
