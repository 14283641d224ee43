/*
 * Builds the learning-content recommendations and thumbnail images for the current session, saves
 * them to the session, a session cache and the database, and reports the save status back to the
 * page. GenerateImagesAndStoreData first checks for compliance mode, a GET call without a
 * jobToken, and a job that is already running or finished. It then gathers recommendations from
 * the cache, the session or a baseline set, adjusts them for the chosen content library, and
 * either reuses earlier results or generates fresh thumbnails. The
 * "ContentRecommendationsPersisted" session value moves through pending, completed and failed;
 * GetContentPersistenceStatus reads it back in normalized form.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Data;
using SubdomainPlatform.Services.Utilities;
using SubdomainPlatform.Models.User;
using System.Text.Json;
using System.Text;
using Microsoft.Data.SqlClient;
using System.Data;
using SubdomainPlatform.Services.User;
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;


namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : SubdomainPlatform.Controllers.Base.BaseController
    {
        /// <summary>
        /// Serves both GET and POST. A GET must carry a jobToken, which marks the call as a
        /// background job. A POST from the user may omit it.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        public async Task<IActionResult> GenerateImagesAndStoreData([FromQuery] string? jobToken = null)
        {
            // Stays empty until the session ID is resolved after the entry checks. The catch block
            // logs it, and the finally block ends the image job only when it is non-empty.
            string cacheSessionId = string.Empty;
            // Set to true only once this call has marked the session "in_progress". The finally
            // block uses it so that an early return cannot clear or end a job that another request
            // started.
            var generationStarted = false;

            // The finally block runs on every exit, the early returns included. So even the
            // compliance and "already running" returns pass the jobToken to
            // CancelBackgroundJobToken.
            try
            {
                Console.WriteLine("[GenerateImagesAndStoreData] Method called - checking compliance mode...");

                // Check if compliance mode is enabled - if so, skip content genration
                if (IsComplianceMode())
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Compliance mode detected - skipping content generation");
                    // Writing "completed" means a client polling GetContentPersistenceStatus stops
                    // waiting, even though nothing was generated.
                    HttpContext.Session.SetString("ContentRecommendationsPersisted", "completed");
                    CalmemexLogger.Append("[GenerateImagesAndStoreData] Skipping execution because compliance mode is enabled.");
                    return Json(new
                    {
                        success = true,
                        message = "Content generation disabled in compliance mode",
                        structuredData = new Dictionary<string, List<object>>(),
                        processedRecommendations = new Dictionary<string, List<object>>()
                    });
                }

                // When the context or request is null, "UNKNOWN" is not a GET, so the jobToken
                // check below is skipped.
                var requestMethod = HttpContext?.Request?.Method ?? "UNKNOWN";
                // A POST, or a GET with a non-blank jobToken, passes this check.
                if (HttpMethods.IsGet(requestMethod) && string.IsNullOrWhiteSpace(jobToken))
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] GET request rejected because jobToken is missing.");
                    return Json(new { success = false, error = "jobToken is required when invoking this endpoint via GET." });
                }

                // Cache the session ID up front so cleanup can end the image job.
                cacheSessionId = GetCacheSessionId();
                var sessionId = cacheSessionId;
                var selectedContentLibrary = HttpContext.Session.GetString(SelectedContentLibrarySessionKey) ?? string.Empty;
                // The match ignores case, so "mooc content library" also selects the MOOC path.
                var isMoocContentLibrarySelected = string.Equals(selectedContentLibrary, "MOOC Content Library", StringComparison.OrdinalIgnoreCase);
                CalmemexLogger.Append($"[GenerateImagesAndStoreData] Invoked ({requestMethod}) for session {sessionId}. SelectedContentLibrary='{selectedContentLibrary}', jobToken='{jobToken ?? "N/A"}'.");

                var currentGenerationStatus = HttpContext.Session.GetString(AIContentGenerationStatusKey);
                // Any non-blank jobToken counts as a background call. Such a call skips the
                // "in_progress" guard below and carries on even while a user call is running.
                var isBackgroundJobToken = !string.IsNullOrWhiteSpace(jobToken);
                if (currentGenerationStatus == "in_progress" && !isBackgroundJobToken)
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Another generation request is already running for this session. Returning cached/pending data.");
                    // A value that is already set, such as "completed" or "failed", is left as it
                    // is. Only an unset status becomes "pending".
                    if (string.IsNullOrEmpty(HttpContext.Session.GetString("ContentRecommendationsPersisted")))
                    {
                        HttpContext.Session.SetString("ContentRecommendationsPersisted", "pending");
                    }

                    CalmemexLogger.Append($"[GenerateImagesAndStoreData] Session {sessionId} already has an in-progress job (user call). Returning cached data.");
                    return BuildCachedContentResponse("Image generation already in progress for this session. Reusing cached data if available.");
                }

                // This check applies to background and user calls alike, so a finished session is
                // never generated again through this method.
                if (currentGenerationStatus == "completed")
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Image generation already completed for this session. Reusing cached data.");
                    HttpContext.Session.SetString("ContentRecommendationsPersisted", "completed");
                    CalmemexLogger.Append($"[GenerateImagesAndStoreData] Session {sessionId} already completed previously. Returning cached data.");
                    return BuildCachedContentResponse("Images already generated for this session. Reusing cached recommendations.");
                }

                // These three assignments come before the first await. From here on, every exit,
                // including exceptions, reaches the finally block with generationStarted true.
                HttpContext.Session.SetString("ContentRecommendationsPersisted", "pending");
                HttpContext.Session.SetString(AIContentGenerationStatusKey, "in_progress");
                generationStarted = true;

                Console.WriteLine("[GenerateImagesAndStoreData] Not in compliance mode - proceeding with content generation");

                // Domain records are normalized before any generation starts, using the email from
                // the session and the cached session ID.
                var userEmail = ResolveUserEmailFromSession("start-trial");
                await NormalizeDomainRecordsAsync(userEmail, sessionId);

                Console.WriteLine("[GenerateImagesAndStoreData] Starting image generation and data storage...");

                // Get the Replicate service
                var replicateService = HttpContext.RequestServices.GetService<IReplicateImageService>();
                // On this early return the status key is removed. The finally block then finds no
                // "in_progress" to clear, but it still ends the image job because
                // generationStarted is already true.
                if (replicateService == null)
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Replicate service not found");
                    HttpContext.Session.SetString("ContentRecommendationsPersisted", "failed");
                    HttpContext.Session.Remove(AIContentGenerationStatusKey);
                    CalmemexLogger.Append($"[GenerateImagesAndStoreData] Replicate service not available for session {sessionId}.");
                    return Json(new { success = false, error = "Image generation service not available" });
                }

                // Reset to "pending" after the service check, because the service-missing branch
                // above may have written "failed".
                HttpContext.Session.SetString("ContentRecommendationsPersisted", "pending");

                // Retrieve structured form data from session to gather user context
                Dictionary<string, DynamicStepModel>? userFormGroupData = null;
                string userImageContext = string.Empty;
                // Failure to build the form context is not fatal. userImageContext stays empty,
                // and thumbnails are then generated without user context.
                try
                {
                    var storedSteps = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                    if (storedSteps != null && storedSteps.Length > 0)
                    {
                        // Null steps and steps with an empty StepId are dropped. When several
                        // steps share a StepId, only the first is kept, so ToDictionary never
                        // meets a duplicate key.
                        userFormGroupData = storedSteps
                            .Where(x => x != null && !string.IsNullOrEmpty(x.StepId))
                            .GroupBy(x => x.StepId)
                            .Select(g => g.First())
                            .ToDictionary(
                                x => x.StepId,
                                x => x
                            );

                        userImageContext = BuildUserImageContext(userFormGroupData);
                    }
                }
                catch (Exception ctxEx)
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Warning: unable to build form data context: " + ctxEx.Message);
                }

                // Get content recommendations from session or use stored/session data
                var contentRecommendations = PlatformNameCache.GetContentRecommendations(sessionId);
                // A cached dictionary with zero keys counts as missing, so the session copy is
                // tried next.
                var isCachedContentAvailable = contentRecommendations != null && contentRecommendations.Count > 0;
                var finalContentRecs = new Dictionary<string, List<string>>();
                // Built before the branches below, because both the baseline fill and
                // EnsureBaselineContentTypes use it.
                var fallbackContext = BuildFallbackContentContext();
                
                if (isCachedContentAvailable)
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Found cached content recommendations");
                    // The cached dictionary is assigned by reference, not copied, so the
                    // adjustments below act on the object that was returned.
                    finalContentRecs = contentRecommendations!;
                }
                else
                {
                    var sessionContentRecs = HttpContext.Session.GetString("RecommendedContentNames");
                    if (!string.IsNullOrEmpty(sessionContentRecs))
                    {
                        Console.WriteLine("[GenerateImagesAndStoreData] Found content recommendations in session");
                        // Only the five known keys are read, and a missing key gives an empty
                        // list. A present key whose value is not a JSON array makes EnumerateArray
                        // throw, and the outer catch then marks the session "failed".
                        var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(sessionContentRecs);
                        if (dict != null)
                        {
                            finalContentRecs["Library"] = dict.ContainsKey("Library") ? dict["Library"].EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();
                            finalContentRecs["Course"] = dict.ContainsKey("Course") ? dict["Course"].EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();
                            finalContentRecs["LP"] = dict.ContainsKey("LP") ? dict["LP"].EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();
                            finalContentRecs["Assessment"] = dict.ContainsKey("Assessment") ? dict["Assessment"].EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();
                            finalContentRecs["ClassroomTraining"] = dict.ContainsKey("ClassroomTraining") ? dict["ClassroomTraining"].EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();

                            // The five-key dictionary is cached right away. A later call for this
                            // session therefore finds it on the first lookup and skips the session
                            // parse.
                            PlatformNameCache.StoreContentRecommendations(sessionId, finalContentRecs);
                        }
                    }
                    else
                    {
                        Console.WriteLine("[GenerateImagesAndStoreData] No content recommendations in session, will use fallback content");
                    }
                }

                // If still empty, generate default recommendations
                if (finalContentRecs.Count == 0 ||
                    ((!finalContentRecs.ContainsKey("Library") || finalContentRecs["Library"].Count == 0) &&
                     (!finalContentRecs.ContainsKey("Course") || finalContentRecs["Course"].Count == 0) &&
                     (!finalContentRecs.ContainsKey("LP") || finalContentRecs["LP"].Count == 0) &&
                     (!finalContentRecs.ContainsKey("Assessment") || finalContentRecs["Assessment"].Count == 0) &&
                     (!finalContentRecs.ContainsKey("ClassroomTraining") || finalContentRecs["ClassroomTraining"].Count == 0)))
                {
                    // Reached when the dictionary is empty or all five known lists are absent or
                    // empty. For example, a dictionary holding only an unknown key with items
                    // still counts as empty and receives the baseline lists.
                    Console.WriteLine("[GenerateImagesAndStoreData] No content recommendations found, generating default ones...");

                    var baselineRecommendations = BuildBaselineContentRecommendations(fallbackContext);
                    foreach (var rec in baselineRecommendations)
                    {
                        // Each baseline list is copied into a new List, so changes made to
                        // finalContentRecs later do not touch the baseline object.
                        finalContentRecs[rec.Key] = new List<string>(rec.Value);
                    }
                }

                // Merge MOOC content library courses into recommendations (safe, no replacement)
                if (isMoocContentLibrarySelected)
                {
                    // When the MOOC library is chosen, MOOC courses are added, and the fallback is
                    // allowed. Otherwise MOOC courses are removed, so a library switch within one
                    // session does not leave them behind.
                    InjectMoocCoursesIntoContentRecommendations(finalContentRecs, sessionId, allowFallback: true);
                }
                else
                {
                    RemoveMoocCoursesFromRecommendations(finalContentRecs);
                }

                // Runs after the MOOC step, so it works on the merged or stripped set, and its
                // return value replaces finalContentRecs. The next two calls get that same
                // dictionary, and no result is taken from them.
                finalContentRecs = ApplyContentSlotLimits(finalContentRecs, isMoocContentLibrarySelected);
                PopulateClassroomFromCoursesIfMissing(finalContentRecs);
                EnsureBaselineContentTypes(finalContentRecs, fallbackContext);

                // Check if we need to generate fresh images
                // KEY: If we've already persisted recommendations with AI images for this session,
                // we should REUSE those processed recommendations without regenerating images
                Dictionary<string, List<string>> processedRecommendations = new Dictionary<string, List<string>>();
                // Set only in the fresh-generation branch below. A reused session never reports
                // low credits from this call.
                bool lowCreditsDetected = false;

                // Check if recommendations are already persisted for this session
                // If they are, we'll reuse the cached processed recommendations WITHOUT regenerating images
                if (PlatformNameCache.AreObjectRecommendationsPersisted(sessionId))
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Recommendations already persisted for this session - reusing cached data (no regeneration, no replacement)");
                    
                    // Check if we have cached processed recommendations from a previous generation
                    var cachedProcessed = PlatformNameCache.GetContentRecommendations(sessionId);
                    if (cachedProcessed != null && cachedProcessed.Count > 0)
                    {
                        Console.WriteLine("[GenerateImagesAndStoreData] Found cached processed recommendations - reusing them (no replacement)");
                        processedRecommendations = cachedProcessed;
                    }
                    else
                    {
                        // No cached processed recommendations found, so reuse the unprocessed ones
                        Console.WriteLine("[GenerateImagesAndStoreData] No cached processed recommendations found - using unprocessed recommendations");
                        processedRecommendations = finalContentRecs;
                    }
                }
                else
                {
                    // First time generating - create new images
                    Console.WriteLine("[GenerateImagesAndStoreData] Recommendations NOT yet persisted - generating fresh images for new session");

                    // Returns the processed dictionary together with a low-credits flag. The user
                    // image context built from the form steps is passed in for the thumbnails.
                    var (generatedProcessedRecommendations, low) = await GenerateFixedThumbnailsForContentTypesAsync(
                        finalContentRecs,
                        replicateService,
                        userImageContext
                    );

                    // A null or empty result falls back to a copy of finalContentRecs. The copied
                    // dictionary still refers to the same list objects.
                    if (generatedProcessedRecommendations != null && generatedProcessedRecommendations.Count > 0)
                    {
                        processedRecommendations = generatedProcessedRecommendations;
                    }
                    else
                    {
                        // FALLBACK: If thumbnail generation failed, use raw content without AI images
                        processedRecommendations = new Dictionary<string, List<string>>(finalContentRecs);
                    }

                    if (low)
                    {
                        lowCreditsDetected = true;
                    }
                }

                // Store the processed content recommendations in session
                // If we're reusing cached recommendations, this preserves them without regeneration
                var processedContentRecs = JsonSerializer.Serialize(processedRecommendations);
                // The same JSON goes under two session keys, so readers of either key see
                // identical data.
                HttpContext.Session.SetString("ContentRecommendations", processedContentRecs);
                // Also ensure backward compat
                HttpContext.Session.SetString("RecommendedContentNames", processedContentRecs);

                // Cache the processed recommendations
                PlatformNameCache.StoreContentRecommendations(sessionId, processedRecommendations);

                // Create structured data for the view with parsed thumbnails
                var structuredData = new Dictionary<string, List<object>>();
                
                // Every category gets an entry in structuredData, even one whose items were all
                // dropped, and that entry is an empty list.
                foreach (var category in processedRecommendations)
                {
                    var structuredItems = new List<object>();
                    // Items with fewer than four " ~ "-separated parts are dropped from
                    // structuredData, yet they stay in processedRecommendations and in the session
                    // copies written above.
                    foreach (var rawItem in category.Value)
                    {
                        // Raw format: Topic ~ Name ~ Category ~ Thumbnail ~ Description ~ LaunchUrl;
                        // classroom: Topic ~ Category ~ TrainingName ~ Description ~ URL
                        var parts = rawItem.Split(new[] { " ~ " }, StringSplitOptions.None);
                        // Example: a Course item "A ~ B ~ C ~ D ~ E ~ F" gives Name B, BasedOn C,
                        // Thumbnail D, Description E and LaunchLink F. The same item under Library
                        // or Assessment keeps everything except LaunchLink, which becomes empty.
                        if (parts.Length >= 4)
                        {
                            // An item with exactly four parts gets an empty description and link,
                            // while Name and ThumbnailPath still come from parts 1 and 3.
                            var desc = parts.Length > 4 ? parts[4] : "";
                            var basedOn = parts.Length > 2 ? parts[2] : "";
                            var objectives = parts[0];
                            var thumb = parts[3];
                            var link = parts.Length > 5 ? parts[5] : "";
                            
                            // For ClassroomTraining, the actual part order changes due to swap
                            if (category.Key == "ClassroomTraining") {
                                // Example: "T ~ Cat ~ Train ~ Desc ~ URL" gives Name Train (part
                                // 2), Description Desc and BasedOn Cat. Thumbnail, objectives and
                                // link are all blank.
                                desc = parts.ElementAtOrDefault(3) ?? "";
                                basedOn = parts.ElementAtOrDefault(1) ?? "";
                                objectives = "";
                                thumb = "";
                                link = "";
                            }
                            else if (category.Key == "Library" || category.Key == "Assessment") {
                                link = "";
                            }
                            
                            structuredItems.Add(new {
                                Name = parts.ElementAtOrDefault(category.Key == "ClassroomTraining" ? 2 : 1) ?? "",
                                Description = desc,
                                ThumbnailPath = thumb,
                                LearningObjectives = objectives,
                                BasedOn = basedOn,
                                LaunchLink = link
                            });
                        }
                    }
                    structuredData[category.Key] = structuredItems;
                }

                // Store full structured content data to prevent desync/404 issues
                HttpContext.Session.SetString("StructuredContentData", JsonSerializer.Serialize(structuredData));

                // Debug logging
                foreach (var category in processedRecommendations)
                {
                    Console.WriteLine($"[GenerateImagesAndStoreData] Final {category.Key} items generated: {category.Value?.Count ?? 0}");
                }

                // Persist recommendations to database
                bool recommendationsAlreadyPersisted = PlatformNameCache.AreObjectRecommendationsPersisted(sessionId);
                var recommendationsSaved = recommendationsAlreadyPersisted;
                if (!recommendationsAlreadyPersisted)
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Saving fresh recommendations to database for new session (new Ref_Step_ID will be created)");
                    // A successful save also marks the session as persisted in the cache and sets
                    // the status to "completed". A false result leaves recommendationsSaved false,
                    // so "completed" is not written to the generation status below.
                    recommendationsSaved = await PersistContentRecommendationsAsync(processedRecommendations);
                }
                else
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Recommendations already persisted - updating existing records with placeholder images");
                    // In this branch recommendationsSaved is already true, so the generation
                    // status is set to "completed" further down.
                    await UpdateExistingRecordsWithAIImagesAsync(processedRecommendations, sessionId);
                    // Mark as completed since recommendations are already persisted
                    HttpContext.Session.SetString("ContentRecommendationsPersisted", "completed");
                    Console.WriteLine("[GenerateImagesAndStoreData] Marking session as completed (recommendations already persisted)");
                }

                // Banners are generated only for a session saved for the first time in this call,
                // and only when no low credits were reported.
                if (!recommendationsAlreadyPersisted && !lowCreditsDetected)
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Generating fresh banner images for new session");
                    await GenerateAndSaveBannerImages(replicateService);
                }
                else if (recommendationsAlreadyPersisted)
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Banners already persisted - skipping banner generation (no replacement)");
                }
                else
                {
                    Console.WriteLine("[GenerateImagesAndStoreData] Skipping banner generation due to low credits");
                }

                Console.WriteLine("[GenerateImagesAndStoreData] Image generation and data storage completed successfully");
                CalmemexLogger.Append($"[GenerateImagesAndStoreData] Completed successfully for session {sessionId}. Low credits flag set: {lowCreditsDetected}.");

                // Set session flag when low credits detected so frontend can show notification
                if (lowCreditsDetected)
                {
                    // This method only ever sets the flag to "true" and never clears it.
                    HttpContext.Session.SetString("ReplicateLowCredits", "true");
                    Console.WriteLine("[GenerateImagesAndStoreData] Low credits detected - flag set in session");
                }

                // "completed" is set last, and only once the records are saved. The finally block
                // clears "in_progress" and "failed" but keeps "completed", so that later calls
                // return the cached response.
                if (recommendationsSaved)
                    HttpContext.Session.SetString(AIContentGenerationStatusKey, "completed");
                // Also called from the finally block, so a successful call passes the token twice.
                CancelBackgroundJobToken(jobToken, "Image generation completed");

                return Json(new
                {
                    success = true,
                    message = "Images generated and data stored successfully",
                    structuredData = structuredData,
                    processedRecommendations = processedRecommendations,
                    lowCreditsDetected = lowCreditsDetected
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GenerateImagesAndStoreData] Error: " + ex.Message);
                // Both values become "failed". The finally block then removes the generation
                // status, so a retry can start, while "ContentRecommendationsPersisted" keeps
                // reading "failed" for the poller.
                HttpContext.Session.SetString("ContentRecommendationsPersisted", "failed");
                HttpContext.Session.SetString(AIContentGenerationStatusKey, "failed");
                CancelBackgroundJobToken(jobToken, "Image generation failed");
                CalmemexLogger.Append($"[GenerateImagesAndStoreData] Exception for session {cacheSessionId}.", ex);
                // The exception message is passed on in the error text, and the response is still
                // a JSON body rather than an error status code.
                return Json(new { success = false, error = "Error generating images: " + ex.Message });
            }
            finally
            {
                // An "in_progress" status left behind by a generation this call started means it
                // exited early. Clearing it, along with "failed", lets the next request start
                // again instead of being blocked for good. A call that returned before starting a
                // generation leaves the running one's status and image job alone.
                var generationStatus = HttpContext.Session.GetString(AIContentGenerationStatusKey);
                // Example: a user call that returned early because another request had set
                // "in_progress" leaves generationStarted false, so that status stays. A leftover
                // "failed" is cleared whatever this call did.
                if ((generationStarted && string.Equals(generationStatus, "in_progress", StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(generationStatus, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    HttpContext.Session.Remove(AIContentGenerationStatusKey);
                }
                
                if (generationStarted && !string.IsNullOrEmpty(cacheSessionId))
                {
                    // Only the call that set generationStarted ends the image job for this
                    // session.
                    PlatformNameCache.EndImageJob(cacheSessionId);
                }

                CancelBackgroundJobToken(jobToken, "Image generation request completed (cleanup)");
            }
        }

        /// <summary>
        /// Returns the normalized "ContentRecommendationsPersisted" value, which a page can poll
        /// while generation runs.
        /// </summary>
        [HttpGet]
        public IActionResult GetContentPersistenceStatus()
        {
            var rawStatus = HttpContext.Session.GetString("ContentRecommendationsPersisted");
            var status = NormalizeContentPersistenceStatus(rawStatus);
            return Json(new { status = status });
        }

        /// <summary>
        /// Maps blank or missing input to "unknown", "true" to "completed" and "false" to
        /// "pending", ignoring case and outer spaces. Any other value is returned trimmed and
        /// lowercased, so " Failed " becomes "failed".
        /// </summary>
        private static string NormalizeContentPersistenceStatus(string? rawStatus)
        {
            if (string.IsNullOrWhiteSpace(rawStatus))
            {
                return "unknown";
            }

            rawStatus = rawStatus.Trim();

            if (string.Equals(rawStatus, "true", StringComparison.OrdinalIgnoreCase))
            {
                return "completed";
            }

            if (string.Equals(rawStatus, "false", StringComparison.OrdinalIgnoreCase))
            {
                return "pending";
            }

            return rawStatus.ToLowerInvariant();
        }

        /// <summary>
        /// Returns true only when the database save reports success. Each false path except the
        /// exception leaves "ContentRecommendationsPersisted" as it was, and the exception path
        /// sets it to "failed".
        /// </summary>
        private async Task<bool> PersistContentRecommendationsAsync(Dictionary<string, List<string>> processedRecommendations)
        {
            if (processedRecommendations == null || processedRecommendations.Count == 0)
            {
                Console.WriteLine("[ContentPersistence] No processed recommendations available to persist");
                return false;
            }

            // Compliance mode guard - skip persisting if compliance mode is enabled
            if (IsComplianceMode())
            {
                Console.WriteLine("[ContentPersistence] Compliance mode detected - skipping persistence");
                // Returning false here leaves no persisted mark, so a later call for the session
                // would try to save again.
                return false;
            }

            var userEmail = ResolveUserEmailFromSession("content-persistence");
            // The "SessionID" session value takes precedence, and the cached session ID is used
            // only when it is empty. The persisted mark below is keyed by whichever ID is chosen.
            var sessionIdForDb = HttpContext.Session.GetString("SessionID");
            if (string.IsNullOrEmpty(sessionIdForDb))
            {
                sessionIdForDb = GetCacheSessionId();
            }

            // Without both an email and a session ID nothing is written, and the status value is
            // not changed.
            if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(sessionIdForDb))
            {
                Console.WriteLine($"[ContentPersistence] Cannot persist content: userEmail={userEmail}, sessionId={sessionIdForDb}");
                return false;
            }

            try
            {
                // The AI content step is ensured before the save, so the saved recommendations
                // have a step record to attach to.
                await EnsureAIContentStepExistsAsync(userEmail, sessionIdForDb);

                var saveResult = await SaveAllContentRecommendationsToDatabaseWithParams(userEmail, sessionIdForDb, processedRecommendations, _context);
                if (saveResult)
                {
                    // The mark is set only after a successful save. Because of this, the next call
                    // in the same session takes the reuse path instead of generating again.
                    PlatformNameCache.MarkObjectRecommendationsPersisted(sessionIdForDb);
                    HttpContext.Session.SetString("ContentRecommendationsPersisted", "completed");
                    Console.WriteLine("[ContentPersistence] Successfully persisted processed content recommendations to database");
                    CalmemexLogger.Append($"[ContentPersistence] Successfully saved recommendations for session {sessionIdForDb}, user {userEmail}.");
                    return true;
                }

                Console.WriteLine("[ContentPersistence] Save returned false - not marking as persisted");
                CalmemexLogger.Append($"[ContentPersistence] Stored procedure returned false for session {sessionIdForDb}, user {userEmail}.");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ContentPersistence] Error persisting content recommendations: " + ex.Message);
                // The exception is swallowed and false is returned. The caller then skips
                // "completed" but still returns success, while the status value reads "failed".
                HttpContext.Session.SetString("ContentRecommendationsPersisted", "failed");
                CalmemexLogger.Append($"[ContentPersistence] Exception while saving recommendations for session {sessionIdForDb}, user {userEmail}.", ex);
                return false;
            }
        }
    }
}
