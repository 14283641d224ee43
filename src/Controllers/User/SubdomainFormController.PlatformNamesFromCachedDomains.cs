/*
 * Asks a chat-completions endpoint for learning-platform name suggestions built from an
 * organization's form details, then cleans the reply before returning it. The list of taken names
 * comes from the caller when it has entries, otherwise from the domain service. That list is
 * written into the prompt as names to avoid and used again after the reply to drop matches through
 * IsDuplicateName. The reply is stripped of code fences, parsed, deduplicated by a normalized key,
 * reformatted, and its recommendation is reconciled with the surviving names; every failure path
 * ends in GetDefaultPlatformNames.
 */
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Models.Admin;
using SubdomainPlatform.Services.Interfaces;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using SubdomainPlatform.Controllers.Base;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Generates platform names in the background and returns all 50 names to cache.
        /// This method is used for pre-loading platform names after the form loads.
        /// Excludes existing domains from generated names based on provided cached domains or database check.
        /// </summary>
        private async Task<PlatformNameResponse> GeneratePlatformNamesWithCachedDomainsAsync(PlatformNameRequest request, IDomainService domainService, string openAIKey, List<string>? cachedDomains)
        {
            // Any exception raised inside this block, including a timeout or a null reply field,
            // is caught below and turned into the default list instead of propagating to the
            // caller.
            try
            {
                Console.WriteLine($"DEBUG - Platform Name Generation (Background) - Request: {JsonSerializer.Serialize(request)}");

                // Use cached domains if provided, otherwise fetch from database
                List<string> existingDomains = cachedDomains;
                // An empty cached list is treated like a missing one, so passing an empty list
                // still costs a database query across all environments.
                if (existingDomains == null || !existingDomains.Any())
                {
                    Console.WriteLine($"[GeneratePlatformNamesWithCachedDomainsAsync] No cached domains provided, fetching from database...");
                    existingDomains = await domainService.GetAllDomainListFromAllEnvironmentsAsync();
                }
                else
                {
                    Console.WriteLine($"[GeneratePlatformNamesWithCachedDomainsAsync] Using provided cached domains: {existingDomains.Count} domains");
                }
                
                // The null-conditional count guards against the domain service returning null, in
                // which case the log shows 0 and the filtering steps below are skipped.
                Console.WriteLine($"[GeneratePlatformNamesWithCachedDomainsAsync] Retrieved {existingDomains?.Count ?? 0} existing domains for filtering");
                if (existingDomains != null && existingDomains.Any())
                {
                    // The whole domain list is logged, so this line grows with the number of
                    // existing domains.
                    Console.WriteLine($"[GeneratePlatformNamesWithCachedDomainsAsync] Existing domain names: {string.Join(", ", existingDomains)}");
                }
                
                // Create the prompt for OpenAI
                var systemPrompt = @"You are a creative platform name generator for learning management systems. Generate unique, professional, and memorable platform names based on the organization's details.

**Guidelines for Platform Names:**
1. **Professional & Modern**: Names should sound professional and trustworthy
2. **Learning-Focused**: Incorporate words related to learning, growth, education, or development
3. **Brandable**: Names should be unique and brandable
4. **Length**: 2-3 words maximum, easy to remember
5. **Domain-Friendly**: Consider that these will be used as domain names
6. **Industry-Appropriate**: Consider the organization's industry and use cases
7. **Include Org Variants**: When an organization name is provided, include it directly in a meaningful subset of suggestions (around 20%–40%), e.g., ""<OrgName> Academy"", ""<OrgName> Hub"", ""<OrgName> Learn"".
8. **Ensure Uniqueness**: All suggested names in the list must be unique (no duplicates or trivial variants differing only by spacing, hyphens, or punctuation).
9. **Style Variety**: Mix styles (e.g., with and without org name, abstract brandables like ""SkillForge"", descriptive names like ""Learn Hub"").

**Response Format:**
Return ONLY a JSON object with platform names and a recommended name. Example:
{
  ""PlatformNames"": [""EduFlow"", ""LearnQuest"", ""GrowthHub"", ""SkillForge""],
  ""RecommendedName"": ""EduFlow""
}

Always return exactly this JSON format with no additional text or explanation.";

                // Stays empty when there are no existing domains, so the placeholder in the user
                // prompt collapses to a blank line.
                var existingDomainsInstruction = "";
                if (existingDomains != null && existingDomains.Any())
                {
                    // The same list is embedded verbatim, so the prompt sent to the model grows
                    // with every existing domain.
                    existingDomainsInstruction = $@"

CRITICAL: The following platform names ALREADY EXIST in our database across Dev, UAT, and Production environments:
{string.Join(", ", existingDomains)}

ABSOLUTELY DO NOT generate any names that:
- Match these existing names exactly
- Are similar to these names (e.g., 'LearnAcad' is similar to 'LearningAcademy')
- Have similar phonetics or spelling variations of these names
- Contain the same root words as these names

You MUST generate completely unique and original names that have no resemblance whatsoever to the list above.
";
                }

                // Null text fields are shown as "Not specified", null lists become empty joins,
                // and an ExpectedUserCount of 0 is also shown as "Not specified" rather than as
                // zero.
                var prompt = $@"Please generate 50 unique platform names based on these organization details:

Organization: {request.Organization ?? "Not specified"}
Industry: {request.Industry ?? "Not specified"}
Use Cases: {string.Join(", ", request.UseCases ?? new List<string>())}
Selected Product: {request.SelectedProduct ?? "Not specified"}
Selected Features: {string.Join(", ", request.SelectedFeatures ?? new List<string>())}
Expected User Count: {(request.ExpectedUserCount == 0 ? "Not specified" : request.ExpectedUserCount.ToString())}
{existingDomainsInstruction}

Generate names that reflect the organization's learning goals and industry context.

If an organization name is provided, include at least 10 names that directly incorporate it (e.g., ""{request.Organization} Academy"", ""{request.Organization} Hub"", ""{request.Organization} Learn"").

All 50 names must be unique within the list with no duplicate or near-duplicate variants (differences only in punctuation, hyphens, spacing, or trivial suffixes are not allowed).

Return the response in the specified JSON format with exactly 50 unique platform names in the PlatformNames array.";

                // Logs the full user prompt, including the existing-domain list when present.
                Console.WriteLine($"DEBUG - Platform Name (Background) - OpenAI Request: {prompt}");

                // Prepare OpenAI request
                var openAIRequest = new
                {
                    model = "gpt-4o",
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = prompt }
                    },
                    temperature = 0.8,
                    max_tokens = 1500
                };

                // Anonymous-type property names serialize as written, giving the lowercase
                // chat-completions fields; max_tokens 1500 caps the reply, which must hold all 50
                // names plus the recommendation.
                var json = JsonSerializer.Serialize(openAIRequest);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // A fresh client is created per call and disposed when the method exits; if the
                // 120-second timeout elapses, the resulting exception reaches the outer catch and
                // the defaults are returned.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(120);
                
                // Clear and set default headers
                httpClient.DefaultRequestHeaders.Clear();
                // The key is sent as a bearer token on every request from this client.
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {openAIKey}");

                // The endpoint URL is read from the OpenAI:ChatCompletionsUrl configuration entry
                // on each call.
                var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);

                Console.WriteLine($"DEBUG - Platform Name (Background) - OpenAI API Status Code: {response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The error body is read and logged before notifying, so the notification
                    // carries the API's own error text.
                    Console.WriteLine($"DEBUG - Platform Name (Background) - OpenAI API Error: {errorContent}");
                    
                    // Send notification for platform name generation failure
                    _ = _openAIFailureNotification.NotifyOpenAIFailureAsync(
                        context: "PlatformName_Background",
                        errorMessage: errorContent,
                        httpStatusCode: response.StatusCode.ToString()
                    );
                    
                    // The notification task is discarded rather than awaited, so the defaults are
                    // returned without waiting for it to finish.
                    return GetDefaultPlatformNames();
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"DEBUG - Platform Name (Background) - OpenAI API Response: {responseContent}");

                // A null result or an empty Choices list skips to the default list at the end of
                // the outer try.
                var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);

                if (openAIResponse?.Choices?.Count > 0)
                {
                    // Only the first choice is used; any further choices are ignored.
                    var assistantResponse = openAIResponse.Choices[0].Message.Content.Trim();
                    Console.WriteLine($"DEBUG - Platform Name (Background) - Assistant Response: {assistantResponse}");

                    try
                    {
                        // Remove markdown code blocks if present
                        if (assistantResponse.StartsWith("```json") || assistantResponse.StartsWith("```"))
                        {
                            // Replace removes every fence anywhere in the text, not just at the
                            // edges; for example "```json\n{...}\n```" becomes "{...}". Text that
                            // does not start with a fence is left unchanged.
                            assistantResponse = assistantResponse.Replace("```json", "").Replace("```", "").Trim();
                        }

                        // Malformed JSON throws JsonException, which the inner catch logs before
                        // falling through to the default list.
                        var platformResponse = JsonSerializer.Deserialize<PlatformNameResponse>(assistantResponse);
                        if (platformResponse?.PlatformNames?.Count > 0)
                        {
                            // The model may return more or fewer than 50 names; the count is only
                            // logged, never enforced.
                            Console.WriteLine($"[GeneratePlatformNamesWithCachedDomainsAsync] AI returned {platformResponse.PlatformNames.Count} names");
                            
                            // Post-generation verification: Filter out any exact or near-matches
                            if (existingDomains != null && existingDomains.Any())
                            {
                                // For example, if the model returns 50 names and IsDuplicateName
                                // flags 6 against existing domains, 44 remain for the
                                // deduplication step.
                                var originalCount = platformResponse.PlatformNames.Count;
                                platformResponse.PlatformNames = platformResponse.PlatformNames
                                    .Where(n => !IsDuplicateName(n, existingDomains))
                                    .ToList();
                                    
                                Console.WriteLine($"[GeneratePlatformNamesWithCachedDomainsAsync] Filtered from {originalCount} to {platformResponse.PlatformNames.Count} unique names");
                            }

                            // Deduplicate generated names: normalize for comparison while preserving original formatting when in final output
                            // Names are trimmed, blanks dropped, then grouped by
                            // NormalizeNameForUniqueness; the first name in each group is kept in
                            // AI order, so variants that normalize to the same key collapse to
                            // whichever spelling came first.
                            platformResponse.PlatformNames = platformResponse.PlatformNames
                                .Select(n => n?.Trim())
                                .Where(n => !string.IsNullOrWhiteSpace(n))
                                .GroupBy(n => NormalizeNameForUniqueness(n))
                                .Select(g => g.First())
                                .ToList();

                            // Normalize final output formatting
                            platformResponse.PlatformNames = platformResponse.PlatformNames
                                .Select(n => FormatPlatformName(n))
                                .ToList();

                            // RecommendedName is reformatted and must be one of the filtered
                            // names; otherwise the first of them is recommended.
                            if (!string.IsNullOrWhiteSpace(platformResponse.RecommendedName))
                            {
                                // The recommendation gets the same formatting as the list so the
                                // containment check below compares like with like.
                                platformResponse.RecommendedName = FormatPlatformName(platformResponse.RecommendedName);
                            }
                            // Containment is exact string equality, so a recommendation that was
                            // filtered out or formats differently is replaced by the first
                            // surviving name.
                            if (!platformResponse.PlatformNames.Contains(platformResponse.RecommendedName))
                            {
                                // Yields null only when no names survive, a case the count check
                                // below turns into the default list.
                                platformResponse.RecommendedName = platformResponse.PlatformNames.FirstOrDefault();
                            }

                            Console.WriteLine($"[GeneratePlatformNamesWithCachedDomainsAsync] Final platform names returned: {string.Join(", ", platformResponse.PlatformNames)}");

                            // Filtering and deduplication can empty the list, for example when
                            // every suggestion collides with an existing domain; the method then
                            // falls through to the defaults.
                            if (platformResponse.PlatformNames.Count > 0)
                            {
                                return platformResponse;
                            }
                        }
                    }
                    catch (JsonException jsonEx)
                    {
                        Console.WriteLine($"DEBUG - Platform Name (Background) - JSON Parsing Error: {jsonEx.Message}");
                    }
                }

                // Reached when the reply had no choices, failed to parse, contained no names, or
                // had none left after filtering.
                return GetDefaultPlatformNames();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its type or stack trace.
                Console.WriteLine($"DEBUG - Platform Name (Background) - Exception: {ex.Message}");
                return GetDefaultPlatformNames();
            }
        }
    }
}
