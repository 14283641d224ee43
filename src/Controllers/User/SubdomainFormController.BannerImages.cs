/*
 * Generates two banner images for a completed multi-step form and records each one against the
 * user's session through the AddModifyDomainStep stored procedure. It reads the form steps from
 * session state, keeps one entry per StepId, and takes the organization and industry fields to
 * build two prompt variants. It requests each banner separately, with up to three attempts. It
 * then writes a row per banner, holding either a normalized image URL or a placeholder entry. It
 * skips all work in compliance mode, when no form data or organization name exists, or when the
 * email or session id is missing. Failures inside the outer try are logged to the console and not
 * rethrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Utilities;
using SubdomainPlatform.Services.Admin;
using SubdomainPlatform.Controllers.Base;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Generates and saves banner images to the database after form completion.
        /// Generates 2 banners using Replicate API and saves them via the AddModifyDomainStep stored procedure.
        /// </summary>
        private async Task GenerateAndSaveBannerImages(IReplicateImageService replicateService)
        {
            // The check runs before the try, so an exception from it reaches the caller. It also
            // stops before any session read, image request or database write happens.
            if (IsComplianceMode())
            {
                Console.WriteLine("[GenerateAndSaveBannerImages] Compliance mode detected - skipping banner generation");
                return;
            }
            try
            {
                Console.WriteLine("[GenerateAndSaveBannerImages] Starting banner image generation...");

                // Get form data from session
                var multiStepData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                // A null or empty array returns here, so no placeholder rows are written for
                // either banner.
                if (multiStepData == null || multiStepData.Length == 0)
                {
                    Console.WriteLine("[GenerateAndSaveBannerImages] No form data found - skipping banner generation");
                    return;
                }

                // Deduplicate steps by StepId
                var stepDictionary = multiStepData
                    .Where(x => x != null && !string.IsNullOrEmpty(x.StepId))
                    .GroupBy(x => x.StepId)
                    .Select(g => g.First())
                    .ToDictionary(x => x.StepId, x => x);
                // Build contexts for prompts
                var userContext = BuildUserImageContext(stepDictionary);

                // Get organization and industry for prompt
                var orgDetails = GetFormDataByStepId(stepDictionary, "stp_organizationdetails");
                // stepDictionary keeps the first entry for each StepId, so ToDictionary cannot
                // throw on duplicate keys. Null steps and steps with an empty StepId were dropped
                // before grouping.
                var industryDetails = GetFormDataByStepId(stepDictionary, "stp_industrydetails");

                // A missing step, null Fields or no field named exactly "Organization" all end as
                // "" through the null-conditional chain. That empty value then triggers the early
                // return below.
                var organizationName = orgDetails?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value ?? "";
                // The industry value is not validated, so an empty one leaves a gap in the prompt
                // text, such as "emphasize  imagery".
                var industryName = industryDetails?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? "";

                // Validate organization name is available for banner generation
                if (string.IsNullOrWhiteSpace(organizationName))
                {
                    Console.WriteLine("[GenerateAndSaveBannerImages] Organization name not found - skipping banner generation");
                    return;
                }

                // Resolve user email for both banner generation and saving
                var userEmail = ResolveUserEmailFromSession("banner-generation");
                // The session's "SessionID" value is tried first, and the cache session id is only
                // used when that value is null or empty.
                var sessionId = HttpContext.Session.GetString("SessionID");
                
                // If session ID is still empty, use cache session ID as fallback
                if (string.IsNullOrEmpty(sessionId))
                {
                    sessionId = GetCacheSessionId();
                }

                // Every saved row is keyed by email and session id, so lacking either one returns
                // before any image service call is made.
                if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(sessionId))
                {
                    Console.WriteLine($"[GenerateAndSaveBannerImages] Cannot generate banners: userEmail={userEmail}, sessionId={sessionId}");
                    return;
                }

                // Always generate new banners (new session = new Ref_Step_ID)
                // No cache lookup - always call Replicate API to generate fresh banners
                Console.WriteLine($"[GenerateAndSaveBannerImages] Generating fresh banners for new session {sessionId} (new Ref_Step_ID will be created)");

                // Build prompts for 2 banners with different variations
                var bannerPrompt1 = "";
                var bannerPrompt2 = "";
                // For an organization named "Riverside School", the title passed with both prompts
                // is "Riverside School Learning Platform".
                var bannerTitle = $"{organizationName} Learning Platform";

                // Banner 1 prompt
                bannerPrompt1 = BuildBannerPrompt(userContext,
                    $"Banner version A: emphasize {industryName} imagery on the left with dramatic lighting and crisp reflections.");

                // Banner 2 prompt
                bannerPrompt2 = BuildBannerPrompt(userContext,
                    $"Banner version B: highlight a {industryName} scene on the right with a wider cinematic frame and cooler lighting accents.");

                // Generate 2 banners using Replicate API with retry logic
                string? banner1ImageUrl = null;
                string? banner2ImageUrl = null;

                // Banner 1 - Generate fresh image via Replicate API (always, regardless of cache)
                Console.WriteLine($"[GenerateAndSaveBannerImages] Generating Banner-1 for: {organizationName} (new session, new Ref_Step_ID)");
                try
                {
                    // A null or whitespace result counts as a failure after the retries. It does
                    // not throw, so it falls through to the placeholder save.
                    banner1ImageUrl = await GenerateBannerImageWithRetry(replicateService, organizationName, bannerTitle, bannerPrompt1, maxAttempts: 3);
                    if (!string.IsNullOrWhiteSpace(banner1ImageUrl))
                    {
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Banner-1 generated: {banner1ImageUrl}");
                    }
                    else
                    {
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Unable to generate Banner-1 after retries");
                    }
                }
                catch (Exception ex) when (ex.Message == "REPLICATE_LOW_CREDITS")
                {
                    // The filter matches the exact message text. This filtered clause must stay
                    // above the unfiltered catch, because a general catch placed first would make
                    // it unreachable.
                    Console.WriteLine($"[GenerateAndSaveBannerImages] Low credits detected during Banner-1 generation");
                    banner1ImageUrl = null;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GenerateAndSaveBannerImages] Error generating Banner-1: {ex.Message}");
                    banner1ImageUrl = null;
                }

                // Banner 2 - Generate fresh image via Replicate API (always, regardless of cache)
                Console.WriteLine($"[GenerateAndSaveBannerImages] Generating Banner-2 for: {organizationName} (new session, new Ref_Step_ID)");
                try
                {
                    // Banner-2 is requested even when Banner-1 failed or reported low credits,
                    // since nothing carries that outcome from the first attempt to this one.
                    banner2ImageUrl = await GenerateBannerImageWithRetry(replicateService, organizationName, bannerTitle, bannerPrompt2, maxAttempts: 3);
                    if (!string.IsNullOrWhiteSpace(banner2ImageUrl))
                    {
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Banner-2 generated: {banner2ImageUrl}");
                    }
                    else
                    {
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Unable to generate Banner-2 after retries");
                    }
                }
                catch (Exception ex) when (ex.Message == "REPLICATE_LOW_CREDITS")
                {
                    Console.WriteLine($"[GenerateAndSaveBannerImages] Low credits detected during Banner-2 generation");
                    banner2ImageUrl = null;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GenerateAndSaveBannerImages] Error generating Banner-2: {ex.Message}");
                    banner2ImageUrl = null;
                }

                // Save banner images (or placeholder entries) to database using stored procedure
                var storedProcedureExecutor = new StoredProcedureExecutor(_context);
                // The base URL is read once and shared by both saves. Trimming removes surrounding
                // whitespace and every trailing slash, and a null or blank value is passed on
                // unchanged.
                var environmentBaseUrl = GetEnvironmentSpecificBaseUrl(false);
                if (!string.IsNullOrWhiteSpace(environmentBaseUrl))
                {
                    environmentBaseUrl = environmentBaseUrl.Trim().TrimEnd('/');
                    Console.WriteLine($"[GenerateAndSaveBannerImages] Using environment-specific base URL for banners: '{environmentBaseUrl}'");
                }

                // Save Banner-1
                if (!string.IsNullOrWhiteSpace(banner1ImageUrl) && !LooksLikePlaceholderImage(banner1ImageUrl))
                {
                    // Only a non-blank URL that does not look like a placeholder image reaches
                    // this branch. Any other value takes the else branch and gets a placeholder
                    // row, so both labels are always written.
                    try
                    {
                        var banner1LabelValues = NormalizeBannerImageUrl(banner1ImageUrl, environmentBaseUrl);
                        // Both banners use Sequence 1 with the same step name, email and session.
                        // They differ only by LabelName and LabelValues, so the label is what
                        // tells the two rows apart.
                        var banner1Parameters = new[]
                        {
                            new SqlParameter("@UserEmailID", userEmail),
                            new SqlParameter("@StepName", AiContentStepName),
                            new SqlParameter("@Sequence", 1),
                            new SqlParameter("@LabelName", "Banner-1"),
                            new SqlParameter("@LabelValues", banner1LabelValues),
                            new SqlParameter("@UserSessionID", sessionId)
                        };

                        // A failed write is caught for this banner alone, so the Banner-2 save is
                        // still attempted.
                        await storedProcedureExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", banner1Parameters);
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Saved Banner-1 to database: {banner1LabelValues}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Error saving Banner-1 to database: {ex.Message}");
                    }
                }
                else
                {
                    Console.WriteLine("[GenerateAndSaveBannerImages] Banner-1 not generated, saving entry with 'No ImageUrl'");
                    // The placeholder row keeps the Banner-1 label present for the session even
                    // when no usable image exists.
                    await SavePlaceholderBannerAsync(storedProcedureExecutor, userEmail, sessionId, "Banner-1");
                }

                // Save Banner-2 (always save, even if placeholder)
                if (!string.IsNullOrWhiteSpace(banner2ImageUrl) && !LooksLikePlaceholderImage(banner2ImageUrl))
                {
                    try
                    {
                        // Normalization uses the same trimmed base URL as Banner-1, so both stored
                        // values take the same form.
                        var banner2LabelValues = NormalizeBannerImageUrl(banner2ImageUrl, environmentBaseUrl);
                        var banner2Parameters = new[]
                        {
                            new SqlParameter("@UserEmailID", userEmail),
                            new SqlParameter("@StepName", AiContentStepName),
                            new SqlParameter("@Sequence", 1),
                            new SqlParameter("@LabelName", "Banner-2"),
                            new SqlParameter("@LabelValues", banner2LabelValues),
                            new SqlParameter("@UserSessionID", sessionId)
                        };

                        // Same stored procedure and key values as Banner-1, with only the label
                        // and value changed.
                        await storedProcedureExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", banner2Parameters);
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Saved Banner-2 to database: {banner2LabelValues}");
                    }
                    catch (Exception ex)
                    {
                        // This error is logged and not rethrown, so the completion message below
                        // is still printed.
                        Console.WriteLine($"[GenerateAndSaveBannerImages] Error saving Banner-2 to database: {ex.Message}");
                    }
                }
                else
                {
                    Console.WriteLine("[GenerateAndSaveBannerImages] Banner-2 not generated, saving entry with 'No ImageUrl'");
                    // This mirrors the Banner-1 fallback, so the session holds a Banner-2 entry
                    // even when generation failed.
                    await SavePlaceholderBannerAsync(storedProcedureExecutor, userEmail, sessionId, "Banner-2");
                }

                // This message is printed even when one or both saves failed, because each save
                // swallows its own exception.
                Console.WriteLine("[GenerateAndSaveBannerImages] Banner image generation and saving completed");
            }
            catch (Exception ex)
            {
                // Unexpected errors end here with the message and stack trace logged. Nothing is
                // rethrown, so the caller continues as if the method succeeded.
                Console.WriteLine($"[GenerateAndSaveBannerImages] Error: {ex.Message}");
                Console.WriteLine($"[GenerateAndSaveBannerImages] Stack trace: {ex.StackTrace}");
            }
        }
    }
}
