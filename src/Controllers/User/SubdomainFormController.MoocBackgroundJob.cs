/*
 * Runs MOOC course generation as a background job after a form submission. It reads the cached
 * provider list, resolves the industry from the form steps, and requests recommendations for each
 * provider while timing each call. It then caches and saves the results and reports them.
 * Reporting first tries to merge the courses into a deferred unified notice for the session
 * through SendPendingUnifiedNotification, and sends a standalone MOOC notice only when none is
 * pending. The job checks its cancellation token before starting and before each provider, and its
 * finally block removes it from the session's job registry and cancels its token on every exit
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        private async Task GenerateMOOCCourseRecommendationsInBackground(
            CancellationTokenSource moocJobCts,
            string selectedProvidersJson,
            DynamicStepModel[] bgFormData,
            string bgSessionId,
            IServiceScopeFactory scopeFactory,
            string bgUserEmail,
            string sessionIdForDb,
            IOpenAIFailureNotificationService openAINotification,
            (string UserName, string UserEmail, string UserPhone, string OrganizationName, string OrganizationUrl, string DomainName, string SenderEmail, string SupportEmail) notificationUserInfo,
            string moocJobToken)
        {
            try
            {
                Console.WriteLine("[Background] Starting to generate MOOC course recommendations in background...");
                // Checking before any work means a job cancelled before it ran does nothing; the
                // exception lands in the OperationCanceledException handler and the finally block
                // still ends the job.
                moocJobCts.Token.ThrowIfCancellationRequested();
                
                // Use cached selected providers from form submission
                if (string.IsNullOrEmpty(selectedProvidersJson))
                {
                    Console.WriteLine("[Background] No MOOC providers selected, skipping MOOC course generation");
                    // Early returns still pass through the finally block, so the job is
                    // deregistered even when it has nothing to do.
                    return;
                }

                // Malformed JSON throws here and is handled by the general catch, which sends a
                // failure notice; the JSON literal null yields a null list and takes the branch
                // below.
                var selectedProviders = System.Text.Json.JsonSerializer.Deserialize<List<string>>(selectedProvidersJson);
                if (selectedProviders == null || selectedProviders.Count == 0)
                {
                    Console.WriteLine("[Background] No valid MOOC providers found");
                    return;
                }

                // Resolve industry
                string industry = "Technology";
                if (bgFormData != null && bgFormData.Length > 0)
                {
                    // Duplicate StepId values are kept once, as the other step lookups do.
                    var formDataDict = bgFormData.Where(x => x != null && !string.IsNullOrEmpty(x.StepId)).GroupBy(x => x.StepId).Select(g => g.First()).ToDictionary(x => x.StepId, x => x);
                    // The fallback applies when the step, the "Industry" field or its value is
                    // null; an empty string value is kept as is, because ?? only replaces null.
                    industry = GetFormDataByStepId(formDataDict, "stp_industrydetails")?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? "Technology";
                }

                Console.WriteLine($"[Background] Generating MOOC course recommendations for providers: {string.Join(", ", selectedProviders)}, industry: {industry}");

                // Keyed by the raw provider string with the default case-sensitive comparer, so
                // "abc" and "ABC" stay separate entries here.
                var moocCoursesByProvider = new Dictionary<string, List<MOOCCourseRecommendation>>();
                // Timing keys are case-insensitive, so providers "abc " and "ABC" both map to
                // "MOOC: abc" (trimmed) and the later time overwrites the earlier one.
                var courseGenTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                foreach (var provider in selectedProviders)
                {
                    // Empty providers are skipped, so the "MOOC Provider" fallback in the timing
                    // key is only reached for whitespace-only names such as " ".
                    if (string.IsNullOrEmpty(provider)) continue;

                    // Cooperative cancellation between provider iterations — keeps
                    // a user-cancel from racing through a fresh AI call.
                    moocJobCts.Token.ThrowIfCancellationRequested();

                    // Only the generation call is timed, and the time is recorded even when the
                    // provider yields no courses, so timings can list providers that have no
                    // course entries.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var request = new MOOCCourseRecommendationRequest { Provider = provider, Industry = industry };
                    var courses = await GenerateMOOCCourseRecommendationsInternal(request);
                    sw.Stop();
                    
                    string stepKey = "MOOC: " + (string.IsNullOrWhiteSpace(provider) ? "MOOC Provider" : provider.Trim());
                    courseGenTimes[stepKey] = sw.ElapsedMilliseconds;

                    // Providers returning null or an empty list are left out of the cache, the
                    // database and the notification data.
                    if (courses != null && courses.Count > 0)
                    {
                        moocCoursesByProvider[provider] = courses;
                        Console.WriteLine($"[Background] Generated {courses.Count} recommendations for {provider} in {sw.ElapsedMilliseconds} ms");
                    }
                }

                // Store in PlatformNameCache
                if (moocCoursesByProvider.Count > 0)
                {
                    // The cache is written only when at least one provider produced courses;
                    // otherwise nothing is stored for this session.
                    PlatformNameCache.StoreMOOCRecommendations(bgSessionId, moocCoursesByProvider);
                    Console.WriteLine($"[Background] Cached MOOC course recommendations for {moocCoursesByProvider.Count} providers");

                    // Save to database using the captured values (not HttpContext)
                    if (!string.IsNullOrEmpty(bgUserEmail) && !string.IsNullOrEmpty(sessionIdForDb) && scopeFactory != null)
                    {
                        try
                        {
                            // A fresh scope gives this job its own DbContext, which is disposed
                            // when the scope ends after the save loop.
                            using var scope = scopeFactory.CreateScope();
                            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                            
                            foreach (var kvp in moocCoursesByProvider)
                            {
                                await SaveMOOCCourseRecommendationsToDatabaseWithParams(
                                    kvp.Value,
                                    kvp.Key,
                                    bgUserEmail,
                                    sessionIdForDb,
                                    db
                                );
                            }
                            Console.WriteLine("[Background] Saved MOOC course recommendations to database");
                        }
                        catch (Exception dbEx)
                        {
                            // A save failure is logged and swallowed so the notification still
                            // goes out; because the loop sits inside the try, a failure on one
                            // provider also skips the providers after it.
                            Console.WriteLine($"[Background] Error saving MOOC recommendations in background: {dbEx.Message}");
                        }
                    }
                    else
                    {
                        Console.WriteLine("[Background] Skipping MOOC course persistence: missing user email/session ID or scope factory");
                    }
                }

                // MOOC image generation is deferred until the Start Trial step
                Console.WriteLine("[Background] MOOC content cached; image generation will be handled on the Start Trial step");

                // Build MOOC data for unified notification
                var moocForNotification = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                if (moocCoursesByProvider.Count > 0)
                {
                    foreach (var kvp in moocCoursesByProvider)
                    {
                        // The display name is the trimmed raw key, and the notification dictionary
                        // is case-insensitive, so two keys that differ only in case end up as one
                        // entry, with the later one kept.
                        var displayName = string.IsNullOrWhiteSpace(kvp.Key) ? "MOOC Provider" : kvp.Key.Trim();
                        var normalizedProvider = NormalizeProviderCore(kvp.Key);
                        if (kvp.Value != null && kvp.Value.Count > 0)
                        {
                            var courseStrings = new List<string>();
                            foreach (var c in kvp.Value)
                            {
                                if (c != null)
                                {
                                    var topic = string.IsNullOrWhiteSpace(c.TopicName) ? normalizedProvider : c.TopicName;
                                    var courseName = string.IsNullOrWhiteSpace(c.CourseName) ? normalizedProvider + " Course" : c.CourseName;
                                    var category = string.IsNullOrWhiteSpace(c.CourseCategory) ? "MOOC Course" : c.CourseCategory;
                                    var description = string.IsNullOrWhiteSpace(c.CourseDescription) ? "Featured course from " + normalizedProvider : c.CourseDescription;
                                    var courseUrl = string.IsNullOrWhiteSpace(c.LaunchUrl) ? "" : c.LaunchUrl;
                                    // Each course becomes seven " ~ "-separated fields, with the
                                    // fourth always empty; for example, a course with a blank
                                    // topic and name under normalized provider "X" gives "X ~ X
                                    // Course ~ ...".
                                    courseStrings.Add($"{topic} ~ {courseName} ~ {category} ~  ~ {description} ~ {courseUrl} ~ {normalizedProvider}");
                                }
                            }
                            if (courseStrings.Count > 0)
                            {
                                moocForNotification["MOOC: " + displayName] = courseStrings;
                            }
                        }
                    }
                }

                // The deferred notice, when one is pending, goes out merged with the MOOC courses
                if (!SendPendingUnifiedNotification(bgSessionId, moocForNotification, courseGenTimes, openAINotification, notificationUserInfo)
                    && moocForNotification.Count > 0 && openAINotification != null)
                {
                    // Fallback: if no merged notification was found, send standalone MOOC notification
                    var moocCount = moocForNotification.Values.Sum(l => l.Count);
                    openAINotification.NotifyOpenAIResultAsync(new OpenAINotificationPayload
                    {
                        Context = "GenerateRecommendedNames",
                        Status = OpenAINotificationStatus.Success,
                        Summary = $"Generated MOOC courses for {moocForNotification.Count} provider(s), {moocCount} courses total.",
                        GeneratedData = moocForNotification,
                        UserName = notificationUserInfo.UserName,
                        UserEmail = notificationUserInfo.UserEmail,
                        UserPhone = notificationUserInfo.UserPhone,
                        OrganizationName = notificationUserInfo.OrganizationName,
                        OrganizationUrl = notificationUserInfo.OrganizationUrl,
                        DomainName = notificationUserInfo.DomainName,
                        SenderEmail = notificationUserInfo.SenderEmail,
                        SupportEmail = notificationUserInfo.SupportEmail,
                        CourseGenerationTimesMs = courseGenTimes.Count > 0 ? courseGenTimes : null,
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged and raises no failure notice, unlike the general
                // catch below.
                Console.WriteLine($"[Background] MOOC background job '{moocJobToken}' cancelled.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Background] Error generating MOOC course recommendations: {ex.Message}");
                Console.WriteLine($"[Background] Stack trace: {ex.StackTrace}");
                NotifyOpenAIFailureFromBackground("MOOC_Background", ex.Message, ex);
            }
            finally
            {
                // Remove the MOOC job from the per-session active-job registry
                PlatformNameCache.EndMoocJob(bgSessionId, moocJobToken);
                // The registry entry is removed first, then the job's token is cancelled and
                // released by key.
                CancelBackgroundJobToken(moocJobToken, "MOOC content background task completed");
            }
        }

        /// <summary>
        /// Takes the notice that GenerateRecommendedNames deferred for this session and sends it
        /// merged with the MOOC courses. Returns false, sending nothing, when none is pending.
        /// </summary>
        internal static bool SendPendingUnifiedNotification(
            string bgSessionId,
            Dictionary<string, List<string>>? moocForNotification,
            Dictionary<string, long> courseGenTimes,
            IOpenAIFailureNotificationService? openAINotification,
            (string? UserName, string? UserEmail, string? UserPhone, string? OrganizationName, string? OrganizationUrl, string? DomainName, string? SenderEmail, string? SupportEmail) notificationUserInfo)
        {
            // Fetch and remove pending unified notification
            var pendingUnified = PlatformNameCache.GetAndRemovePendingUnifiedNotification(bgSessionId);
            // The pending notice has already been removed from the cache by the call above, so if
            // the service is null it is not sent and cannot be fetched again.
            if (pendingUnified != null && pendingUnified.MainGeneratedData != null && openAINotification != null)
            {
                // Merge MOOC data
                var mergedData = new Dictionary<string, List<string>>(pendingUnified.MainGeneratedData, StringComparer.OrdinalIgnoreCase);
                if (moocForNotification != null && moocForNotification.Count > 0)
                {
                    foreach (var kvp in moocForNotification)
                    {
                        // MOOC categories replace main categories with the same key, compared
                        // without regard to case; empty or null MOOC lists never overwrite
                        // anything.
                        if (kvp.Value != null && kvp.Value.Count > 0)
                            mergedData[kvp.Key] = kvp.Value;
                    }
                }
                // Null lists count as zero; for example, main categories of 3 and 4 names plus one
                // MOOC category of 5 give 3 categories and 12 names.
                var mergedCount = mergedData.Values.Sum(l => l?.Count ?? 0);
                openAINotification.NotifyOpenAIResultAsync(new OpenAINotificationPayload
                {
                    Context = "GenerateRecommendedNames",
                    Status = OpenAINotificationStatus.Success,
                    Summary = $"Generated {mergedData.Count} content categories, {mergedCount} course/content names total.",
                    GeneratedData = mergedData,
                    RawAIResponse = pendingUnified.MainRawResponse,
                    UserName = pendingUnified.UserName,
                    UserEmail = pendingUnified.UserEmail ?? notificationUserInfo.UserEmail,
                    UserPhone = pendingUnified.UserPhone,
                    OrganizationName = pendingUnified.OrganizationName,
                    OrganizationUrl = pendingUnified.OrganizationUrl,
                    DomainName = pendingUnified.DomainName ?? notificationUserInfo.DomainName,
                    SenderEmail = pendingUnified.SenderEmail ?? notificationUserInfo.SenderEmail,
                    SupportEmail = pendingUnified.SupportEmail ?? notificationUserInfo.SupportEmail,
                    MainContentGenerationTimeMs = pendingUnified.MainContentGenerationTimeMs,
                    CourseGenerationTimesMs = courseGenTimes.Count > 0 ? courseGenTimes : null,
                    AIStepTimingsMs = pendingUnified.AIStepTimingsMs,
                });
                Console.WriteLine("[Background] Sent unified AI + MOOC notification.");
                return true;
            }
            // Returning false tells the caller it may send a standalone MOOC notice instead.
            return false;
        }
    }
}
