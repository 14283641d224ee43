/*
 * Two background jobs for this controller that fill a per-session entry in PlatformNameCache,
 * keyed by a session id. FetchDomainsInBackground opens its own DI scope and loads the domain list
 * from all environments, caching it when the list is non-empty. If the form data names an
 * organization and an OpenAI key is set, it then builds a PlatformNameRequest and generates names
 * against that same list. GeneratePlatformNamesInBackground builds a fuller request and reads
 * domains from the cache that the first job writes. Both store any non-empty result together with
 * its generation time, and both only log failures.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.User;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController

    {
        /// <summary>
        /// Background task to fetch existing domains and generate platform names
        /// </summary>
        private async Task FetchDomainsInBackground(string sessionId, string subdomain, DynamicStepModel model, DynamicStepModel[] formData)
        {
            // Every exception in the body is written to the console and swallowed, so the returned
            // Task completes successfully even when the domain fetch or name generation fails.
            try
            {
                Console.WriteLine("[OTP Validation] Starting background job: fetch existing domains + generate platform names...");

                // The scope is declared with using var, so it and the domain service resolved from
                // it are disposed only when the try block ends, after both awaits.
                using var scope = _scopeFactory.CreateScope();
                var domainService = scope.ServiceProvider.GetRequiredService<IDomainService>();

                // Fetch existing domains using stored procedure
                var existing = await domainService.GetAllDomainListFromAllEnvironmentsAsync();
                // A null or empty result is only logged and nothing is stored for the session, but
                // the same value is still passed to name generation below.
                if (existing != null && existing.Any())
                {
                    // Cache using static class
                    PlatformNameCache.StoreDomains(sessionId, existing);
                    Console.WriteLine($"[OTP Validation] Successfully fetched and cached {existing.Count} existing domains from stored procedure for session {sessionId}");
                }
                else
                {
                    Console.WriteLine("[OTP Validation] No existing domains found or stored procedure returned empty result");
                }

                // Generate platform names in background when we have enough context
                // (organization, industry, use cases, product type, expected user count)
                if (formData != null && formData.Length > 0)
                {
                    // Builds a StepId-to-step map, dropping null steps and blank ids. Duplicates
                    // keep their first occurrence, so ToDictionary cannot throw; steps [A, B, A']
                    // give {A: A, B: B}.
                    var stepLookup = formData
                        .Where(x => x != null && !string.IsNullOrEmpty(x.StepId))
                        .GroupBy(x => x.StepId)
                        .Select(g => g.First())
                        .ToDictionary(x => x.StepId, x => x);

                    // Build request strictly from form data (no dependency on current HttpRequest)
                    var organizationStep = GetFormDataByStepId(stepLookup, "stp_organizationdetails");
                    var industryStep = GetFormDataByStepId(stepLookup, "stp_industrydetails");
                    var expectedUsersStep = GetFormDataByStepId(stepLookup, "stp_expectedusercountdetails");

                    // Any missing step, field list or field yields an empty string, which the next
                    // check treats as no organization.
                    var organization = organizationStep?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value ?? string.Empty;

                    if (!string.IsNullOrWhiteSpace(organization))
                    {
                        // Use cases are split on commas, trimmed and stripped of blanks, so
                        // "Training, ,Onboarding" becomes ["Training","Onboarding"]. Product is
                        // fixed to "VioletLMS" and features left empty here. The user count falls
                        // back to 1000 when the field is missing or not an integer, so "250" gives
                        // 250 and "abc" gives 1000.
                        var platformRequest = new PlatformNameRequest
                        {
                            Organization = organization,
                            Industry = industryStep?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? string.Empty,
                            UseCases = GetUseCasesFromFormData(GetFormDataByStepId(stepLookup, "stp_usecasesdetails")).Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
                            SelectedProduct = "VioletLMS",
                            SelectedFeatures = new List<string>(),
                            ExpectedUserCount = int.TryParse(expectedUsersStep?.Fields?.FirstOrDefault(f => f.Name == "ExpectedUserCount")?.Value, out var count) ? count : 1000
                        };

                        // With a blank key the domains may still be cached, but no names are
                        // generated for the session.
                        if (!string.IsNullOrWhiteSpace(_openAI_API_KEY))
                        {
                            // Ensure platform name generation uses cached domains only
                            var perfSw = Stopwatch.StartNew();
                            // The stopwatch spans only this call, and its elapsed milliseconds are
                            // stored beside the names.
                            var platformNames = await GeneratePlatformNamesWithCachedDomainsAsync(
                                platformRequest,
                                domainService,
                                _openAI_API_KEY,
                                existing);
                            perfSw.Stop();

                            // Cache platform names so frontend can reuse them instantly
                            if (platformNames != null && platformNames.PlatformNames != null && platformNames.PlatformNames.Count > 0)
                            {
                                // Names and timing are stored only when at least one name came
                                // back; a null or empty result stores nothing.
                                PlatformNameCache.StorePlatformNames(sessionId, platformNames);
                                PlatformNameCache.SetPlatformNamesGenerationMs(sessionId, perfSw.ElapsedMilliseconds);
                                Console.WriteLine($"[OTP Validation] Background OpenAI call generated {platformNames.PlatformNames.Count} platform names for session {sessionId} in {perfSw.ElapsedMilliseconds} ms");
                            }
                            else
                            {
                                Console.WriteLine("[OTP Validation] Background OpenAI call returned no platform names");
                            }
                        }
                        else
                        {
                            Console.WriteLine("[OTP Validation] OpenAI API key is not configured - skipping background platform name generation.");
                        }
                    }
                    else
                    {
                        Console.WriteLine("[OTP Validation] Organization name not available yet - skipping background platform name generation.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Background] Error in background task (domains + platform names): {ex.Message}");
                Console.WriteLine($"[Background] Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Background task to generate platform names from the form data
        /// Uses pre-fetched domains from the static cache
        /// </summary>
        private async Task GeneratePlatformNamesInBackground(
            string bgSessionId,
            DynamicStepModel model,
            DynamicStepModel[] formData,
            IDomainService domainService)
        {
            // As in FetchDomainsInBackground, every exception is logged and swallowed rather than
            // propagated.
            try
            {
                Console.WriteLine("[Background] Starting to generate platform names in background...");

                // Without form data the method returns early and writes nothing to the cache.
                if (formData == null || formData.Length == 0)
                {
                    Console.WriteLine("[Background] No form data available for platform name generation");
                    return;
                }

                var stepLookup = formData
                    .Where(x => x != null && !string.IsNullOrEmpty(x.StepId))
                    .GroupBy(x => x.StepId)
                    .Select(g => g.First())
                    .ToDictionary(x => x.StepId, x => x);

                // Only the organization step falls back to the passed-in model; every other
                // missing step leaves its request field at the default below.
                var organizationStep = GetFormDataByStepId(stepLookup, "stp_organizationdetails") ?? model;
                var industryStep = GetFormDataByStepId(stepLookup, "stp_industrydetails");
                var useCasesStep = GetFormDataByStepId(stepLookup, "stp_usecasesdetails");
                var productStep = GetFormDataByStepId(stepLookup, "stp_solutionwouldexploredetails");
                var featuresStep = GetFormDataByStepId(stepLookup, "stp_addfeaturedetails");
                var expectedUsersStep = GetFormDataByStepId(stepLookup, "stp_expectedusercountdetails");

                // Unlike the other job, this request reads the product from the "selectedproduct"
                // field (default "VioletLMS") and the features from their step. It is built and
                // sent even when the organization is blank. Use-case splitting and the 1000
                // user-count fallback work as in FetchDomainsInBackground.
                var originalRequest = new PlatformNameRequest
                {
                    Organization = organizationStep?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value ?? "",
                    Industry = industryStep?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? "",
                    UseCases = GetUseCasesFromFormData(useCasesStep).Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
                    SelectedProduct = productStep?.Fields?.FirstOrDefault(f => f.Name == "selectedproduct")?.Value ?? "VioletLMS",
                    SelectedFeatures = GetSelectedFeaturesFromFormData(featuresStep),
                    ExpectedUserCount = int.TryParse(expectedUsersStep?.Fields?.FirstOrDefault(f => f.Name == "ExpectedUserCount")?.Value, out var count) ? count : 1000
                };

                Console.WriteLine($"[Background] Generating platform names for: Organization={originalRequest.Organization}, Industry={originalRequest.Industry}");

                // Use pre-fetched cached domains (from background fetch task)
                var cachedDomains = PlatformNameCache.GetDomains(bgSessionId);
                // A missing or empty cached list is only logged; that null or empty list is still
                // passed to generation unchanged.
                if (cachedDomains == null || cachedDomains.Count == 0)
                {
                    Console.WriteLine("[Background] No cached domains found in static cache, will fetch during generation");
                }

                // Timing covers only the generation call, not the request building above.
                var perfSw = Stopwatch.StartNew();

                // Generate platform names using cached domains only
                var platformNames = await GeneratePlatformNamesWithCachedDomainsAsync(
                    originalRequest,
                    domainService,
                    _openAI_API_KEY,
                    cachedDomains);
                perfSw.Stop();

                // Only a non-empty result is cached; otherwise the method ends without logging or
                // storing anything.
                if (platformNames != null && platformNames.PlatformNames != null && platformNames.PlatformNames.Count > 0)
                {
                    // Store using static cache
                    PlatformNameCache.StorePlatformNames(bgSessionId, platformNames);
                    PlatformNameCache.SetPlatformNamesGenerationMs(bgSessionId, perfSw.ElapsedMilliseconds);
                    Console.WriteLine($"[Background] Generated and cached {platformNames.PlatformNames.Count} platform names in static cache for session {bgSessionId} in {perfSw.ElapsedMilliseconds} ms");
                }
            }
            catch (Exception ex)
            {
                // Message and stack trace go to the console only; the session keeps whatever the
                // cache already held.
                Console.WriteLine($"[Background] Error generating platform names: {ex.Message}");
                Console.WriteLine($"[Background] Stack trace: {ex.StackTrace}");
            }
        }
    }
}
