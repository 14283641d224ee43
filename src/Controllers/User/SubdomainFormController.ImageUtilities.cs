/*
 * Handles the images attached to content recommendations, and one course-recommendation endpoint,
 * for the subdomain form controller. Recommendation items are " ~ "-separated strings whose fourth
 * field holds an image path. A set of static checks decides whether that path is a generated
 * upload, a real image, a usable link or a placeholder, and these checks decide which images are
 * written back through the AddModifyDomainObjectRecommendation stored procedure. Thumbnail filling
 * copies each category list and tops up the Course, Library, LP and Assessment lists from fixed
 * thumbnail sets, while the banner helpers read existing banners, retry generation and record a
 * "No ImageUrl" marker. The MOOC endpoint sends a prompt to a configured chat-completions URL,
 * parses the returned JSON array of courses and stores it in the session and the cache; the
 * database helpers log their failures to the console and carry on instead of throwing.
 */
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System;
using System.Text;
using System.Net.Http;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Data;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Violet.API.DataHelper;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models;
using SubdomainPlatform.Services.Utilities;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Writes generated image URLs back onto the saved recommendation records of a session. It
        /// first maps each generated image to a type/object/topic key, then points each URL at the
        /// current environment, then upserts one row per key. It returns without doing anything
        /// when the input is empty, when compliance mode is on, or when no user email or session id
        /// can be found.
        /// </summary>
        private async Task UpdateExistingRecordsWithAIImagesAsync(Dictionary<string, List<string>> processedRecommendations, string sessionId)
        {
            if (processedRecommendations == null || processedRecommendations.Count == 0)
            {
                Console.WriteLine("[UpdateAIImages] No processed recommendations available to update");
                return;
            }

            if (IsComplianceMode())
            {
                Console.WriteLine("[UpdateAIImages] Compliance mode detected - skipping update");
                return;
            }

            var userEmail = ResolveUserEmailFromSession("update-ai-images");
            // The session id comes from the argument first, then from the "SessionID" session
            // value, then from the cache session id, so a caller can target a session other than
            // the current one.
            var sessionIdForDb = sessionId ?? HttpContext.Session.GetString("SessionID");
            
            if (string.IsNullOrEmpty(sessionIdForDb))
            {
                sessionIdForDb = GetCacheSessionId();
            }
            
            if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(sessionIdForDb))
            {
                Console.WriteLine($"[UpdateAIImages] Cannot update: userEmail={userEmail}, sessionId={sessionIdForDb}");
                return;
            }

            try
            {
                // Build a dictionary mapping object names + topic names to AI image URLs
                var objectToAiImageMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                
                foreach (var kvp in processedRecommendations)
                {
                    var key = kvp.Key;
                    // Skip ClassroomTraining as it doesn't have AI images
                    if (string.Equals(key, "ClassroomTraining", StringComparison.OrdinalIgnoreCase))
                        continue;
                    
                    if (kvp.Value == null) continue;
                    
                    foreach (var item in kvp.Value)
                    {
                        // Items with fewer than four " ~ " fields are skipped. For example, "Topic
                        // ~ Object ~ x ~ /uploads/thumbnails/a.png" gives topic "Topic", object
                        // "Object" and image "/uploads/thumbnails/a.png"; the third field is never
                        // read.
                        var parts = item.Split(new[] { " ~ " }, StringSplitOptions.None);
                        if (parts.Length >= 4)
                        {
                            var topicName = parts.ElementAtOrDefault(0) ?? "";
                            var objectName = parts.ElementAtOrDefault(1) ?? "";
                            var rawImagePart = parts.ElementAtOrDefault(3) ?? "";

                            if (string.IsNullOrWhiteSpace(rawImagePart))
                            {
                                continue;
                            }

                            // Only store AI-generated/custom-uploaded images.
                            // External web images are considered generated only if they are in known upload/thumbnails directories.
                            if (IsGeneratedImageAsset(rawImagePart))
                            {
                                // Additional safety check: reject any placeholder or default images
                                if (!rawImagePart.Contains("default-content-thumbnail", StringComparison.OrdinalIgnoreCase) &&
                                    !rawImagePart.Contains("placeholder", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The key joins type, object and topic with the unit
                                    // separator (U+001F), which names do not carry, so the update
                                    // loop can split it back into the same three parts.
                                    var cacheKey = $"{key}\u001f{objectName}\u001f{topicName}";
                                    // The map compares keys case-insensitively. When two items
                                    // share type, object and topic, even if they differ only in
                                    // case, the first image seen is kept and later ones are
                                    // dropped.
                                    if (!objectToAiImageMap.ContainsKey(cacheKey))
                                    {
                                        objectToAiImageMap[cacheKey] = rawImagePart;
                                        Console.WriteLine($"[UpdateAIImages] Mapped {key} '{objectName}' (Topic: '{topicName}') -> {rawImagePart}");
                                    }
                                }
                            }
                        }
                    }
                }

                // With nothing to write, the method stops before it resolves the environment base
                // URL or creates a stored procedure executor.
                if (objectToAiImageMap.Count == 0)
                {
                    Console.WriteLine("[UpdateAIImages] No valid AI-generated images found in processed recommendations");
                    return;
                }

                // Update database records with AI image URLs
                var environmentBaseUrl = GetEnvironmentSpecificBaseUrl();
                var spExecutor = new StoredProcedureExecutor(_context);
                int updatedCount = 0;

                foreach (var kvp in objectToAiImageMap)
                {
                    // Splitting on the unit separator gives back type, object and topic, in the
                    // order in which the key was built above.
                    var parts = kvp.Key.Split('\u001f');
                    if (parts.Length >= 3)
                    {
                        var objectType = parts[0];
                        var objectName = parts[1];
                        var topicName = parts[2];
                        var aiImageUrl = kvp.Value;

                        // IMPORTANT: Ensure AI image URL is environment-specific when we store it
                        if (!string.IsNullOrWhiteSpace(aiImageUrl) && !string.IsNullOrWhiteSpace(environmentBaseUrl))
                        {
                            try
                            {
                                // Relative upload paths get the environment base prepended, with
                                // its trailing slash trimmed, so a base ending in "/" and the path
                                // "/uploads/a.png" join with a single slash.
                                if (aiImageUrl.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase))
                                {
                                    aiImageUrl = environmentBaseUrl.TrimEnd('/') + aiImageUrl;
                                }
                                else if (Uri.TryCreate(aiImageUrl, UriKind.Absolute, out var aiUri))
                                {
                                        var aiHost = aiUri.Host;
                                        var envHost = ExtractHostFromUrl(environmentBaseUrl);
                                        if (ShouldRewriteHost(aiHost, envHost))
                                        {
                                            aiImageUrl = environmentBaseUrl.TrimEnd('/') + aiUri.PathAndQuery;
                                        }
                                    }
                            }
                            catch (Exception urlEx)
                            {
                                Console.WriteLine($"[UpdateAIImages] WARNING: Failed to rewrite image URL: {urlEx.Message}");
                            }
                        }

                        // Only session, step, type, topic, object and image carry data; the other
                        // text fields are sent empty. The object type passes through
                        // NormalizeSlotType, so stored types follow that helper's naming rather
                        // than the raw dictionary key.
                        var spParameters = new SqlParameter[]
                        {
                            new SqlParameter("@UserSessionID", sessionIdForDb),
                            new SqlParameter("@StepName", AiContentStepName),
                            new SqlParameter("@ObjectType", NormalizeSlotType(objectType)),
                            new SqlParameter("@TopicName", topicName),
                            new SqlParameter("@CategoryName", ""),
                            new SqlParameter("@TrainingName", ""), // Not applicable for non-ClassroomTraining objects
                            new SqlParameter("@ObjectName", objectName),
                            new SqlParameter("@ObjectImage", aiImageUrl),
                            new SqlParameter("@ObjectDescription", ""),
                            new SqlParameter("@Sequence", SqlDbType.BigInt),
                            new SqlParameter("@Extra", ""),
                            new SqlParameter("@Extra1", "")
                        };

                        // Each row is upserted on its own, so a failing stored procedure call is
                        // logged and the loop moves on. updatedCount counts only the calls that
                        // returned without throwing.
                        try
                        {
                            await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainObjectRecommendation]", spParameters);
                            updatedCount++;
                            Console.WriteLine($"[UpdateAIImages] Updated {objectType} '{objectName}' (Topic: '{topicName}') with AI image: {aiImageUrl}");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[UpdateAIImages] Error updating {objectType} '{objectName}': {ex.Message}");
                        }
                    }
                }

                Console.WriteLine($"[UpdateAIImages] Successfully updated {updatedCount} records with AI-generated images");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateAIImages] Error updating existing records with AI images: {ex.Message}");
                CalmemexLogger.Append($"[UpdateAIImages] Exception while updating records for session {sessionIdForDb}, user {userEmail}.", ex);
            }
        }

        /// <summary>
        /// Returns a fresh dictionary in which the Course, Library, LP and Assessment lists are
        /// passed through EnsureEnoughImages against that category's fixed thumbnail set.
        /// ClassroomTraining, and any key outside the four, is copied unchanged.
        /// </summary>
        private async Task<(Dictionary<string, List<string>> processed, bool lowCreditsDetected)> GenerateFixedThumbnailsForContentTypesAsync(
            Dictionary<string, List<string>> contentRecommendations,
            IReplicateImageService replicateService,
            string userContext = null)
        {
            // The output dictionary ignores key case, so input keys that differ only in case end
            // up as one entry holding the last such list.
            var processed = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            bool lowCreditsDetected = false;

            // With no recommendations or no image service, nothing is fetched. A null input yields
            // an empty dictionary; otherwise each list is copied, and null lists become empty
            // ones.
            if (contentRecommendations == null || contentRecommendations.Count == 0 || replicateService == null)
            {
                // Return a copy to avoid mutating the original reference unexpectedly
                if (contentRecommendations != null)
                {
                    foreach (var kvp in contentRecommendations)
                    {
                        processed[kvp.Key] = kvp.Value != null
                            ? new List<string>(kvp.Value)
                            : new List<string>();
                    }
                }

                return (processed, lowCreditsDetected);
            }

            // All four thumbnail sets are fetched one after another before the loop. A call that
            // gets this far waits on all four lookups, whether or not their categories appear in
            // the input.
            var courseItem = GetPlaceholderInfo("Course");
            var libraryItem = GetPlaceholderInfo("Library");
            var lpItem = GetPlaceholderInfo("LP");
            var assessmentItem = GetPlaceholderInfo("Assessment");

            var courseThumbs = await GetOrGenerateFixedThumbnailsAsync(courseItem, "Course");
            var libraryThumbs = await GetOrGenerateFixedThumbnailsAsync(libraryItem, "Library");
            var lpThumbs = await GetOrGenerateFixedThumbnailsAsync(lpItem, "LP");
            var assessmentThumbs = await GetOrGenerateFixedThumbnailsAsync(assessmentItem, "Assessment");

            foreach (var kvp in contentRecommendations)
            {
                if (string.Equals(kvp.Key, "ClassroomTraining", StringComparison.OrdinalIgnoreCase))
                {
                    // Intentionally skip ClassroomTraining thumbnails – we want to keep
                    // the existing logic unchanged for that category.
                    processed[kvp.Key] = kvp.Value != null
                        ? new List<string>(kvp.Value)
                        : new List<string>();
                    continue;
                }

                // Key matching is case-insensitive, so "course" or "COURSE" also takes the Course
                // thumbnails.
                if (string.Equals(kvp.Key, "Course", StringComparison.OrdinalIgnoreCase))
                {
                    processed[kvp.Key] = EnsureEnoughImages(kvp.Value, courseThumbs, kvp.Key);
                }
                else if (string.Equals(kvp.Key, "Library", StringComparison.OrdinalIgnoreCase))
                {
                    processed[kvp.Key] = EnsureEnoughImages(kvp.Value, libraryThumbs, kvp.Key);
                }
                else if (string.Equals(kvp.Key, "LP", StringComparison.OrdinalIgnoreCase))
                {
                    processed[kvp.Key] = EnsureEnoughImages(kvp.Value, lpThumbs, kvp.Key);
                }
                else if (string.Equals(kvp.Key, "Assessment", StringComparison.OrdinalIgnoreCase))
                {
                    processed[kvp.Key] = EnsureEnoughImages(kvp.Value, assessmentThumbs, kvp.Key);
                }
                else
                {
                    // Any other categories (if added in the future) are passed through unchanged
                    processed[kvp.Key] = kvp.Value != null
                        ? new List<string>(kvp.Value)
                        : new List<string>();
                }
            }

            return (processed, lowCreditsDetected);
        }

        /// <summary>
        /// Safely gets existing Banner-1 and Banner-2 label values from DomainStepDetails.
        /// This avoids overwriting good images with null/empty values.
        /// </summary>
        private async Task<Dictionary<string, string>> GetExistingBannerImagesAsync(string userEmail, string sessionId)
        {
            // Keys ignore case but keep the label's stored spelling. A blank email or session
            // returns the empty map without touching the database.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(sessionId))
            {
                return result;
            }

            try
            {
                var spExecutor = new StoredProcedureExecutor(_context);
                var spParameters = new SqlParameter[]
                {
                    new SqlParameter("@UserEmailID", userEmail),
                    new SqlParameter("@UserSessionID", sessionId)
                };

                // Returns every step detail for the email and session; filtering by label happens
                // in memory below.
                var details = await spExecutor.ExecuteQueryAsync<DomainStepDetail>(
                    "[API].[GetDomainStepDetails]",
                    spParameters
                );

                foreach (var d in details)
                {
                    if (d == null || string.IsNullOrWhiteSpace(d.LabelName))
                        continue;

                    // Only treat actual image URLs as existing banners
                    if (!LooksLikeUrl(d.LabelValues))
                        continue;

                    // Only Banner-1 and Banner-2 rows whose value passes LooksLikeUrl count. When
                    // a label appears more than once, the first qualifying row wins and later rows
                    // cannot replace it.
                    if (string.Equals(d.LabelName, "Banner-1", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(d.LabelName, "Banner-2", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!result.ContainsKey(d.LabelName))
                        {
                            result[d.LabelName] = d.LabelValues;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read is logged, and whatever was collected before it is returned, so
                // callers treat it the same as missing banners.
                Console.WriteLine($"[GenerateAndSaveBannerImages] Unable to fetch existing banner images: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Treats blank input as a placeholder, so callers that reject placeholders also reject
        /// empty strings. Matching is by substring on the lowercased URL: "placeholder" anywhere,
        /// even in a file name, is enough, and so is "example.com" anywhere in the address.
        /// </summary>
        private static bool LooksLikePlaceholderImage(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return true;
            
            var lower = url.ToLowerInvariant();
            
            // Check for placeholder service URLs
            return lower.Contains("placeholder") || 
                                lower.Contains("/images/logo_placeholder") ||
                                lower.Contains("via.placeholder.com") ||
                                lower.Contains("example.com") ||
                                lower.StartsWith("https://via.placeholder") ||
                                lower.StartsWith("http://via.placeholder");
        }

        /// <summary>
        /// Accepts a URL only when it is not blank and not a placeholder, and, after trimming and
        /// lowercasing, starts with an http or https scheme or with the /uploads/, /static/ or
        /// /images/ roots. For example, " /Images/a.png " passes, while "images/a.png" without a
        /// leading slash fails.
        /// </summary>
        private static bool IsUsableImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;

            // Reject obvious placeholders / stock placeholders
            if (LooksLikePlaceholderImage(url)) return false;

            var lower = url.Trim().ToLowerInvariant();
            // Treat as usable if it looks like a real http(s) URL or a local image asset path
            return lower.StartsWith("http://") ||
                   lower.StartsWith("https://") ||
                   lower.StartsWith("/uploads/") ||
                   lower.StartsWith("/static/") ||
                   lower.StartsWith("/images/");
        }

        /// <summary>
        /// Checks if a URL actually contains an image (not just any URL).
        /// This is stricter than IsUsableImageUrl - it requires an image extension or image path.
        /// </summary>
        private static bool IsActualImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            
            // Reject obvious placeholders
            if (LooksLikePlaceholderImage(url)) return false;

            // The upload-directory test looks at the whole lowercased string, query included. The
            // /static/ test and the extension test use the path with the query and trailing
            // slashes removed.
            var lower = url.Trim().ToLowerInvariant();
            
            // Extract the actual path (remove query parameters and trailing slashes)
            var queryIndex = lower.IndexOf('?');
            // For example, "/img/photo.JPG?v=2" lowercases to "/img/photo.jpg?v=2", is cut to
            // "/img/photo.jpg" and passes on its ".jpg" ending, while "/img/photo" with no
            // extension fails.
            var path = queryIndex >= 0 ? lower.Substring(0, queryIndex) : lower;
            path = path.TrimEnd('/');
            
            // Upload directories always hold images, regardless of the domain.
            if (lower.Contains("/uploads/thumbnails/") ||
                lower.Contains("/uploads/ai-thumbnails/") ||
                lower.Contains("/uploads/banners/"))
            {
                return true; // This is definitely an image from our upload directories
            }
            
            // Also check for "/static/" in the path - these are always images
            if (path.Contains("/static/"))
            {
                return true;
            }
            
            // Otherwise, require an image file extension at the end
            return path.EndsWith(".png") ||
                   path.EndsWith(".jpg") ||
                   path.EndsWith(".jpeg") ||
                   path.EndsWith(".gif") ||
                   path.EndsWith(".webp") ||
                   path.EndsWith(".svg");
        }

        /// <summary>
        /// Checks the raw item as a whole first, then each of its " ~ " fields. A bare image path
        /// and a full recommendation line both count when any field points into a generated upload
        /// directory.
        /// </summary>
        private static bool ContainsGeneratedImageReference(string rawItem)
        {
            if (string.IsNullOrWhiteSpace(rawItem)) return false;

            if (IsGeneratedImageAsset(rawItem))
            {
                return true;
            }

            var parts = rawItem.Split(new[] { " ~ " }, StringSplitOptions.None);
            return parts.Any(IsGeneratedImageAsset);
        }

        /// <summary>
        /// An asset counts as generated only when its normalized path contains the thumbnails,
        /// ai-thumbnails or banners upload directory. Absolute URLs lose their host in
        /// normalization, so the same path on any host matches.
        /// </summary>
        private static bool IsGeneratedImageAsset(string url)
        {
            var normalizedPath = NormalizeImagePathForComparison(url);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return false;
            }

            return normalizedPath.Contains("/uploads/thumbnails/") ||
                   normalizedPath.Contains("/uploads/ai-thumbnails/") ||
                   normalizedPath.Contains("/uploads/banners/");
        }

        /// <summary>
        /// Reduces a URL to a lowercase path for substring checks. Absolute URIs give their
        /// AbsolutePath, dropping scheme, host and query. Other strings are lowercased, have
        /// backslashes turned into slashes and gain a leading slash, so "Uploads\Thumbnails\a.png"
        /// becomes "/uploads/thumbnails/a.png".
        /// </summary>
        private static string NormalizeImagePathForComparison(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            var trimmed = url.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var parsedAbsolute))
            {
                return parsedAbsolute.AbsolutePath.ToLowerInvariant();
            }

            var normalized = trimmed.ToLowerInvariant().Replace("\\", "/");
            if (!normalized.StartsWith("/"))
            {
                normalized = "/" + normalized.TrimStart('/');
            }

            return normalized;
        }

        /// <summary>
        /// Attempts to generate a banner image via Replicate, retrying several times
        /// if the response looks like a placeholder. If all attempts fail or all
        /// responses look like placeholders, returns null.
        /// </summary>
        private async Task<string> GenerateBannerImageWithRetry(IReplicateImageService replicateService, string topic, string displayName, string prompt, int maxAttempts = 3)
        {
            // Without a service there is nothing to call, so null is returned at once, the same
            // value a run that uses up every attempt returns.
            if (replicateService == null)
            {
                return null;
            }

            // Any result that LooksLikePlaceholderImage flags, null or blank included, counts as a
            // failed attempt, and so does any exception other than low credits. A maxAttempts of
            // zero or less skips the loop and returns null.
            int attempt = 1;
            while (attempt <= maxAttempts)
            {
                try
                {
                    var url = await replicateService.GenerateBannerImageAsync(prompt);
                    
                    // Only return if it's NOT a placeholder
                    if (!LooksLikePlaceholderImage(url))
                    {
                        return url;
                    }

                    Console.WriteLine($"[GenerateBannerImageWithRetry] Attempt {attempt} returned placeholder image, retrying...");
                }
                catch (Exception ex) when (ex.Message == "REPLICATE_LOW_CREDITS")
                {
                    Console.WriteLine("[GenerateBannerImageWithRetry] Low credits detected - aborting banner generation");
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GenerateBannerImageWithRetry] Attempt {attempt} failed: {ex.Message}");
                }

                // Small delay between attempts to avoid hammering the API
                if (attempt < maxAttempts)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                }

                attempt++;
            }

            return null;
        }

        /// <summary>
        /// Saves a placeholder banner value when generation fails completely.
        /// </summary>
        private async Task SavePlaceholderBannerAsync(StoredProcedureExecutor spExecutor, string userEmail, string sessionId, string labelName)
        {
            // Records the label with the value "No ImageUrl" at sequence 1 under the AI content
            // step. The caller supplies the executor, and a failed write is only logged.
            try
            {
                var spParameters = new SqlParameter[]
                {
                    new SqlParameter("@UserEmailID", userEmail),
                    new SqlParameter("@StepName", AiContentStepName),
                    new SqlParameter("@Sequence", 1),
                    new SqlParameter("@LabelName", labelName),
                    new SqlParameter("@LabelValues", "No ImageUrl"),
                    new SqlParameter("@UserSessionID", sessionId)
                };

                await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", spParameters);
                Console.WriteLine($"[GenerateAndSaveBannerImages] Saved placeholder for {labelName}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GenerateAndSaveBannerImages] Error saving placeholder {labelName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the chat-completions API for courses from the given provider and industry, and
        /// caches the parsed list in both the session and the memory cache. Every response carries
        /// "succeeded".
        /// </summary>
        [HttpPost("GenerateMOOCCourseRecommendations")]
        public async Task<IActionResult> GenerateMOOCCourseRecommendations([FromBody] SubdomainPlatform.Models.User.MOOCCourseRecommendationRequest request)
        {
            try
            {
                // Compliance mode answers with succeeded true and an empty data list, so the
                // client sees a normal, empty result rather than an error.
                if (IsComplianceMode())
                {
                    Console.WriteLine("[GenerateMOOCCourseRecommendations] Compliance mode detected - skipping MOOC course generation");
                    return Json(new { succeeded = true, message = "MOOC course generation disabled in compliance mode", data = new List<object>() });
                }
                Console.WriteLine("[GenerateMOOCCourseRecommendations] Starting for provider: " + request.Provider + ", industry: " + request.Industry);

                // Both fields must be non-empty; otherwise the call ends before any external
                // request is made.
                if (string.IsNullOrEmpty(request.Provider) || string.IsNullOrEmpty(request.Industry))
                {
                    return Json(new { succeeded = false, message = "Provider and Industry are required." });
                }

                // Get OpenAI API key
                var apiKey = _configuration["OpenAI:ApiKey"];
                if (string.IsNullOrEmpty(apiKey))
                {
                    return Json(new { succeeded = false, message = "OpenAI API key not configured." });
                }

                // Construct the system prompt for MOOC course recommendations
                var systemPrompt = @"You are an expert in MOOC (Massive Open Online Course) platforms and course recommendations. 
You will receive a content provider name and industry, and you need to recommend specific courses from that provider that would be relevant for that industry.

                **IMPORTANT FORMATTING RULES:**
                1. Return ONLY a JSON array of course objects
                2. Each course object must have these exact keys: 'CourseName', 'CourseDescription', 'CourseCategory', 'TopicName', 'LaunchUrl'
                3. Provide EXACTLY 5 course recommendations
                4. LaunchUrl should be a REAL, existing URL that actually works on the platform
                5. Course names should be specific and realistic for the platform
                6. Course descriptions should be detailed and explain what students will learn
                7. Course categories should be the main skill area or subject
                8. Topic names should be specific to the technology or concept being taught
                9. For Coursera: Use /learn/ for individual courses, /courses/ for course listings, or /specializations/ for specializations

                **URL FORMATS BY PROVIDER (use REAL, existing URLs):**
                - Udemy: https://www.udemy.com/course/[real-course-slug]/
                - Coursera: https://www.coursera.org/learn/[real-course-slug] OR https://www.coursera.org/courses/[real-course-slug] OR https://www.coursera.org/specializations/[real-course-slug]
                - LinkedIn Learning: https://www.linkedin.com/learning/[real-course-slug]
                - Pluralsight: https://www.pluralsight.com/courses/[real-course-slug]
                - Go1: https://go1.com/course/[real-course-slug]
                - HBR: https://hbr.org/[real-article-slug]
                - Percipio: https://percipio.com/course/[real-course-slug]
                - Selnovel Library: https://selnovel.com/course/[real-course-slug]

**EXAMPLE RESPONSE:**
[
  {
    ""CourseName"": ""Python Essential Training"",
    ""CourseDescription"": ""Learn the fundamentals of Python programming including variables, data types, control structures, functions, and object-oriented programming. Perfect for beginners who want to start their programming journey."",
    ""CourseCategory"": ""Programming"",
    ""TopicName"": ""Python Programming"",
    ""LaunchUrl"": ""https://www.linkedin.com/learning/python-essential-training""
  },
  {
    ""CourseName"": ""Machine Learning Fundamentals"",
    ""CourseDescription"": ""Introduction to machine learning concepts, algorithms, and practical applications. Covers supervised and unsupervised learning, data preprocessing, and model evaluation techniques."",
    ""CourseCategory"": ""Data Science"",
    ""TopicName"": ""Machine Learning"",
    ""LaunchUrl"": ""https://www.coursera.org/learn/machine-learning""
  }
]";

                // The user prompt repeats provider and industry. The doubled braces in this
                // interpolated string produce literal braces in the JSON template the model sees.
                var userPrompt = $@"Content Provider: {request.Provider}
Industry: {request.Industry}

Please recommend 3-5 specific, real courses from {request.Provider} that would be most relevant for professionals in the {request.Industry} industry.
Focus on practical, high-value courses that would help professionals advance their careers in this field.

                IMPORTANT REQUIREMENTS:
                1. Use REAL, existing course URLs from {request.Provider}
                2. Provide accurate course names that actually exist on the platform
                3. Include detailed descriptions of what the course covers
                4. Specify the appropriate category/skill area for each course
                5. Provide a relevant topic name that describes the main focus
                6. Ensure all URLs are valid and accessible
                7. For Coursera: Use proper URL patterns like /learn/, /courses/, or /specializations/ - avoid generic paths that lead to 404 errors

For LinkedIn Learning: Use real course URLs like:
- https://www.linkedin.com/learning/python-essential-training
- https://www.linkedin.com/learning/learning-data-science-understanding-the-basics
- https://www.linkedin.com/learning/cloud-computing-foundations

For Udemy: Use real course URLs like:
- https://www.udemy.com/course/python-for-data-science-and-machine-learning-bootcamp/
- https://www.udemy.com/course/the-complete-web-developer-course-2/

                For Coursera: Use real course URLs like:
                - https://www.coursera.org/learn/machine-learning
                - https://www.coursera.org/learn/python-for-applied-data-science-ai
                - https://www.coursera.org/courses/machine-learning
                - https://www.coursera.org/specializations/machine-learning-introduction

Return the response as a JSON array with this exact format:
[
  {{
    ""CourseName"": ""Exact course title as it appears on the platform"",
    ""CourseDescription"": ""Detailed description of what the course covers and what students will learn"",
    ""CourseCategory"": ""Main skill category or subject area"",
    ""TopicName"": ""Specific topic or technology focus"",
    ""LaunchUrl"": ""Real, working URL to the course""
  }}
]";

                // Log the OpenAI Request
                Console.WriteLine("[GenerateMOOCCourseRecommendations] OpenAI Request: " + userPrompt);

                // Call OpenAI API
                var openAIRequest = new
                {
                    model = "gpt-4o",
                    messages = new[] {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = userPrompt }
                    },
                    temperature = 0.7,
                    max_tokens = 1000
                };

                // max_tokens of 1000 caps the reply, so a long course list can be cut off partway
                // through the array and then fail to parse below.
                var json = JsonSerializer.Serialize(openAIRequest);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A new HttpClient is built for each request with a 120-second timeout; a timeout
                // throws and is answered by the outer catch.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(120);
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");

                var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);
                Console.WriteLine($"[GenerateMOOCCourseRecommendations] OpenAI API Status Code: {response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[GenerateMOOCCourseRecommendations] OpenAI API Error: {errorContent}");
                    // The failure notification is started but not awaited, so the error reply goes
                    // back without waiting for it.
                    _ = _openAIFailureNotification.NotifyOpenAIFailureAsync(
                        nameof(GenerateMOOCCourseRecommendations),
                        errorContent,
                        null,
                        null,
                        response.StatusCode.ToString()
                    );
                    return Json(new { succeeded = false, message = "Failed to generate MOOC course recommendations." });
                }

                var responseString = await response.Content.ReadAsStringAsync();
                Console.WriteLine("[GenerateMOOCCourseRecommendations] OpenAI API Response: " + responseString);

                // This parse sits outside the inner try. Malformed envelope JSON therefore reaches
                // the outer catch and reports the exception message instead of the parse-failure
                // message.
                var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseString);

                // Only the first choice is read. No choices, or a course list that parses to null
                // or to an empty list, falls through to the "No course recommendations" reply.
                if (openAIResponse?.Choices?.Count > 0)
                {
                    var assistantMessage = openAIResponse.Choices[0].Message.Content.Trim();
                    Console.WriteLine("[GenerateMOOCCourseRecommendations] Assistant Response: " + assistantMessage);

                    try
                    {
                        // Remove markdown code block formatting if present
                        if (assistantMessage.StartsWith("```json") || assistantMessage.StartsWith("```"))
                        {
                            // The replacement removes every triple backtick anywhere in the text,
                            // not only the opening and closing fences, and then trims the result.
                            assistantMessage = assistantMessage.Replace("```json", "").Replace("```", "").Trim();
                        }

                        var courseRecommendations = JsonSerializer.Deserialize<List<MOOCCourseRecommendation>>(assistantMessage);

                        if (courseRecommendations != null && courseRecommendations.Count > 0)
                        {
                            // Store in session for future use
                            HttpContext.Session.SetString("MOOCCourseRecommendations", JsonSerializer.Serialize(courseRecommendations));
                            HttpContext.Session.SetString("SelectedMOOCProvider", request.Provider);
                            CacheMoocRecommendations(GetCacheSessionId(), request.Provider, courseRecommendations);

                            Console.WriteLine($"[GenerateMOOCCourseRecommendations] Successfully generated {courseRecommendations.Count} course recommendations");
                            return Json(new { succeeded = true, data = courseRecommendations, provider = request.Provider });
                        }
                    }
                    catch (JsonException ex)
                    {
                        Console.WriteLine($"[GenerateMOOCCourseRecommendations] JSON Parsing Error: {ex.Message}");
                        return Json(new { succeeded = false, message = "Failed to parse generated course recommendations." });
                    }
                }

                return Json(new { succeeded = false, message = "No course recommendations were generated." });
            }
            catch (Exception ex)
            {
                // Any other exception, network failures and timeouts included, becomes a failure
                // reply that contains the exception message.
                Console.WriteLine($"[GenerateMOOCCourseRecommendations] Exception: {ex.Message}");
                return Json(new { succeeded = false, message = $"An error occurred: {ex.Message}" });
            }
        }
    }
}
