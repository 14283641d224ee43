using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Returns true when at least one row was saved, or when this session was already persisted
        /// and nothing is written. Returns false for a missing email or session, empty input, no
        /// ordered records, no successful save, or any exception. The dedupe step below writes new
        /// lists back into the caller's dictionary, so the caller sees them too.
        /// </summary>
        private async Task<bool> SaveAllContentRecommendationsToDatabaseWithParams(string userEmail, string sessionId, Dictionary<string, List<string>> contentRecommendations, AppDbContext context)
        {
            try
            {
                Console.WriteLine("[SaveAllContentRecommendationsWithParams] Starting to save all content recommendations to [API].[AddModifyDomainObjectRecommendation]");

                if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(sessionId))
                {
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Cannot save: userEmail={userEmail}, sessionId={sessionId}");
                    return false;
                }

                // If recommendations were already persisted for this session, this is a duplicate save attempt - skip it
                if (PlatformNameCache.AreObjectRecommendationsPersisted(sessionId))
                {
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Recommendations already persisted for this session - skipping duplicate save (already completed)");
                    // An earlier save counts as success, so callers cannot tell a skipped save
                    // from a fresh one.
                    return true;
                }

                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Saving fresh recommendations to database (new session, new Ref_Step_ID will be created)");

                // Validate content recommendations
                if (contentRecommendations == null || contentRecommendations.Count == 0)
                {
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] No valid content recommendations found");
                    return false;
                }

                // Dedupe exact duplicates before processing so repeated model output does not
                // leak into alternate options and later become duplicate saved steps.
                foreach (var key in contentRecommendations.Keys.ToList())
                {
                    // A null list is left in place. Later steps read values through null-tolerant
                    // access.
                    var items = contentRecommendations[key];
                    if (items == null) continue;

                    var originalCount = items.Count;
                    // Blank entries are dropped. Duplicates are matched case-insensitively and the
                    // first spelling is kept, so the order within the list holds.
                    var deduped = items
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (deduped.Count != originalCount)
                    {
                        Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Removed {originalCount - deduped.Count} exact duplicate rows for '{key}' before processing");
                    }

                    // This replaces the list in the caller's dictionary, not in a copy.
                    contentRecommendations[key] = deduped;
                }

                // Only inject MOOC courses if recommendations haven't been processed yet
                // If images are already present, recommendations were already processed
                var hasImages = contentRecommendations.SelectMany(kvp => kvp.Value ?? new List<string>()).Any(ContainsGeneratedImageReference);
                // Both branches compute the same flag and apply the same limits. The only
                // difference is whether MOOC courses are injected first.
                if (!hasImages)
                {
                    // Recommendations not yet processed - inject MOOC courses and apply limits
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Recommendations not yet processed - injecting MOOC courses and applying limits");
                    InjectMoocCoursesIntoContentRecommendations(
                        contentRecommendations,
                        sessionId,
                        false);
                    var mustIncludeMoocCourses = contentRecommendations.GetValueOrDefault("Course")?.Any(IsMoocCourseEntry) == true;

                    // The dictionary is reassigned from here on. Later changes go to the returned
                    // instance, not necessarily the caller's.
                    contentRecommendations = ApplyContentSlotLimits(
                        contentRecommendations,
                        mustIncludeMoocCourses);
                }
                else
                {
                    // Recommendations already processed - just apply limits to ensure we don't exceed max items per type
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Recommendations already processed with images - only applying limits");
                    var mustIncludeMoocCourses = contentRecommendations.GetValueOrDefault("Course")?.Any(IsMoocCourseEntry) == true;

                    contentRecommendations = ApplyContentSlotLimits(
                        contentRecommendations,
                        mustIncludeMoocCourses);
                }

                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] After applying limits - Library: {contentRecommendations.GetValueOrDefault("Library")?.Count ?? 0}, Course: {contentRecommendations.GetValueOrDefault("Course")?.Count ?? 0}, LP: {contentRecommendations.GetValueOrDefault("LP")?.Count ?? 0}, Assessment: {contentRecommendations.GetValueOrDefault("Assessment")?.Count ?? 0}, ClassroomTraining: {contentRecommendations.GetValueOrDefault("ClassroomTraining")?.Count ?? 0}");

                var fallbackContentContext = BuildFallbackContentContext();
                // Baseline types are added after the limits above, so only the cap loop below
                // trims them.
                EnsureBaselineContentTypes(contentRecommendations, fallbackContentContext);

                // Ensure only maximum number of content items per type (this may have been done above, but double-check)
                foreach (var key in contentRecommendations.Keys.ToList()) // Use ToList to avoid modification during iteration
                {
                    // A limit of zero or less means no cap in this loop. The grouping step later
                    // treats it as 5.
                    var limit = GetSlotLimitForContentType(key);

                    // Additional safety check to ensure no more than maximum items per type
                    if (limit > 0 && contentRecommendations[key]?.Count > limit)
                    {
                        Console.WriteLine($"[SaveAllContentRecommendationsWithParams] WARNING: {key} has {contentRecommendations[key].Count} items, limiting to {limit}");
                        contentRecommendations[key] = contentRecommendations[key].Take(limit).ToList();
                    }
                }

                // The step must exist before any recommendation row refers to AiContentStepName.
                await EnsureAIContentStepExistsAsync(userEmail, sessionId, context);

                var spExecutor = new StoredProcedureExecutor(context);

                // Prepare ordered records for ALL content types (including limited items)
                var orderedRecords = BuildOrderedRecordsFromRaw(contentRecommendations);
                // An empty result returns false even after baseline types were added, and nothing
                // is written.
                if (orderedRecords == null || orderedRecords.Count == 0)
                {
                    Console.WriteLine("[SaveAllContentRecommendationsWithParams] No ordered content records available to save");
                    return false;
                }

                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Built {orderedRecords.Count} ordered records from content recommendations");

                // Deduplicate records by type, name and topic before saving
                var deduplicatedRecords = new Dictionary<string, ContentItemRecord>(StringComparer.OrdinalIgnoreCase);
                var finalOrderedRecords = new List<ContentItemRecord>();

                foreach (var record in orderedRecords)
                {
                    var recordType = record.MappedObjectType ?? record.OriginalType ?? "Content";
                    // The dictionary comparer makes the key case-insensitive. A null name or topic
                    // becomes an empty segment, so two nameless records of one type and topic
                    // collide.
                    var uniqueKey = $"{recordType}|{record.ObjectName}|{record.TopicName}";

                    if (!deduplicatedRecords.TryGetValue(uniqueKey, out var existingRecord))
                    {
                        deduplicatedRecords[uniqueKey] = record;
                        finalOrderedRecords.Add(record);
                        Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Added unique record: {recordType} - {record.ObjectName} with ObjectImage: '{record.ObjectImage}'");
                    }
                    else
                    {
                        // If duplicate found, prefer the one with an image
                        var newHasImage = IsGeneratedImageAsset(record.ObjectImage);
                        var existingHasImage = IsGeneratedImageAsset(existingRecord.ObjectImage);

                        if (newHasImage && !existingHasImage)
                        {
                            // Replace with record that has image
                            var index = finalOrderedRecords.IndexOf(existingRecord);
                            if (index >= 0)
                            {
                                // The replacement takes the first occurrence's slot, so output
                                // order follows first appearance.
                                finalOrderedRecords[index] = record;
                                deduplicatedRecords[uniqueKey] = record;
                                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Replaced duplicate with image version: {recordType} - {record.ObjectName} with ObjectImage: '{record.ObjectImage}'");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Skipping duplicate record: {recordType} - {record.ObjectName} - {record.TopicName}");
                        }
                    }
                }

                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] After deduplication: {finalOrderedRecords.Count} unique records (was {orderedRecords.Count})");

                // CRITICAL: Group records by type and ensure each type has at least the maximum items (pad with defaults if needed)
                var groupedByType = new Dictionary<string, List<ContentItemRecord>>(StringComparer.OrdinalIgnoreCase);

                // First, group all existing records
                foreach (var record in finalOrderedRecords)
                {
                    // Grouping uses the normalized type. The save loop later numbers by the raw
                    // mapped or original type.
                    var normalizedType = NormalizeSlotType(record.MappedObjectType ?? record.OriginalType ?? "Content");

                    if (!groupedByType.TryGetValue(normalizedType, out var bucket))
                    {
                        bucket = new List<ContentItemRecord>();
                        groupedByType[normalizedType] = bucket;
                    }

                    var limit = GetSlotLimitForContentType(normalizedType);
                    if (limit <= 0)
                    {
                        // An unknown type with no configured limit keeps at most 5 records, e.g.
                        // its sixth record is skipped.
                        limit = 5; // Default maximum for unknown types
                    }

                    // Only add up to the maximum limit for each type
                    if (bucket.Count < limit)
                    {
                        // Double-check: Ensure no placeholder URLs before adding
                        if (!string.IsNullOrWhiteSpace(record.ObjectImage) && !IsGeneratedImageAsset(record.ObjectImage))
                        {
                            Console.WriteLine($"[SaveAllContentRecommendationsWithParams] WARNING: {normalizedType} record has non-AI image URL, clearing: {record.ObjectImage}");
                            // This changes the record itself, not a copy kept for the bucket.
                            record.ObjectImage = string.Empty;
                        }

                        bucket.Add(record);
                        Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Added {normalizedType} record {bucket.Count}: {record.ObjectName} with ObjectImage: '{record.ObjectImage}'");
                    }
                    else
                    {
                        // Records past the limit are dropped in arrival order, before any
                        // preference for images.
                        Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Skipping {normalizedType} record (already have {limit}): {record.ObjectName}");
                    }
                }

                // CRITICAL: Now ensure each type has at least the maximum items by padding with defaults
                // Process in order: Elearn, Assessment, LearningPath, Library, Classroom
                var typeProcessingOrder = new[] { "Elearn", "Assessment", "LearningPath", "Library", "Classroom" };
                var finalPaddedRecords = new List<ContentItemRecord>();

                foreach (var typeName in typeProcessingOrder)
                {
                    // Get or create bucket for this type
                    if (!groupedByType.TryGetValue(typeName, out var bucket))
                    {
                        bucket = new List<ContentItemRecord>();
                        groupedByType[typeName] = bucket;
                    }

                    var currentCount = bucket.Count;
                    var requiredLimit = GetSlotLimitForContentType(typeName);
                    if (requiredLimit <= 0)
                    {
                        requiredLimit = 5; // Default maximum
                    }

                    // Pad with defaults until we reach the maximum
                    while (currentCount < requiredLimit)
                    {
                        // The current count is passed as the default's position. Null ends
                        // padding, so a bucket may stay below its limit.
                        var defaultRecord = CreateDefaultRecordForType(typeName, currentCount);
                        if (defaultRecord != null)
                        {
                            // Ensure default has NO placeholder URLs
                            if (!string.IsNullOrWhiteSpace(defaultRecord.ObjectImage))
                            {
                                // Clear any placeholder URLs
                                if (defaultRecord.ObjectImage.Contains("example.com") ||
                                    defaultRecord.ObjectImage.Contains("placeholder") ||
                                    !IsGeneratedImageAsset(defaultRecord.ObjectImage))
                                {
                                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Clearing placeholder image from default {typeName} record: {defaultRecord.ObjectImage}");
                                    defaultRecord.ObjectImage = string.Empty;
                                }
                            }

                            bucket.Add(defaultRecord);
                            Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Added default {typeName} record {bucket.Count}: {defaultRecord.ObjectName}");
                            currentCount++;
                        }
                        else
                        {
                            break; // No more defaults available
                        }
                    }

                    // CRITICAL: Only add up to the maximum limit for this type
                    // Prefer records with images over records without
                    var bucketCount = bucket.Count;
                    // OrderByDescending is stable, so records keep their order within the image
                    // and no-image groups. For example, with a limit of 5 and 3 imaged records
                    // among 7, those 3 come first and 2 no-image records follow.
                    var orderedBucket = bucket
                        .OrderByDescending(r => IsUsableImageUrl(r.ObjectImage) ? 1 : 0) // Prefer records with images first
                        .Take(requiredLimit)
                        .ToList();
                    finalPaddedRecords.AddRange(orderedBucket);
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Added {orderedBucket.Count} {typeName} records to final (had {bucketCount} in bucket)");
                }

                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Final record count after filling defaults: {finalPaddedRecords.Count}");

                // Now assign sequences per type (each type starts from 1)
                // Sequence is per ObjectType, not global
                // Apply Elearn-based learning path course names BEFORE assigning sequences
                finalPaddedRecords = ApplyLearningPathStepNamesFromElearn(finalPaddedRecords);
                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] After applying Elearn mapping: {finalPaddedRecords.Count} records");

                var typeSequences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                var environmentBaseUrl = GetEnvironmentSpecificBaseUrl(false);
                string? environmentHost = null;
                if (!string.IsNullOrWhiteSpace(environmentBaseUrl))
                {
                    environmentBaseUrl = environmentBaseUrl.Trim().TrimEnd('/');
                    environmentHost = ExtractHostFromUrl(environmentBaseUrl);
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Using environment-specific base URL for image host rewrite: '{environmentBaseUrl}'");
                }

                var savedAny = false;
                foreach (var record in finalPaddedRecords)
                {
                    try
                    {
                        var objectType = record.MappedObjectType ?? record.OriginalType ?? "Content";

                        // Get next sequence for this type (starts from 1 for each type)
                        var typeSequence = typeSequences.TryGetValue(objectType, out var currentTypeSeq) ? currentTypeSeq : 0;
                        typeSequence++;
                        typeSequences[objectType] = typeSequence;

                        // Use ObjectImage from record
                        // If ObjectImage is empty, fall back to Extra only if it's an actual image URL
                        var objectImage = record.ObjectImage ?? string.Empty;

                        // Fallback: If ObjectImage is empty, check Extra, but ONLY if it's an actual image URL
                        var extraValue = record.ExtraValue ?? string.Empty;
                        // Extra is used only when ObjectImage is blank and Extra passes the image
                        // check.
                        if (string.IsNullOrWhiteSpace(objectImage))
                        {
                            if (IsActualImageUrl(extraValue))
                            {
                                objectImage = extraValue;
                            }
                        }

                        // CRITICAL: Final validation - ensure ObjectImage is never an HTML page
                        if (!string.IsNullOrWhiteSpace(objectImage) && !IsActualImageUrl(objectImage))
                        {
                            Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Rejecting non-image URL for ObjectImage for {objectType} #{typeSequence}: {objectImage}");
                            objectImage = string.Empty;
                        }

                        // CRITICAL: Always rewrite host to environment-specific base URL
                        if (!string.IsNullOrWhiteSpace(objectImage) && !string.IsNullOrWhiteSpace(environmentBaseUrl))
                        {
                            try
                            {
                                // Only rewrite if it's not already the environment URL
                                if (!objectImage.StartsWith(environmentBaseUrl, StringComparison.OrdinalIgnoreCase))
                                {
                                    // If it's an uploads path, construct environment URL
                                    if (objectImage.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase))
                                    {
                                        objectImage = $"{environmentBaseUrl}{objectImage}";
                                    }
                                    else if (Uri.TryCreate(objectImage, UriKind.Absolute, out var objectUri))
                                    {
                                        // Rewrite hostname if needed
                                        var objectHost = objectUri.Host;
                                        if (ShouldRewriteHost(objectHost, environmentHost))
                                        {
                                            // The scheme and host come from the base URL. Path and
                                            // query are kept and any fragment is dropped.
                                            objectImage = $"{environmentBaseUrl}{objectUri.PathAndQuery}";
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] WARNING: Failed to rewrite ObjectImage host: {ex.Message}");
                            }
                        }

                        // For LearningPath records, Extra must contain the learning path COURSE NAME, never an image URL.
                        // Images live only in ObjectImage; Extra is used to provide a human-friendly course label such as
                        // "Computer Literacy Full - Complete" for the UI.
                        //
                        // Behaviour:
                        // - ExtraValue is preserved exactly as provided (course name)
                        // - For all other record types image URLs are moved out of Extra and other URLs are rewritten.
                        // Determine if this record type should preserve Extra field
                        var shouldPreserveExtra = ShouldPreserveExtraForType(record.MappedObjectType ?? objectType);

                        // CRITICAL: Always rewrite Extra URLs to environment-specific base URL, BUT preserve for LearningPath
                        if (shouldPreserveExtra)
                        {
                            // This is a learning path - preserve Extra exactly as-is
                            Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Preserving LearningPath Extra field: '{extraValue}'");
                        }
                        else if (!string.IsNullOrWhiteSpace(extraValue) && IsActualImageUrl(extraValue))
                        {
                            // For non-learning-path types, if Extra contains an image URL and ObjectImage is empty, move it
                            if (string.IsNullOrWhiteSpace(objectImage))
                            {
                                // By this point objectImage is usually set from the fallback
                                // above, so this mostly just clears Extra.
                                objectImage = extraValue;
                            }

                            // Clear Extra for non-learning-path types (URLs should not be in Extra)
                            extraValue = string.Empty;
                        }
                        else if (!shouldPreserveExtra && !string.IsNullOrWhiteSpace(extraValue) && LooksLikeUrl(extraValue) && !string.IsNullOrWhiteSpace(environmentBaseUrl))
                        {
                            // Only rewrite URL-like Extra values for non-learning-path types
                            try
                            {
                                if (!extraValue.StartsWith(environmentBaseUrl, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Extra also accepts "/static/" paths, unlike ObjectImage,
                                    // which only prefixes "/uploads/".
                                    if (extraValue.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase) ||
                                        extraValue.StartsWith("/static/", StringComparison.OrdinalIgnoreCase))
                                    {
                                        extraValue = $"{environmentBaseUrl}{extraValue}";
                                    }
                                    else if (Uri.TryCreate(extraValue, UriKind.Absolute, out var uri))
                                    {
                                        if (ShouldRewriteHost(uri.Host, environmentHost))
                                        {
                                            extraValue = $"{environmentBaseUrl}{uri.PathAndQuery}";
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] WARNING: Failed to rewrite Extra URL: {ex.Message}");
                            }
                        }

                        // Ensure ObjectImage is never null
                        if (string.IsNullOrWhiteSpace(objectImage))
                        {
                            // A whitespace-only value is stored as an empty string.
                            objectImage = string.Empty; // Empty string is acceptable, but prefer to have an image
                        }

                        // Store the normalized & possibly rewritten values back on the record so any downstream
                        // rendering uses the same (correct) image and metadata.
                        record.ObjectImage = objectImage;
                        // Preserved Extra is never written back, so the record keeps exactly what
                        // it arrived with.
                        if (!shouldPreserveExtra)
                        {
                            record.ExtraValue = extraValue;
                        }

                        // Save content directly to [API].[AddModifyDomainObjectRecommendation]
                        var saveParams = new[]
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
                            new SqlParameter("@Extra", extraValue),
                            new SqlParameter("@Extra1", record.Extra1Value ?? "")
                        };

                        // DIAGNOSTIC: Log the image and Extra parameters before SP call for the first 2 per type
                        if (typeSequence <= 2)
                        {
                            // Only the first two rows per type are logged here, to keep the output
                            // shorter.
                            Console.WriteLine($"[SaveAllContentRecommendationsWithParams] SP ObjectImage payload: '{objectImage}' for {objectType} #{typeSequence} ({record.ObjectName}), Extra (image URL): '{extraValue}'");
                        }

                        // Each row is its own procedure call with no surrounding transaction here.
                        // Rows saved before a failure stay saved.
                        await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainObjectRecommendation]", saveParams);

                        // Always log ObjectImage (not just for first 2)
                        Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Saved {objectType} record #{typeSequence}: {record.ObjectName} with ObjectImage: '{objectImage}'");

                        savedAny = true;
                    }
                    catch (Exception recordEx)
                    {
                        // The sequence number was already used, so a failed row leaves a gap in
                        // that type's numbering.
                        Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Error saving record: {recordEx.Message}");
                        // Continue with next record
                    }
                }

                // One successful row is enough for the whole call to report success.
                if (savedAny)
                {
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Successfully saved {orderedRecords.Count} content recommendations");
                }
                else
                {
                    Console.WriteLine($"[SaveAllContentRecommendationsWithParams] No records were saved successfully");
                }
                return savedAny;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SaveAllContentRecommendationsWithParams] Error: {ex.Message}");
                return false;
            }
        }
    }
}
