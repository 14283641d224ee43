/*
 * Builds a platform-name request from a session's saved form steps and generates names in the
 * background, caching the results per session. The job first reads the session's domain list from
 * PlatformNameCache and, if it is missing or empty, fetches it from the domain service and stores
 * any non-empty result. It then maps selected form steps into a PlatformNameRequest and passes it,
 * with that domain list, to GeneratePlatformNamesWithCachedDomainsAsync. The finally block closes
 * the session's job entry and releases the job token whether the run succeeds, skips, is cancelled
 * or fails.
 */
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Interfaces;
using System;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Http;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Localization;


namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// sessionId keys every cache read and write, while jobToken identifies this run to
        /// EndPlatformNameJob and CancelBackgroundJobToken. Exceptions caught here are logged and
        /// not rethrown.
        /// </summary>
        private async Task RunPlatformNameBackgroundJobAsync(
            string sessionId,
            List<DynamicStepModel> formData,
            string jobToken,
            System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                Console.WriteLine($"[PlatformNameBackgroundJob] Starting background platform name generation for session '{sessionId}'...");

                cancellationToken.ThrowIfCancellationRequested();

                // IDomainService is resolved from a scope created here, so it and its scoped
                // dependencies are disposed when the method exits.
                using var scope = _scopeFactory.CreateScope();
                var domainService = scope.ServiceProvider.GetRequiredService<IDomainService>();

                // Get or fetch existing domains (cache first)
                var domainsCache = PlatformNameCache.GetDomains(sessionId);
                // A null list and an empty list both count as a miss, so an empty domain list is
                // fetched again on every run.
                if (domainsCache == null || domainsCache.Count == 0)
                {
                    Console.WriteLine("[PlatformNameBackgroundJob] No cached domains found, fetching from database...");
                    domainsCache = await domainService.GetAllDomainListFromAllEnvironmentsAsync();

                    if (domainsCache != null && domainsCache.Any())
                    {
                        // Only a non-empty list is stored, so an empty fetch leaves the cache
                        // unset and a later run queries the database again.
                        PlatformNameCache.StoreDomains(sessionId, domainsCache);
                        Console.WriteLine($"[PlatformNameBackgroundJob] Cached {domainsCache.Count} existing domains for session '{sessionId}'.");
                    }
                    else
                    {
                        // domainsCache may still be null or empty here and is passed to generation
                        // as it is.
                        Console.WriteLine("[PlatformNameBackgroundJob] Domain list is empty - platform name generation will still proceed but without de-duplication.");
                    }
                }
                else
                {
                    Console.WriteLine($"[PlatformNameBackgroundJob] Using cached existing domains: {domainsCache.Count} domains for session '{sessionId}'.");
                }

                // In the step map built next, null entries and entries without a StepId are
                // dropped, and for a repeated StepId the first entry in list order wins, so
                // ToDictionary cannot throw on a duplicate key.
                cancellationToken.ThrowIfCancellationRequested();

                // Build form data dictionary by StepId
                var formDataDict = formData
                    .Where(x => x != null && !string.IsNullOrEmpty(x.StepId))
                    .GroupBy(x => x.StepId)
                    .Select(g => g.First())
                    .ToDictionary(x => x.StepId, x => x);

                // Extract step data
                var orgDetails = GetFormDataByStepId(formDataDict, "stp_organizationdetails");
                // Each of these may be null, and every later read uses null checks, so a missing
                // step falls back to a default.
                var industryDetails = GetFormDataByStepId(formDataDict, "stp_industrydetails");
                var usecasesDetails = GetFormDataByStepId(formDataDict, "stp_usecasesdetails");
                var aiSuggestProductDetails = GetFormDataByStepId(formDataDict, "stp_solutionwouldexploredetails");
                var addFeatureDetails = GetFormDataByStepId(formDataDict, "stp_addfeaturedetails");
                var expectedUserCountDetails = GetFormDataByStepId(formDataDict, "stp_expectedusercountdetails");

                // Extract organization
                var organization = orgDetails?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value ?? string.Empty;

                // Organization is the only required input, and whitespace-only counts as missing;
                // returning here still runs the finally block.
                if (string.IsNullOrWhiteSpace(organization))
                {
                    Console.WriteLine("[PlatformNameBackgroundJob] Organization name not available yet - skipping platform name generation for now.");
                    return;
                }

                // Use cases come from a comma-separated string with blank items removed, so
                // "Training, , Onboarding" becomes ["Training", "Onboarding"]. The product falls
                // back to a fixed default name. ExpectedUserCount becomes 1000 when the step, the
                // field or a valid integer is missing, so "5k" gives 1000.
                var platformNameRequest = new PlatformNameRequest
                {
                    Organization = organization,
                    Industry = industryDetails?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? string.Empty,
                    UseCases = usecasesDetails != null
                        ? GetUseCasesFromFormData(usecasesDetails).Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList()
                        : new List<string>(),
                    SelectedProduct = aiSuggestProductDetails?.Fields?.FirstOrDefault(f => f.Name == "selectedproduct")?.Value ?? "VioletLMS",
                    SelectedFeatures = addFeatureDetails != null
                        ? GetSelectedFeaturesFromFormData(addFeatureDetails)
                        : new List<string>(),
                    ExpectedUserCount = expectedUserCountDetails?.Fields != null
                        ? (int.TryParse(expectedUserCountDetails.Fields.FirstOrDefault(f => f.Name == "ExpectedUserCount")?.Value, out var userCount) ? userCount : 1000)
                        : 1000
                };

                Console.WriteLine($"[PlatformNameBackgroundJob] Generating platform names for Organization='{platformNameRequest.Organization}', Industry='{platformNameRequest.Industry}', ExpectedUsers={platformNameRequest.ExpectedUserCount}...");

                cancellationToken.ThrowIfCancellationRequested();

                // The stopwatch times only the generation call, not the domain fetch or the form
                // parsing.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Generate platform names against the known domains
                var platformNameResponse = await GeneratePlatformNamesWithCachedDomainsAsync(
                    platformNameRequest,
                    domainService,
                    _openAI_API_KEY,
                    domainsCache);

                stopwatch.Stop();

                // Cache the generated platform names
                if (platformNameResponse != null && platformNameResponse.PlatformNames != null && platformNameResponse.PlatformNames.Count > 0)
                {
                    // Names and their generation time are written together, and only when at least
                    // one name came back.
                    PlatformNameCache.StorePlatformNames(sessionId, platformNameResponse);
                    PlatformNameCache.SetPlatformNamesGenerationMs(sessionId, stopwatch.ElapsedMilliseconds);
                    Console.WriteLine($"[PlatformNameBackgroundJob] Successfully generated and cached {platformNameResponse.PlatformNames.Count} platform names for session '{sessionId}' in {stopwatch.ElapsedMilliseconds} ms.");
                }
                else
                {
                    // Nothing is written for a null response or an empty name list.
                    Console.WriteLine("[PlatformNameBackgroundJob] Platform name response was empty or null - nothing cached.");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including from the checkpoints above, is only logged and does not
                // trigger the failure notification.
                Console.WriteLine("[PlatformNameBackgroundJob] Platform name background job was cancelled.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PlatformNameBackgroundJob] Error in platform name background job: {ex.Message}");
                Console.WriteLine($"[PlatformNameBackgroundJob] Stack trace: {ex.StackTrace}");

                // Any other error is reported with this job's source tag, after its message and
                // stack trace are written to the console.
                NotifyOpenAIFailureFromBackground(
                    "PlatformNameBackgroundJob",
                    ex.Message,
                    ex);
            }
            finally
            {
                // Ending the job entry before cancelling its token lets a later run for the same
                // session start, whatever the outcome of this one.
                PlatformNameCache.EndPlatformNameJob(sessionId, jobToken);
                CancelBackgroundJobToken(jobToken, "Platform name background task completed");
            }
        }
    }
}
