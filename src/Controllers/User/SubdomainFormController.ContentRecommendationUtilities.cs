/*
 * Collects helpers that the form controller uses to find the user's email in session, record an
 * AI-content step through a stored procedure, and shape content recommendations. Recommendations
 * travel as a dictionary from content type to lists of " ~ "-separated entries. In each entry the
 * second segment is a title, the fourth an image URL, and a non-blank seventh marks a MOOC course,
 * so the readers, filters and slot limits all depend on those positions. Course images come from
 * the per-session cache first and the session JSON second. When no recommendations exist, a
 * baseline set is generated from form answers with a Random seeded from the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Utilities;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Returns the first non-blank value found under the candidate session keys, checked in
        /// array order. Failing that, it returns the first step field named Email in the saved
        /// multi-step form data. It returns an empty string, never null, when nothing matches, and
        /// the purpose argument only appears in log lines.
        /// </summary>
        private string ResolveUserEmailFromSession(string purpose = null)
        {
            // Order decides precedence: when both UserEmail and AdminEmail are set, UserEmail
            // wins.
            string[] candidateKeys = new string[]
            {
                "UserEmailID",
                "UserEmail",
                "loggedInUserEmail",
                "AdminEmail",
                "AddAdminEmail",
                "EditingEmail"
            };

            foreach (string key in candidateKeys)
            {
                string candidate = HttpContext.Session.GetString(key);
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    // A value found under any other key is copied into UserEmailID, so the next
                    // call stops at the first key.
                    if (!string.Equals(key, "UserEmailID", StringComparison.OrdinalIgnoreCase))
                    {
                        HttpContext.Session.SetString("UserEmailID", candidate);
                    }

                    Console.WriteLine($"[UserEmailResolver] Resolved user email '{candidate}' from session key '{key}' (purpose: {purpose ?? "general"})");
                    return candidate.Trim();
                }
            }

            // Try DynamicStepModel[] array format
            try
            {
                // The same session key is read twice, first as an array and then as a dictionary.
                // JSON in the other shape makes the deserializer throw, and the catch only logs it
                // so the next format can still be tried.
                var stepArray = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                if (stepArray != null)
                {
                    foreach (var step in stepArray)
                    {
                        // Field names match Email in any case, and the first step holding a
                        // non-blank one wins.
                        var emailField = step?.Fields?.FirstOrDefault(f => string.Equals(f.Name, "Email", StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrWhiteSpace(emailField?.Value))
                        {
                            string emailValue = emailField.Value.Trim();
                            HttpContext.Session.SetString("UserEmailID", emailValue);
                            Console.WriteLine($"[UserEmailResolver] Resolved user email '{emailValue}' from MultiStepForm_UserData array (purpose: {purpose ?? "general"})");
                            return emailValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UserEmailResolver] Unable to read MultiStepForm_UserData array: {ex.Message}");
            }

            // Try Dictionary<string, DynamicStepModel> format
            try
            {
                // Steps are scanned in the dictionary's enumeration order.
                var dictionary = HttpContext.Session.GetObjectFromJson<Dictionary<string, DynamicStepModel>>("MultiStepForm_UserData");
                if (dictionary != null)
                {
                    foreach (var step in dictionary.Values)
                    {
                        var emailField = step?.Fields?.FirstOrDefault(f => string.Equals(f.Name, "Email", StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrWhiteSpace(emailField?.Value))
                        {
                            string emailValue = emailField.Value.Trim();
                            HttpContext.Session.SetString("UserEmailID", emailValue);
                            Console.WriteLine($"[UserEmailResolver] Resolved user email '{emailValue}' from MultiStepForm_UserData dictionary (purpose: {purpose ?? "general"})");
                            return emailValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UserEmailResolver] Unable to read MultiStepForm_UserData dictionary: {ex.Message}");
            }

            Console.WriteLine($"[UserEmailResolver] Failed to resolve user email (purpose: {purpose ?? "general"})");
            return string.Empty;
        }

        /// <summary>
        /// Calls the stored procedure with AiContentStepName, sequence 1, label AI_Content and the
        /// current UTC time as the label value. A blank email or session ID skips the call, and any
        /// failure is only logged, so callers get no signal that the step was not written. The
        /// override context, when given, replaces _context.
        /// </summary>
        private async Task EnsureAIContentStepExistsAsync(string userEmail, string sessionId, AppDbContext? dbContextOverride = null)
        {
            if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(sessionId))
            {
                Console.WriteLine("[AIContentStep] Cannot ensure AI content step - missing userEmail or sessionId");
                return;
            }

            try
            {
                var executor = new StoredProcedureExecutor(dbContextOverride ?? _context);
                var parameters = new[]
                {
                    new SqlParameter("@UserEmailID", userEmail),
                    new SqlParameter("@StepName", AiContentStepName),
                    new SqlParameter("@Sequence", 1),
                    new SqlParameter("@LabelName", "AI_Content"),
                    new SqlParameter("@LabelValues", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")),
                    new SqlParameter("@UserSessionID", sessionId)
                };

                await executor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", parameters);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AIContentStep] Unable to ensure AI content step exists: {ex.Message}");
            }
        }

        private static bool LooksLikeUrl(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (value.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("/images/", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("/static/", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("/content/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (value.Contains(".png", StringComparison.OrdinalIgnoreCase) ||
                value.Contains(".jpg", StringComparison.OrdinalIgnoreCase) ||
                value.Contains(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                value.Contains(".gif", StringComparison.OrdinalIgnoreCase) ||
                value.Contains(".svg", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps raw object type labels, trimmed and case-insensitively, to canonical slot names;
        /// for example ' NormalLP ' becomes LearningPath. Blank input gives Content, and an unknown
        /// label comes back exactly as passed, without trimming.
        /// </summary>
        private static string NormalizeSlotType(string? objectType)
        {
            if (string.IsNullOrWhiteSpace(objectType))
                return "Content";

            var normalized = objectType.Trim().ToLowerInvariant();
            return normalized switch
            {
                "library" => "Library",
                "elearn" or "course" or "normalcourse" => "Elearn",
                "assessment" or "normalassessment" => "Assessment",
                "learningpath" or "lp" or "normallp" => "LearningPath",
                "classroom" or "classroomtraining" or "normalclassroomtraining" => "Classroom",
                _ => objectType
            };
        }

        /// <summary>
        /// Bounds-checked read of one split segment. A null array, a negative or too-large index,
        /// or a null element all give an empty string; otherwise it returns the trimmed segment.
        /// </summary>
        private static string SafePart(string?[]? parts, int index)
        {
            if (parts == null || index < 0 || index >= parts.Length)
                return string.Empty;
            return parts[index]?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Keeps a supplied launch URL, trimmed; otherwise maps the content type to a route word
        /// and passes that word and the object name to BuildFallbackContentUrl.
        /// </summary>
        private string EnsureLaunchUrl(string? launchUrl, string? contentType, string? objectName)
        {
            if (!string.IsNullOrWhiteSpace(launchUrl))
                return launchUrl.Trim();

            // The type is lowercased but not trimmed, so ' course' or a null type falls to the
            // content default; Elearn maps to course and Classroom to classroomtraining.
            var type = contentType?.ToLowerInvariant() switch
            {
                "course" => "course",
                "elearn" => "course",
                "lp" => "learningpath",
                "learningpath" => "learningpath",
                "assessment" => "assessment",
                "classroomtraining" => "classroomtraining",
                "classroom" => "classroomtraining",
                "library" => "library",
                _ => "content"
            };

            return BuildFallbackContentUrl(type, objectName);
        }

        private string?[]? NormalizeParts(string?[]? parts)
        {
            if (parts == null || parts.Length == 0)
                return Array.Empty<string?>();
            
            var list = new List<string?>(parts.Length);
            bool launchUrlSkipped = false;
            
            for (int i = 0; i < parts.Length; i++)
            {
                var segment = parts[i]?.Trim() ?? string.Empty;
                
                // list.Count == 1 pins the check to the slot right after the first kept segment,
                // and the flag stops a second URL from being dropped.
                if (!launchUrlSkipped && list.Count == 1 && LooksLikeUrl(segment))
                {
                    launchUrlSkipped = true;
                    continue;
                }
                
                list.Add(segment);
            }
            
            return list.ToArray();
        }

        /// <summary>
        /// Determines if a content type should include a launch URL
        /// </summary>
        private static bool ShouldIncludeLaunchUrl(string mappedType)
        {
            // Case-insensitive, so both the canonical names from NormalizeSlotType and lowercase
            // raw labels match.
            return string.Equals(mappedType, "Elearn", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mappedType, "Library", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines if a content type should preserve the extra value
        /// </summary>
        private static bool ShouldPreserveExtraForType(string mappedType)
        {
            // LearningPath is the only type that keeps its extra value without qualifying for a
            // launch URL.
            return string.Equals(mappedType, "LearningPath", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Performs final validation and cleanup on a content record
        /// </summary>
        private ContentItemRecord? FinalizeContentRecord(ContentItemRecord? record)
        {
            // Mutates and returns the same record; a null record passes through as null.
            if (record == null)
                return null;

            // A blank mapped type falls back to the original type, then to Content, so the checks
            // below always have a value to compare.
            if (string.IsNullOrWhiteSpace(record.MappedObjectType))
            {
                record.MappedObjectType = string.IsNullOrWhiteSpace(record.OriginalType) ? "Content" : record.OriginalType;
            }

            // TrainingName is kept only for Classroom records.
            if (!string.Equals(record.MappedObjectType, "Classroom", StringComparison.OrdinalIgnoreCase))
            {
                record.TrainingName = string.Empty;
            }

            // ExtraValue survives only for Elearn and Library, the types ShouldIncludeLaunchUrl
            // accepts, and for LearningPath; every other type has it blanked.
            if (!ShouldIncludeLaunchUrl(record.MappedObjectType) && !ShouldPreserveExtraForType(record.MappedObjectType))
            {
                record.ExtraValue = string.Empty;
            }

            // If ObjectDescription contains anything that looks like a URL or path, clear it
            if (!string.IsNullOrWhiteSpace(record.ObjectDescription))
            {
                // Because LooksLikeUrl matches image extensions anywhere, a description such as
                // 'See chart.png' is cleared as well, and so is any text containing placeholder or
                // ai-thumb.
                if (LooksLikeUrl(record.ObjectDescription) || 
                    record.ObjectDescription.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase) ||
                    record.ObjectDescription.StartsWith("/static/", StringComparison.OrdinalIgnoreCase) ||
                    record.ObjectDescription.Contains("placeholder", StringComparison.OrdinalIgnoreCase) ||
                    record.ObjectDescription.Contains("ai-thumb", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[FinalizeContentRecord] WARNING: ObjectDescription contains URL/path '{record.ObjectDescription}', clearing it");
                    record.ObjectDescription = string.Empty;
                }
            }

            return record;
        }

        /// <summary>
        /// Checks the cached recommendations for this session first, then the recommendations
        /// stored as session JSON. It returns the first usable image URL for the course, or an
        /// empty string.
        /// </summary>
        private string ResolveCourseImageForSession(string sessionId, string courseName, string? providerCore = null)
        {
            var cachedCourseImage = FindCourseImageInCachedRecommendations(sessionId, courseName, providerCore);
            if (!string.IsNullOrWhiteSpace(cachedCourseImage))
            {
                return cachedCourseImage;
            }

            var sessionRecommendations = TryGetContentRecommendationsFromSession();
            var sessionCourseImage = FindCourseImageInRecommendations(sessionRecommendations, courseName, providerCore);
            return sessionCourseImage ?? string.Empty;
        }

        /// <summary>
        /// A blank session ID returns empty without touching the cache.
        /// </summary>
        private static string FindCourseImageInCachedRecommendations(string? sessionId, string courseName, string? providerCore = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return string.Empty;
            }

            var recommendations = PlatformNameCache.GetContentRecommendations(sessionId);
            var courseImage = FindCourseImageInRecommendations(recommendations, courseName, providerCore);
            return courseImage ?? string.Empty;
        }

        /// <summary>
        /// Scans only the Course list for an entry whose second segment equals the course name,
        /// ignoring case, and whose fourth segment is a non-placeholder image; it returns null when
        /// none matches. With a provider given, an entry matches only if its seventh segment is
        /// blank, absent or equal to that provider. So for provider X, 'c ~ Intro ~ d ~ img.png ~ e
        /// ~ f ~ Y' is skipped. Whether a key spelled 'course' also works depends on the
        /// dictionary's comparer.
        /// </summary>
        private static string? FindCourseImageInRecommendations(
            Dictionary<string, List<string>>? recommendations,
            string courseName,
            string? providerCore = null)
        {
            if (recommendations == null ||
                !recommendations.TryGetValue("Course", out var courses) ||
                courses == null ||
                string.IsNullOrWhiteSpace(courseName))
            {
                return null;
            }

            foreach (var entry in courses)
            {
                // Entries with fewer than four segments cannot carry an image and are skipped.
                var parts = entry?.Split(" ~ ");
                if (parts == null || parts.Length < 4)
                    continue;

                var title = parts[1]?.Trim();
                var imageUrl = parts[3]?.Trim();
                var entryProvider = parts.Length >= 7 ? parts[6]?.Trim() : null;

                if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(imageUrl) || LooksLikePlaceholderImage(imageUrl))
                {
                    continue;
                }

                if (title.Equals(courseName, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(providerCore) ||
                     string.IsNullOrWhiteSpace(entryProvider) ||
                     entryProvider.Equals(providerCore, StringComparison.OrdinalIgnoreCase)))
                {
                    return imageUrl;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null without a session; otherwise it parses ContentRecommendations, or
        /// RecommendedContentNames when the first is blank. A non-blank but unparsable first value
        /// does not fall back to the second key; it yields null.
        /// </summary>
        private Dictionary<string, List<string>>? TryGetContentRecommendationsFromSession()
        {
            if (HttpContext?.Session == null)
            {
                return null;
            }

            // Try both keys - ContentRecommendations is primary, RecommendedContentNames is fallback
            var payload = HttpContext.Session.GetString("ContentRecommendations");
            if (string.IsNullOrWhiteSpace(payload))
            {
                payload = HttpContext.Session.GetString("RecommendedContentNames");
            }

            return DeserializeContentRecommendationDictionary(payload);
        }

        /// <summary>
        /// Parses the JSON strictly as type to string list first. If that throws, for instance
        /// because one value is a plain string, it reparses loosely: only array values are kept,
        /// blank items are dropped and keys compare case-insensitively. So
        /// {"Course":["a",""],"Meta":"x"} gives {"Course":["a"]}. An array element that is a number
        /// makes GetString throw, and the result is null.
        /// </summary>
        private static Dictionary<string, List<string>>? DeserializeContentRecommendationDictionary(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json);
            }
            catch
            {
                try
                {
                    var generic = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json);
                    if (generic == null)
                    {
                        return null;
                    }

                    var normalized = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in generic)
                    {
                        if (kvp.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            var items = kvp.Value
                                .EnumerateArray()
                                .Select(e => e.GetString())
                                .Where(v => !string.IsNullOrWhiteSpace(v))
                                .ToList();
                            normalized[kvp.Key] = items!;
                        }
                    }

                    return normalized;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Removes MOOC entries from the Course list in place, matching the key in any case; other
        /// lists and empty course lists are left alone.
        /// </summary>
        private void RemoveMoocCoursesFromRecommendations(Dictionary<string, List<string>>? contentRecommendations)
        {
            if (contentRecommendations == null)
            {
                return;
            }

            // Keys are copied first because the loop assigns values in the dictionary it is
            // walking.
            foreach (var key in contentRecommendations.Keys.ToList())
            {
                if (key.Equals("Course", StringComparison.OrdinalIgnoreCase))
                {
                    var courses = contentRecommendations[key];
                    if (courses != null && courses.Count != 0)
                    {
                        contentRecommendations[key] = courses
                            .Where(item => !IsMoocCourseEntry(item))
                            .ToList();
                    }
                }
            }
        }

        /// <summary>
        /// A course entry counts as MOOC when it splits on " ~ " into at least seven segments and
        /// the seventh is non-blank; a null entry never does.
        /// </summary>
        private static bool IsMoocCourseEntry(string? item)
        {
            var parts = item?.Split(" ~ ");
            return parts != null &&
                   parts.Length >= 7 &&
                   !string.IsNullOrWhiteSpace(parts[6]);
        }

        /// <summary>
        /// Caps each list by its type's slot limit, modifying and returning the passed dictionary.
        /// Types without a limit keep every item, and a null input gives a new empty dictionary.
        /// </summary>
        private Dictionary<string, List<string>> ApplyContentSlotLimits(
            Dictionary<string, List<string>>? contentRecommendations,
            bool isMoocContentSelected)
        {
            if (contentRecommendations == null)
            {
                return new Dictionary<string, List<string>>();
            }

            var keys = contentRecommendations.Keys.ToList();
            foreach (var key in keys)
            {
                var limit = GetSlotLimitForContentType(key);
                if (limit > 0)
                {
                    contentRecommendations[key] = TrimRecommendationsForType(key, contentRecommendations[key], limit, isMoocContentSelected);
                }
            }

            return contentRecommendations;
        }

        /// <summary>
        /// Limits per type label, matched after trimming and ignoring case: 20 for course types and
        /// 5 for the others. Zero means no trimming, and that is what unknown or blank labels get.
        /// </summary>
        private static int GetSlotLimitForContentType(string? contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
            {
                return 0;
            }

            var normalized = contentType.Trim().ToLowerInvariant();
            return normalized switch
            {
                "course" or "elearn" or "normalcourse" => 20,
                "library" or "normallibrary" => 5,
                "learningpath" or "lp" or "normallp" => 5,
                "assessment" or "normalassessment" => 5,
                "classroomtraining" or "classroom" or "normalclassroomtraining" => 5,
                _ => 0
            };
        }

        /// <summary>
        /// Only a key spelled Course, ignoring case, gets the MOOC-aware trim. Every other key,
        /// including Elearn with its limit of 20, just keeps its first items.
        /// </summary>
        private List<string> TrimRecommendationsForType(
            string? contentType,
            List<string>? items,
            int limit,
            bool isMoocContentSelected)
        {
            if (items == null || limit <= 0)
            {
                return new List<string>();
            }

            if (!string.Equals(contentType, "Course", StringComparison.OrdinalIgnoreCase))
            {
                return items.Take(limit).ToList();
            }

            return TrimCourseRecommendations(items, limit, isMoocContentSelected);
        }

        /// <summary>
        /// Splits the course list into MOOC and normal entries, keeping their order. Without MOOC
        /// selection only normal entries are returned, so every MOOC entry is dropped. With it, the
        /// two queues alternate starting with MOOC: MOOC [M1, M2] and normal [N1, N2, N3] with
        /// limit 4 give M1, N1, M2, N2. Once one queue empties, the other fills the remaining slots
        /// one per pass.
        /// </summary>
        private List<string> TrimCourseRecommendations(List<string> items, int limit, bool isMoocContentSelected)
        {
            var moocItems = new List<string>();
            var normalItems = new List<string>();

            foreach (var item in items)
            {
                if (IsMoocCourseEntry(item))
                {
                    moocItems.Add(item);
                }
                else
                {
                    normalItems.Add(item);
                }
            }

            var selected = new List<string>();

            if (isMoocContentSelected)
            {
                var moocQueue = new Queue<string>(moocItems);
                var normalQueue = new Queue<string>(normalItems);

                while (selected.Count < limit && (moocQueue.Count > 0 || normalQueue.Count > 0))
                {
                    if (moocQueue.Count > 0)
                    {
                        selected.Add(moocQueue.Dequeue());
                        // Stopping here keeps an odd limit from being overshot by the normal entry
                        // that would follow.
                        if (selected.Count >= limit)
                        {
                            break;
                        }
                    }

                    if (normalQueue.Count > 0)
                    {
                        selected.Add(normalQueue.Dequeue());
                    }
                }

                if (selected.Count < limit && normalQueue.Count > 0)
                {
                    selected.AddRange(normalQueue.Take(limit - selected.Count));
                }

                if (selected.Count < limit && moocQueue.Count > 0)
                {
                    selected.AddRange(moocQueue.Take(limit - selected.Count));
                }
            }
            else
            {
                selected.AddRange(normalItems.Take(limit));
            }

            return selected.Take(limit).ToList();
        }

        /// <summary>
        /// Builds five fallback entries for each of five content types, creating a context from
        /// session state when none is passed. Every builder draws from the one seeded Random in
        /// this order, so the same seed repeats the same entries within a process. Reordering or
        /// adding a builder call changes what later builders pick.
        /// </summary>
        private Dictionary<string, List<string>> BuildBaselineContentRecommendations(FallbackContentContext? context)
        {
            context ??= BuildFallbackContentContext();
            var random = CreateDeterministicRandom(context.SessionSeed);

            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Course"] = BuildContextualCourseEntries(context, random),
                ["Library"] = BuildContextualLibraryEntries(context, random),
                ["LP"] = BuildContextualLearningPathEntries(context, random),
                ["Assessment"] = BuildContextualAssessmentEntries(context, random),
                ["ClassroomTraining"] = BuildContextualClassroomEntries(context, random)
            };
        }

        /// <summary>
        /// Each course name joins organization, capability and a journey descriptor, with the
        /// experience angle appended unless the name already ends with it. Each iteration draws
        /// four tokens in a fixed order. The 1-based index in the slug keeps the five launch URLs
        /// apart even when names repeat.
        /// </summary>
        private List<string> BuildContextualCourseEntries(FallbackContentContext context, Random random)
        {
            var entries = new List<string>();

            for (var i = 0; i < 5; i++)
            {
                var journey = PickToken(FallbackJourneyDescriptors, random);
                var experienceAngle = PickToken(FallbackExperienceAngles, random);
                var moduleCategory = context.IndustryToken + " " + PickToken(FallbackKnowledgeTags, random);
                var courseName = $"{context.OrganizationToken} {context.CapabilityToken} {journey}";
                if (!courseName.EndsWith(experienceAngle, StringComparison.OrdinalIgnoreCase))
                {
                    courseName += " " + experienceAngle;
                }

                var providerDescription = context.ProductToken;
                var launchUrl = BuildFallbackContentUrl("course", $"{Slugify(courseName)}-{i + 1}");
                var summary = $"{context.OrganizationToken} teams {PickToken(FallbackAgendaVerbs, random)} {(string.IsNullOrWhiteSpace(context.CapabilityToken) ? "capability" : context.CapabilityToken.ToLowerInvariant())} scenarios tailored to {context.IndustryToken.ToLowerInvariant()} operations.";

                entries.Add(BuildStandardContentEntry(moduleCategory, courseName, providerDescription, string.Empty, summary, launchUrl));
            }

            return entries;
        }

        /// <summary>
        /// Library entries get no launch URL. Each iteration draws two tokens, an artifact and an
        /// agenda verb, and only the artifact varies in the title.
        /// </summary>
        private List<string> BuildContextualLibraryEntries(FallbackContentContext context, Random random)
        {
            var library = new List<string>();

            for (var i = 0; i < 5; i++)
            {
                var moduleCategory = context.OrganizationToken + " Knowledge Base";
                var artifact = context.PlatformToken + " " + PickToken(FallbackLibraryArtifacts, random);
                var providerDescription = context.IndustryToken + " Intelligence";
                var summary = $"Reference pack detailing how {context.OrganizationToken} teams {PickToken(FallbackAgendaVerbs, random)} {(string.IsNullOrWhiteSpace(context.CapabilityToken) ? "capability" : context.CapabilityToken.ToLowerInvariant())} workflows.";

                library.Add(BuildStandardContentEntry(moduleCategory, artifact, providerDescription, string.Empty, summary, string.Empty));
            }

            return library;
        }

        /// <summary>
        /// Uses the selected suite as provider description when one was chosen, else the industry
        /// plus Enablement. One token is drawn per entry, and launch URLs carry the index suffix as
        /// courses do.
        /// </summary>
        private List<string> BuildContextualLearningPathEntries(FallbackContentContext context, Random random)
        {
            var learningPaths = new List<string>();

            for (var i = 0; i < 5; i++)
            {
                var journeyDescriptor = PickToken(FallbackJourneyDescriptors, random);
                var pathName = $"{context.CapabilityToken} {journeyDescriptor} Journey";
                var moduleCategory = context.IndustryToken + " Transformation Path";
                var providerDescription = string.IsNullOrWhiteSpace(context.SelectedSuite) ? context.IndustryToken + " Enablement" : context.SelectedSuite;
                var summary = $"Sequenced path guiding {context.OrganizationToken} squads through {(string.IsNullOrWhiteSpace(context.CapabilityToken) ? "capability" : context.CapabilityToken.ToLowerInvariant())} milestones with built-in checkpoints.";
                var launchUrl = BuildFallbackContentUrl("learningpath", $"{Slugify(pathName)}-{i + 1}");

                learningPaths.Add(BuildStandardContentEntry(moduleCategory, pathName, providerDescription, string.Empty, summary, launchUrl));
            }

            return learningPaths;
        }

        /// <summary>
        /// Names pair the organization with one drawn tag, so duplicates are possible among the
        /// five; no launch URL is built.
        /// </summary>
        private List<string> BuildContextualAssessmentEntries(FallbackContentContext context, Random random)
        {
            var assessments = new List<string>();

            for (var i = 0; i < 5; i++)
            {
                var assessmentName = $"{context.OrganizationToken} {PickToken(FallbackAssessmentTags, random)}";
                var moduleCategory = context.IndustryToken + " Controls";
                var providerDescription = context.IndustryToken + " Assurance";
                var summary = $"Diagnostic measuring how well {context.OrganizationToken} anchors {(string.IsNullOrWhiteSpace(context.CapabilityToken) ? "capability" : context.CapabilityToken.ToLowerInvariant())} KPIs across regions.";

                assessments.Add(BuildStandardContentEntry(moduleCategory, assessmentName, providerDescription, string.Empty, summary, string.Empty));
            }

            return assessments;
        }

        /// <summary>
        /// Names end with the 1-based index, so the five stay distinct. Each iteration draws a
        /// format, a journey descriptor and an agenda verb, and the entry goes through
        /// BuildClassroomEntry rather than the standard builder.
        /// </summary>
        private List<string> BuildContextualClassroomEntries(FallbackContentContext context, Random random)
        {
            var classroom = new List<string>();

            for (var i = 0; i < 5; i++)
            {
                var trainingName = $"{context.OrganizationToken} {PickToken(FallbackClassroomFormats, random)} {i + 1}";
                var moduleCategory = context.IndustryToken + " Excellence";
                var instructorTrack = context.CapabilityToken + " " + PickToken(FallbackJourneyDescriptors, random) + " Workshop";
                var summary = $"Facilitated sprint to {PickToken(FallbackAgendaVerbs, random)} {(string.IsNullOrWhiteSpace(context.CapabilityToken) ? "capability" : context.CapabilityToken.ToLowerInvariant())} tactics using {context.OrganizationToken} case studies.";

                classroom.Add(BuildClassroomEntry(trainingName, moduleCategory, instructorTrack, summary, string.Empty));
            }

            return classroom;
        }

        /// <summary>
        /// Fills a context from the SessionID key and from answers read by step position in the
        /// saved multi-step form array. An exception part way keeps the fields set so far and is
        /// only logged. Use cases and features are then trimmed, deduplicated and capped at five,
        /// and when no use case remains the capability token becomes the only one.
        /// </summary>
        private FallbackContentContext BuildFallbackContentContext()
        {
            var context = new FallbackContentContext
            {
                SessionId = HttpContext?.Session?.GetString("SessionID") ?? string.Empty
            };

            try
            {
                var formSteps = HttpContext?.Session?.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                if (formSteps != null)
                {
                    context.Organization = ResolveFieldValue(formSteps, 2, "Organization");
                    context.Industry = ResolveFieldValue(formSteps, 3, "Industry");
                    context.PlatformName = ResolveFieldValue(formSteps, 11, "PlatformName");
                    context.SelectedProduct = ResolveFieldValue(formSteps, 9, "selectedproduct");
                    context.SelectedSuite = ResolveFieldValue(formSteps, 22, "selectedSuiteName");
                    // ElementAtOrDefault gives null when the form has fewer steps, so short forms
                    // reach the populate methods with a null step.
                    PopulateUseCasesFromStep(formSteps.ElementAtOrDefault(4), context.UseCases);
                    PopulateSelectedFeatures(formSteps.ElementAtOrDefault(10), context.SelectedFeatures);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BaselineFallback] Unable to resolve contextual data: {ex.Message}");
            }

            NormalizeCollection(context.UseCases);
            NormalizeCollection(context.SelectedFeatures);

            if (context.UseCases.Count == 0 && !string.IsNullOrWhiteSpace(context.CapabilityToken))
            {
                context.UseCases.Add(context.CapabilityToken);
            }

            return context;
        }

        /// <summary>
        /// Hashes the seed by starting at 23 and, for each character, multiplying by 31 and adding
        /// its code, wrapping on overflow under unchecked. For "ab": 23*31+97 = 810, then 810*31+98
        /// = 25208, giving Random(25208). A blank seed gives an unseeded Random, so output differs
        /// per call.
        /// </summary>
        private static Random CreateDeterministicRandom(string? seed)
        {
            if (string.IsNullOrWhiteSpace(seed))
            {
                return new Random();
            }

            unchecked
            {
                var hash = 23;
                foreach (var ch in seed)
                {
                    hash = (hash * 31) + ch;
                }

                // Math.Abs throws OverflowException for int.MinValue, which has no positive
                // counterpart, so that one hash is swapped for int.MaxValue.
                if (hash == int.MinValue)
                {
                    hash = int.MaxValue;
                }

                return new Random(Math.Abs(hash));
            }
        }

        /// <summary>
        /// Next(n) yields 0 to n-1, so any element can be chosen. A null or empty source returns an
        /// empty string without consuming a random number, leaving later picks unchanged.
        /// </summary>
        private static string PickToken(string[] source, Random random)
        {
            if (source == null || source.Length == 0)
            {
                return string.Empty;
            }

            return source[random.Next(source.Length)];
        }

        /// <summary>
        /// Lowercases a non-blank value; blank or null returns the fallback as given.
        /// </summary>
        private static string SafeLower(string? value, string fallback = "capability")
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.ToLowerInvariant();
        }

        /// <summary>
        /// Rewrites the list in place so the caller's reference, such as a context collection, sees
        /// the result. Blanks are removed, items trimmed, case-insensitive duplicates dropped
        /// keeping the first, and at most five kept. For example [" A", "a", "", "B"] becomes ["A",
        /// "B"].
        /// </summary>
        private static void NormalizeCollection(List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                return;
            }

            var normalized = values
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();

            values.Clear();
            values.AddRange(normalized);
        }
    }
}
