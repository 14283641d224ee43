/*
 * Persists AI-generated learning-content recommendations for the current user session through
 * stored procedures, and picks the industry used when generating massive open online course (MOOC)
 * suggestions. GenerateAndSaveMOOCCourseRecommendations is the entry point: it uses cached
 * per-provider MOOC courses if there are any, otherwise it works out the selected providers and
 * generates courses for each one, and it hands each list to
 * SaveMOOCCourseRecommendationsToDatabase. It then calls SaveAllContentRecommendationsToDatabase,
 * which writes the general content types. Both save paths first make sure the parent step row
 * exists and then insert one row per object through [API].[AddModifyDomainObjectRecommendation]. A
 * per-session persisted flag in PlatformNameCache stops the content set from being inserted twice.
 * Every method catches and logs its own errors, so none of them throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Models;
using System.Net.Http;
using SubdomainPlatform.Services.Utilities;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Text;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using System.Net.Http.Json;
using Microsoft.Extensions.Caching.Memory;


namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Saves MOOC course recommendations to the database using [API].[AddModifyDomainObjectRecommendation]
        /// </summary>
        private async Task SaveMOOCCourseRecommendationsToDatabase(List<MOOCCourseRecommendation> recommendations, string provider, string userEmail)
        {
            // The outer catch swallows every failure, including step creation, so the caller
            // cannot tell whether anything was written.
            try
            {
                // In compliance mode nothing is written, and the cached MOOC recommendations are
                // left untouched.
                if (IsComplianceMode())
                {
                    Console.WriteLine("[SaveMOOCCourseRecommendationsToDatabase] Compliance mode detected - skipping MOOC course database saving");
                    return;
                }

                // A missing email or an empty or null list makes the method return before the step
                // row is created.
                if (string.IsNullOrEmpty(userEmail) || recommendations == null || recommendations.Count == 0)
                {
                    Console.WriteLine($"[SaveMOOCCourseRecommendations] Cannot save: userEmail={userEmail}, recommendations count={recommendations?.Count ?? 0}");
                    return;
                }

                Console.WriteLine($"[SaveMOOCCourseRecommendations] Saving {recommendations.Count} MOOC recommendations for provider: {provider}, user: {userEmail}");

                // The executor is built on the controller's _context, so all inserts below go
                // through that context's connection.
                var spExecutor = new StoredProcedureExecutor(_context);
                // The session's SessionID is used, or the cache session ID when it is missing, as
                // the caller does for its cache lookup and step creation.
                var SessionID = GetCacheSessionId();
                Console.WriteLine($"[SaveMOOCCourseRecommendations] SessionID being sent to SP: '{SessionID}'");

                // Ensure the parent step row exists before calling [API].[AddModifyDomainObjectRecommendation].
                await EnsureAIContentStepExistsAsync(userEmail, SessionID, null);

                // The position in the list becomes @Sequence, starting at 1. A list of three
                // courses is saved with Sequence 1, 2 and 3 in list order.
                for (int i = 0; i < recommendations.Count; i++)
                {
                    var course = recommendations[i];
                    // Each course has its own try block, so a failed insert is logged and the loop
                    // goes on with the next course.
                    try
                    {
                        // The provider is trimmed and cut at its first space, so " edX Online "
                        // becomes "edX". A value with no space is kept whole after trimming, and
                        // null becomes an empty string.
                        string normalizedProvider = (provider ?? string.Empty).Trim();
                        int spaceIndex = normalizedProvider.IndexOf(' ');
                        if (spaceIndex > 0)
                        {
                            normalizedProvider = normalizedProvider[..spaceIndex];
                        }

                        // The image lookup is keyed by session, course name and the shortened
                        // provider name, so it must get the same normalized value that is stored
                        // in @Extra1.
                        var resolvedObjectImage = ResolveCourseImageForSession(SessionID, course.CourseName, normalizedProvider);

                        // Every MOOC row has ObjectType "Elearn" and an empty TrainingName. The
                        // launch URL goes into @Extra and the provider into @Extra1, and null
                        // course fields are sent as empty strings.
                        var parameters = new[]
                        {
                            new SqlParameter("@UserSessionID", SessionID ?? ""),
                            new SqlParameter("@StepName", AiContentStepName),
                            new SqlParameter("@ObjectType", "Elearn"),
                            new SqlParameter("@TopicName", course.TopicName ?? ""),
                            new SqlParameter("@CategoryName", course.CourseCategory ?? ""),
                            new SqlParameter("@TrainingName", ""),
                            new SqlParameter("@ObjectName", course.CourseName ?? ""),
                            new SqlParameter("@ObjectImage", resolvedObjectImage ?? string.Empty),
                            new SqlParameter("@ObjectDescription", course.CourseDescription ?? ""),
                            new SqlParameter("@Sequence", i + 1),
                            new SqlParameter("@Extra", course.LaunchUrl ?? ""),
                            new SqlParameter("@Extra1", normalizedProvider)
                        };

                        Console.WriteLine($"[SaveMOOCCourseRecommendations] Calling SP with UserSessionID: '{SessionID}', StepName: '{AiContentStepName}', ObjectType: 'Elearn', Extra1 (Provider): '{normalizedProvider}', Sequence: {i + 1}");
                        await spExecutor.ExecuteNonQueryAsync(
                            "[API].[AddModifyDomainObjectRecommendation]",
                            parameters
                        );

                        Console.WriteLine($"[SaveMOOCCourseRecommendations] Saved course {i + 1}: {course.CourseName}");
                    }
                    catch (Exception courseEx)
                    {
                        Console.WriteLine($"[SaveMOOCCourseRecommendations] Error saving course {i + 1}: {courseEx.Message}");
                    }
                }

                Console.WriteLine($"[SaveMOOCCourseRecommendations] All MOOC course recommendations saved successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SaveMOOCCourseRecommendations] Error in SaveMOOCCourseRecommendationsToDatabase: {ex.Message}");
            }
        }

        /// <summary>
        /// Generates MOOC course recommendations for selected providers and saves them to database
        /// </summary>
        private async Task GenerateAndSaveMOOCCourseRecommendations()
        {
            // Any exception, including one thrown by the nested save calls before their own
            // handlers run, ends the whole method and is only logged.
            try
            {
                // Compliance mode skips both MOOC generation and the general content save.
                if (IsComplianceMode())
                {
                    Console.WriteLine("[GenerateAndSaveMOOCCourseRecommendations] Compliance mode detected - skipping MOOC course generation");
                    return;
                }

                Console.WriteLine("[GenerateAndSaveMOOCCourseRecommendations] Starting MOOC course recommendation generation");

                var userEmail = ResolveUserEmailFromSession("save-all-content");
                // The session's SessionID is preferred here, and GetCacheSessionId is used only
                // when it is empty. The cache lookup and the step row are both keyed by the
                // result.
                var sessionId = HttpContext.Session.GetString("SessionID");
                if (string.IsNullOrEmpty(sessionId))
                {
                    sessionId = GetCacheSessionId();
                }

                // Without both values nothing is saved, not even the general content
                // recommendations.
                if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(sessionId))
                {
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Missing required data - userEmail: {userEmail}, sessionId: {sessionId}");
                    return;
                }

                // The cache maps a provider name to its course list for this session.
                var cachedMOOCRecommendations =
                PlatformNameCache.GetMOOCRecommendations(sessionId);
                // When the cache already holds courses, generation is skipped entirely and the
                // cached lists are saved as they are.
                if (cachedMOOCRecommendations != null && cachedMOOCRecommendations.Count > 0)
                {
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Found cached MOOC recommendations for {cachedMOOCRecommendations.Count} providers, saving to database");

                    // Ensure step exists before saving
                    try
                    {
                        // [API].[AddModifyDomainStep] creates the parent step row with label
                        // AI_Content and the current UTC time as its value. A failure is treated
                        // as the step already existing and is only logged.
                        var spExecutor = new StoredProcedureExecutor(_context);
                        var stepParameters = new[]
                        {
                            new SqlParameter("@UserEmailID", userEmail),
                            new SqlParameter("@StepName", AiContentStepName),
                            new SqlParameter("@Sequence", 1),
                            new SqlParameter("@LabelName", "AI_Content"),
                            new SqlParameter("@LabelValues", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")),
                            new SqlParameter("@UserSessionID", sessionId)
                        };
                        await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", stepParameters);
                    }
                    catch (Exception stepEx)
                    {
                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Note: Step may already exist - {stepEx.Message}");
                    }

                    // Each dictionary key is passed as the provider, so it is shortened at its
                    // first space inside the save method.
                    foreach (var providerRec in cachedMOOCRecommendations)
                    {
                        await SaveMOOCCourseRecommendationsToDatabase(providerRec.Value, providerRec.Key, userEmail);
                    }

                    // The persisted flag is checked here as well as inside the save method, so a
                    // session whose content was already written does not call it again.
                    if (!PlatformNameCache.AreObjectRecommendationsPersisted(sessionId))
                    {
                        await SaveAllContentRecommendationsToDatabase();
                    }
                    else
                    {
                        Console.WriteLine("[GenerateAndSaveMOOCCourseRecommendations] Object recommendations already persisted - skipping duplicate save.");
                    }

                    // Returning here means the session is never consulted for providers or
                    // industry when cached courses exist.
                    return;
                }

                // FIRST: Ensure the AI content step exists
                try
                {
                    // The same step call as in the cached branch. It runs before the course
                    // inserts, which need the step row to exist.
                    var spExecutor = new StoredProcedureExecutor(_context);
                    var stepParameters = new[]
                    {
                        new SqlParameter("@UserEmailID", userEmail),
                        new SqlParameter("@StepName", AiContentStepName),
                        new SqlParameter("@Sequence", 1),
                        new SqlParameter("@LabelName", "AI_Content"),
                        new SqlParameter("@LabelValues", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")),
                        new SqlParameter("@UserSessionID", sessionId)
                    };
                    await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", stepParameters);
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Ensured AI content step exists in GEN_DomainSteps");
                }
                catch (Exception stepEx)
                {
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Note: Step may already exist - {stepEx.Message}");
                }

                // Get selected providers from the session data
                var selectedProvidersString = HttpContext.Session.GetString("SelectedMOOCProviders");
                List<string> selectedProviders = new List<string>();

                // SelectedMOOCProviders takes priority. If its JSON cannot be parsed, the list
                // falls back to empty and the form-data scan below takes over.
                if (!string.IsNullOrEmpty(selectedProvidersString))
                {
                    try
                    {
                        // selectedProvidersString should be a JSON array (e.g., ["edX"])
                        selectedProviders = JsonSerializer.Deserialize<List<string>>(selectedProvidersString);
                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Found multiple providers in SelectedMOOCProviders: {string.Join(", ", selectedProviders)}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Error parsing selected providers JSON: {ex.Message}");
                        selectedProviders = new List<string>();
                    }
                }
                else
                {
                    // The single-value key SelectedMOOCProvider is only read when the
                    // multi-provider key is missing or empty.
                    var selectedProviderString = HttpContext.Session.GetString("SelectedMOOCProvider");
                    if (!string.IsNullOrEmpty(selectedProviderString))
                    {
                        selectedProviders = new List<string> { selectedProviderString };
                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Found single provider in SelectedMOOCProvider: {selectedProviderString}");
                    }
                }

                // As a last resort, the stored form steps are scanned for provider fields.
                if (selectedProviders == null || selectedProviders.Count == 0)
                {
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] No providers in session, trying to get from form data");

                    try
                    {
                        var storedData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");

                        if (storedData != null)
                        {
                            foreach (var stepData in storedData)
                            {
                                if (stepData?.Fields != null)
                                {
                                    foreach (var field in stepData.Fields)
                                    {
                                        // A field counts as a provider field when its name
                                        // contains both "MOOC" and "Provider", compared
                                        // case-sensitively. "MOOCProvider_1" matches and
                                        // "moocProvider" does not. Every non-empty value is added,
                                        // so duplicates stay in the list.
                                        if (field.Name != null && field.Name.Contains("MOOC") && field.Name.Contains("Provider") && !string.IsNullOrEmpty(field.Value))
                                        {
                                            selectedProviders.Add(field.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Error parsing form data from session: {ex.Message}. Continuing without providers.");
                    }
                }

                if (selectedProviders != null && selectedProviders.Count > 0)
                {
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Processing {selectedProviders.Count} selected providers: {string.Join(", ", selectedProviders)}");

                    // GetIndustryFromFormDataAsync already returns "Technology" when it finds
                    // nothing, so both fallbacks produce the same industry.
                    var industry = await GetIndustryFromFormDataAsync();
                    if (string.IsNullOrEmpty(industry))
                    {
                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] No industry found, using default");
                        industry = "Technology";
                    }

                    // These session keys are read only to write them to the console. They do not
                    // affect which providers are processed.
                    var allSessionKeys = HttpContext.Session.Keys.Where(k => k.Contains("MOOC") || k.Contains("Provider")).ToList();
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Session keys containing MOOC/Provider: {string.Join(", ", allSessionKeys)}");
                    foreach (var key in allSessionKeys)
                    {
                        var value = HttpContext.Session.GetString(key);
                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Session[{key}] = {value}");
                    }

                    foreach (var provider in selectedProviders)
                    {
                        // Empty entries, which can come from a JSON array such as ["", "edX"], are
                        // skipped without a call to the generator.
                        if (string.IsNullOrEmpty(provider))
                        {
                            Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Skipping empty provider");
                            continue;
                        }

                        Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Generating recommendations for provider: {provider}, industry: {industry}");

                        var request = new MOOCCourseRecommendationRequest
                        {
                            Provider = provider,
                            Industry = industry
                        };

                        // Each provider gets its own generation call with the same industry. A
                        // null or empty result only logs a message, and the next provider is still
                        // processed.
                        List<MOOCCourseRecommendation>? courseRecommendations = await GenerateMOOCCourseRecommendationsInternal(request);
                        if (courseRecommendations != null && courseRecommendations.Count > 0)
                        {
                            Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Generated {courseRecommendations.Count} recommendations for {provider}, saving to database");
                            await SaveMOOCCourseRecommendationsToDatabase(courseRecommendations, provider, userEmail);
                        }
                        else
                        {
                            Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] No recommendations generated for {provider}");
                        }
                    }

                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Completed processing all selected providers");
                }
                else
                {
                    Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] No MOOC providers selected - skipping provider-specific course generation");
                }

                Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Now saving all content recommendations to [API].[AddModifyDomainObjectRecommendation] with @Sequence parameter");
                // The general content save runs whether or not any MOOC provider produced courses.
                if (!PlatformNameCache.AreObjectRecommendationsPersisted(sessionId))
                {
                    await SaveAllContentRecommendationsToDatabase();
                }
                else
                {
                    Console.WriteLine("[GenerateAndSaveMOOCCourseRecommendations] Object recommendations already persisted - skipping duplicate save.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GenerateAndSaveMOOCCourseRecommendations] Error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Turns a name-to-JSON map into exactly five lists keyed Library, Course, LP, Assessment
        /// and ClassroomTraining, matched case-insensitively. Every key is present even when the
        /// input is null or lacks that section. Sections that are not arrays give empty lists. For
        /// example, {"Course": ["  Intro  ", 3, " "]} gives Course = ["Intro"] and four empty
        /// lists.
        /// </summary>
        private static Dictionary<string, List<string>> BuildContentRecommendationsFromRecommendedNames(
            Dictionary<string, JsonElement>? recommendedNames)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var sectionOrder = new[] { "Library", "Course", "LP", "Assessment", "ClassroomTraining" };

            foreach (var sectionName in sectionOrder)
            {
                var sectionValues = new List<string>();
                // The section lookup uses the input dictionary's own key comparer, not the
                // case-insensitive comparer of the result.
                if (recommendedNames != null
                    && recommendedNames.TryGetValue(sectionName, out var sectionElement)
                    && sectionElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in sectionElement.EnumerateArray())
                    {
                        // Items that are not strings are skipped.
                        // Whitespace-only names are dropped and the rest are trimmed.
                        var name = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            sectionValues.Add(name.Trim());
                        }
                    }
                }

                // The assignment runs for every section, including missing ones, so callers can
                // index the result without checking for the key first.
                result[sectionName] = sectionValues;
            }

            return result;
        }
        /// <summary>
        /// Saves all content recommendations to [API].[AddModifyDomainObjectRecommendation] with @Sequence parameter
        /// </summary>
        private async Task SaveAllContentRecommendationsToDatabase()
        {
            // Every failure is logged and swallowed, and the persisted flag is left unset so a
            // later call can try again.
            try
            {
                Console.WriteLine($"[SaveAllContentRecommendations] Starting to save all content recommendations to [API].[AddModifyDomainObjectRecommendation]");

                // Unlike the MOOC generator, this method does not fall back to GetCacheSessionId
                // when the session has no SessionID, so an empty SessionID stops it here.
                string userEmail = ResolveUserEmailFromSession("save-all-content");
                var sessionId = HttpContext.Session.GetString("SessionID");
                Console.WriteLine($"[SaveAllContentRecommendations] SessionID being sent to SP: '{sessionId}'");
                Console.WriteLine($"[SaveAllContentRecommendations] UserEmail: '{userEmail}'");

                if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(sessionId))
                {
                    Console.WriteLine($"[SaveAllContentRecommendations] Cannot save: userEmail={userEmail}, sessionId={sessionId}");
                    return;
                }

                // This check stops a second insert when this method is reached from several paths
                // in the same session.
                if (PlatformNameCache.AreObjectRecommendationsPersisted(sessionId))
                {
                    Console.WriteLine("[SaveAllContentRecommendations] Recommendations already persisted for this session - skipping duplicate insert.");
                    return;
                }

                // Past the guard above sessionId is never empty, so the cache key here is always
                // the session ID.
                var cacheKey = string.IsNullOrEmpty(sessionId) ? GetCacheSessionId() : sessionId;
                var cachedContentRecommendations = PlatformNameCache.GetContentRecommendations(cacheKey);
                Dictionary<string, List<string>>? contentRecommendations = null;

                // Cached content takes priority over the session's RecommendedContentNames JSON.
                if (cachedContentRecommendations != null && cachedContentRecommendations.Count > 0)
                {
                    Console.WriteLine($"[SaveAllContentRecommendations] Found cached content recommendations");
                    contentRecommendations = cachedContentRecommendations;
                }
                else
                {
                    var contentDataString = HttpContext.Session.GetString("RecommendedContentNames");

                    if (!string.IsNullOrEmpty(contentDataString))
                    {
                        try
                        {
                            // The JSON must be an object. A top-level array or other value makes
                            // Deserialize throw, and the catch below leaves the recommendations
                            // null.
                            var contentData = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(contentDataString);
                            if (contentData != null)
                            {
                                // This parse reads items directly, unlike
                                // BuildContentRecommendationsFromRecommendedNames. A section that
                                // is not an array, or an item that is a number, throws into the
                                // catch below, while a JSON null item becomes a null entry. Names
                                // are not trimmed, and missing sections become empty lists.
                                contentRecommendations = new Dictionary<string, List<string>>
                                {
                                    ["Library"] = contentData.ContainsKey("Library") ? contentData["Library"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>(),
                                    ["Course"] = contentData.ContainsKey("Course") ? contentData["Course"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>(),
                                    ["LP"] = contentData.ContainsKey("LP") ? contentData["LP"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>(),
                                    ["Assessment"] = contentData.ContainsKey("Assessment") ? contentData["Assessment"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>(),
                                    ["ClassroomTraining"] = contentData.ContainsKey("ClassroomTraining") ? contentData["ClassroomTraining"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>()
                                };
                                // The parsed set is cached even when all five lists are empty. In
                                // that case the baseline block below replaces it and caches the
                                // replacement.
                                PlatformNameCache.StoreContentRecommendations(cacheKey, contentRecommendations);
                            }
                        }
                        catch (Exception parseEx)
                        {
                            Console.WriteLine($"[SaveAllContentRecommendations] Error parsing content data: {parseEx.Message}");
                        }
                    }

                    // If still empty or missing content types, inject baseline AI-recommended topics/assessments
                    if (contentRecommendations == null
                        || contentRecommendations.Count == 0
                        || ((contentRecommendations.Count > 0
                            && (!contentRecommendations.ContainsKey("Library") || contentRecommendations["Library"].Count == 0)
                            && (!contentRecommendations.ContainsKey("Course") || contentRecommendations["Course"].Count == 0)
                            && (!contentRecommendations.ContainsKey("LP") || contentRecommendations["LP"].Count == 0)
                            && (!contentRecommendations.ContainsKey("Assessment") || contentRecommendations["Assessment"].Count == 0)
                            && (!contentRecommendations.ContainsKey("ClassroomTraining") || contentRecommendations["ClassroomTraining"].Count == 0))))
                    {
                        Console.WriteLine($"[SaveAllContentRecommendations] No content in session/cache; using baseline AI-recommended topics/assessments so domain has visible content.");
                        // The baseline is used when nothing was parsed or when all five types are
                        // missing or empty. For example, {"Library": [], "Course": []} counts as
                        // empty and is replaced by the baseline.
                        var baselineContext = BuildFallbackContentContext();
                        contentRecommendations = BuildBaselineContentRecommendations(baselineContext);
                        EnsureBaselineContentTypes(contentRecommendations, baselineContext);
                        PlatformNameCache.StoreContentRecommendations(cacheKey, contentRecommendations);
                    }
                }

                // Both the cached path and the parsed path reach here, so this guard covers
                // whatever they produced.
                if (contentRecommendations == null || contentRecommendations.Count == 0)
                {
                    Console.WriteLine($"[SaveAllContentRecommendations] No valid content recommendations found after fallback");
                    return;
                }

                // EnsureBaselineContentTypes runs again on every path, including cached sets and
                // sets that were just built from the baseline, with a freshly built context.
                var fallbackContext = BuildFallbackContentContext();
                EnsureBaselineContentTypes(contentRecommendations, fallbackContext);

                var effectiveSessionKey = string.IsNullOrEmpty(sessionId) ? cacheKey : sessionId;
                // MOOC courses are merged into the same dictionary before the records are ordered,
                // with forcePrimaryProvider set. The key is the session ID, as the cache key above
                // is.
                InjectMoocCoursesIntoContentRecommendations(contentRecommendations, effectiveSessionKey, forcePrimaryProvider: true);

                // FIRST: Ensure the AI content step exists in GEN_DomainSteps
                await EnsureAIContentStepExistsAsync(userEmail, sessionId, null);

                var spExecutor = new StoredProcedureExecutor(_context);
                // The flat, ordered record list sets the insert order and therefore the per-type
                // sequence numbers below.
                var orderedRecords = BuildOrderedRecordsFromRaw(contentRecommendations);

                // Returning here leaves the persisted flag unset, so a later call rebuilds and
                // tries again.
                if (orderedRecords == null || orderedRecords.Count == 0)
                {
                    Console.WriteLine($"[SaveAllContentRecommendations] No ordered content records available to save");
                    return;
                }

                var trimmedBaseUrl = GetEnvironmentSpecificBaseUrl(forceLocal: false);
                if (!string.IsNullOrWhiteSpace(trimmedBaseUrl))
                {
                    trimmedBaseUrl = trimmedBaseUrl.Trim().TrimEnd('/');
                }

                // The counters are per object type and case-insensitive, so "Course" and "course"
                // share one sequence.
                var typeSequences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                bool savedAny = false;

                foreach (var record in orderedRecords)
                {
                    try
                    {
                        // The object type falls back from the mapped type to the original type to
                        // the literal "Content".
                        var objectType = record.MappedObjectType ?? record.OriginalType ?? "Content";
                        if (!typeSequences.TryGetValue(objectType, out var typeSequence))
                        {
                            typeSequence = 0;
                        }

                        // The counter advances before the insert. With types Course, Library,
                        // Course the sequences are 1, 1 and 2, and a failed insert still uses up
                        // its number.
                        typeSequence++;
                        typeSequences[objectType] = typeSequence;

                        // An image is kept only when it is non-blank, IsGeneratedImageAsset
                        // accepts it, and its path does not contain "default-content-thumbnail" in
                        // any case. Otherwise an empty string is sent.
                        var objectImage = string.IsNullOrWhiteSpace(record.ObjectImage)
                            ? string.Empty
                            : (IsGeneratedImageAsset(record.ObjectImage) && !record.ObjectImage.Contains("default-content-thumbnail", StringComparison.OrdinalIgnoreCase)
                                ? record.ObjectImage
                                : string.Empty);

                        // The parameter set matches the MOOC save, but ObjectType, TrainingName,
                        // Extra and Extra1 come from the record instead of fixed values.
                        var parameters = new[]
                        {
                            new SqlParameter("@UserSessionID", sessionId ?? ""),
                            new SqlParameter("@StepName", AiContentStepName),
                            new SqlParameter("@ObjectType", objectType),
                            new SqlParameter("@TopicName", record.TopicName ?? ""),
                            new SqlParameter("@CategoryName", record.CategoryName ?? ""),
                            new SqlParameter("@TrainingName", record.TrainingName ?? ""),
                            new SqlParameter("@ObjectName", record.ObjectName ?? ""),
                            new SqlParameter("@ObjectImage", objectImage),
                            new SqlParameter("@ObjectDescription", record.ObjectDescription ?? ""),
                            new SqlParameter("@Sequence", typeSequence),
                            new SqlParameter("@Extra", record.ExtraValue ?? ""),
                            new SqlParameter("@Extra1", record.Extra1Value ?? "")
                        };

                        Console.WriteLine($"[SaveAllContentRecommendations] Calling SP with UserSessionID: '{sessionId}', StepName: '{AiContentStepName}', ObjectType: '{objectType}', Sequence: {typeSequence}, Extra: '{record.ExtraValue}', Extra1: '{record.Extra1Value}'");
                        await spExecutor.ExecuteNonQueryAsync(
                            "[API].[AddModifyDomainObjectRecommendation]",
                            parameters
                        );

                        Console.WriteLine($"[SaveAllContentRecommendations] Saved {objectType} record #{typeSequence}: {record.ObjectName}");
                        // One successful insert is enough to mark the session as persisted, even
                        // if other records failed.
                        savedAny = true;
                    }
                    catch (Exception contentEx)
                    {
                        Console.WriteLine($"[SaveAllContentRecommendations] ❌ Error saving record: {contentEx.Message}");
                    }
                }

                Console.WriteLine($"[SaveAllContentRecommendations] Attempted to save {orderedRecords.Count} total content recommendations");
                // When every insert failed, the flag stays unset and the whole set can be inserted
                // again later.
                if (savedAny)
                {
                    PlatformNameCache.MarkObjectRecommendationsPersisted(sessionId);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SaveAllContentRecommendations] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Retrieves industry from the validated form data
        /// </summary>
        private async Task<string> GetIndustryFromFormDataAsync()
        {
            // Any unexpected error gives "Technology", so the method returns a non-empty string on
            // every path.
            try
            {
                // First try to get from session
                var storedData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");

                // The stored multi-step form in the session is checked before the database.
                if (storedData != null)
                {
                    // The first step with a non-empty "Industry" field wins, in step order. The field name match is exact and case-sensitive.
                    foreach (var stepData in storedData)
                    {
                        if (stepData?.Fields != null)
                        {
                            var industryField = stepData.Fields.FirstOrDefault(f => f.Name == "Industry");
                            if (industryField != null && !string.IsNullOrEmpty(industryField.Value))
                            {
                                return industryField.Value;
                            }
                        }
                    }
                }

                // If not in session, try database
                var userEmail = HttpContext.Session.GetString("UserEmailID");
                // The database lookup reads UserEmailID straight from the session instead of going
                // through ResolveUserEmailFromSession, so it is skipped when that key is empty.
                var sessionID = HttpContext.Session.GetString("SessionID");

                if (!string.IsNullOrEmpty(userEmail) && !string.IsNullOrEmpty(sessionID))
                {
                    try
                    {
                        // A database error is logged here and falls through to the default instead
                        // of reaching the outer catch.
                        var userSteps = await RetrieveDatabaseDataAsync(userEmail, sessionID);

                        // The label must equal "Industry" exactly. The first matching row with a
                        // non-empty value wins.
                        var industryStep = userSteps?.FirstOrDefault(d => d.LabelName == "Industry");
                        if (industryStep != null && !string.IsNullOrEmpty(industryStep.LabelValues))
                        {
                            return industryStep.LabelValues;
                        }
                    }
                    catch (Exception dbEx)
                    {
                        Console.WriteLine($"[GetIndustryFromFormDataAsync] Error retrieving from database: {dbEx.Message}");
                    }
                }

                // Reached when neither the form data nor the database has a non-empty industry.
                return "Technology"; // Default fallback
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetIndustryFromFormDataAsync] Error: {ex.Message}");
                return "Technology";
            }
        }
    }
}
