/*
 * Two actions for the multi-step subdomain form. A GET endpoint reads the form steps stored in
 * session and returns the domain name of the requested step as JSON. A private starter queues a
 * detached background task. For each selected provider, that task generates course recommendations
 * and times them. It then caches the results under the session id, saves them through a fresh DI
 * scope, and sends a notification with the formatted results. The task checks the job's
 * cancellation token between steps. On success, cancellation or failure alike, its finally block
 * ends the content job and releases the token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.Utilities;
using SubdomainPlatform.Services;
using Violet.API.DataAccessLayer;
using Violet.API.DataHelper;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using SubdomainPlatform.Data;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : Base.BaseController
    {
        #region GetDomainNameByStepId

        /// <summary>
        /// Gets domain name for a specific step ID from session data
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetDomainNameByStepId(string stepId)
        {
            // Every outcome, including exceptions, is returned as a JSON object with a success
            // flag rather than an error status, so callers must inspect success.
            try
            {
                _logger?.LogInformation("Getting domain name for step ID: {StepId}", stepId);

                // A null or empty stepId is rejected before the session is read.
                if (string.IsNullOrEmpty(stepId))
                {
                    return Json(new { success = false, message = "Step ID is required." });
                }

                // Get session data from HttpContext.Session
                var dynamicStepModels = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                
                // A missing session entry and an empty array both fall through to the shared
                // not-found response.
                if (dynamicStepModels != null && dynamicStepModels.Length > 0)
                {
                    // The match is exact and case-sensitive; null entries in the array are skipped
                    // by the null-conditional access.
                    var targetStep = dynamicStepModels.FirstOrDefault(s => s?.StepId == stepId);
                    if (targetStep?.Fields != null && targetStep.Fields.Count > 0)
                    {
                        // Takes the first field in the step carrying a non-empty DomainName,
                        // whatever the field's name is, so a step with several such fields yields
                        // only the earliest one.
                        var domainNameField = targetStep.Fields.FirstOrDefault(f => 
                            f != null && !string.IsNullOrEmpty(f.DomainName));
                        
                        if (domainNameField != null && !string.IsNullOrEmpty(domainNameField.DomainName))
                        {
                            // A whitespace-only DomainName passes the emptiness check and trims to
                            // an empty string, and the response still reports success; "  abc  "
                            // is returned as "abc".
                            return Json(new { success = true, data = domainNameField.DomainName.Trim() });
                        }
                    }
                }

                // Covers an unmatched step, a step without fields, and a step whose fields have no
                // domain name.
                return Json(new { success = false, message = "Domain not found for the specified step." });
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the step id and turned into a generic failure
                // message.
                _logger?.LogError(ex, "Exception in GetDomainNameByStepId for step ID: {StepId}", stepId);
                return Json(new { success = false, message = "Error occurred while loading domain name." });
            }
        }

        #endregion

        #region Virtual Classroom

        /// <summary>
        /// Comprehensive background fetching for virtual classroom integration.
        /// Generates MOOC course recommendations, and saves them to database and session cache.
        /// </summary>
        private async Task StartComprehensiveBackgroundFetchingForVirtualClassroom(
            string sessionId,
            DynamicStepModel[]? formData,
            string? openAIKey,
            string? selectedProvidersJson,
            Microsoft.Extensions.DependencyInjection.IServiceScopeFactory? scopeFactory, string classroomJobToken,
            System.Threading.CancellationTokenSource classroomJobCts,
            string? bgUserEmail,
            string? sessionIdForDb,
            (string? UserName, string? UserEmail, string? UserPhone, string? OrganizationName, string? OrganizationUrl, string? DomainName, string? SenderEmail, string? SupportEmail) notificationUserInfoVc,
            IOpenAIFailureNotificationService? openAINotificationClassroom)
        {
            // Local copies are captured by the background closure below; the method returns as
            // soon as the task is queued, without waiting for it.
            var bgSessionId = sessionId;
            var bgFormData = formData;
            
            // Start completely separate background task using Task.Run
            _ = Task.Run(async () =>
            {
                // Everything inside runs detached from the request, so failures are reported
                // through logging and the failure notifier rather than surfacing to the caller.
                try
                {
                    Console.WriteLine($"[Background] Starting comprehensive background fetching for virtual classroom integration...");

                    // A job cancelled before it starts skips all work, but the finally block still
                    // ends the content job and releases its token.
                    classroomJobCts.Token.ThrowIfCancellationRequested();

                    // Generate MOOC course recommendations based on selected providers
                    if (!string.IsNullOrEmpty(selectedProvidersJson))
                    {
                        Console.WriteLine($"[Background] Generating MOOC course recommendations...");
                        classroomJobCts.Token.ThrowIfCancellationRequested();

                        // Malformed JSON throws and lands in the general catch, which sends a
                        // failure notification; the literal "null" deserializes to null and is
                        // skipped like an empty list.
                        var selectedProviders = System.Text.Json.JsonSerializer.Deserialize<List<string>>(selectedProvidersJson);
                        if (selectedProviders != null && selectedProviders.Count > 0)
                        {
                            // Extract industry from formData if available
                            var industry = "Technology"; // Default
                            // Industry stays "Technology" when there is no form data, no industry
                            // step, no Industry field or a null value; an empty-string value is
                            // kept, because ?? replaces only null.
                            if (bgFormData != null && bgFormData.Length > 0)
                            {
                                // Duplicate StepId values are kept once, as the other step lookups do.
                                var formDataDict = bgFormData
                                    .Where(x => x != null && !string.IsNullOrEmpty(x.StepId))
                                    .GroupBy(x => x.StepId)
                                    .Select(g => g.First())
                                    .ToDictionary(x => x.StepId!, x => x);
                                // The lookup runs against a dictionary keyed by StepId, built from
                                // the de-duplicated steps above.
                                var industryStep = GetFormDataByStepId(formDataDict, "stp_industrydetails");
                                if (industryStep != null)
                                {
                                    industry = industryStep.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? "Technology";
                                }
                            }

                            Console.WriteLine($"[Background] Generating MOOC course recommendations for providers: {string.Join(", ", selectedProviders)}, industry: {industry}");
                            
                            // Generate MOOC recommendations for all selected providers
                            var moocRecommendationsByProvider = new Dictionary<string, List<MOOCCourseRecommendation>>();
                            // Timing keys compare case-insensitively, so "Coursera" and "coursera"
                            // share one timing entry, and the later measurement wins.
                            var moocCourseTimingsMs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                            
                            // Providers are processed one after another, each awaited in turn, so
                            // total run time is the sum of the per-provider calls.
                            foreach (var provider in selectedProviders)
                            {
                                // Null or empty names are skipped without a timing entry;
                                // whitespace-only names are still requested.
                                if (string.IsNullOrEmpty(provider))
                                    continue;

                                // Cancelling mid-loop discards recommendations already generated,
                                // because caching and saving happen only after the loop.
                                classroomJobCts.Token.ThrowIfCancellationRequested();

                                var courseSw = Stopwatch.StartNew();
                                var moocRequest = new MOOCCourseRecommendationRequest
                                {
                                    Provider = provider,
                                    Industry = industry
                                };
                                
                                var recommendations = await GenerateMOOCCourseRecommendationsInternal(moocRequest);
                                courseSw.Stop();
                                // A name of "  Coursera " gives the key "MOOC: Coursera"; a
                                // whitespace-only name gives "MOOC: MOOC Provider".
                                var timingKey = $"MOOC: {(string.IsNullOrWhiteSpace(provider) ? "MOOC Provider" : provider.Trim())}";
                                moocCourseTimingsMs[timingKey] = courseSw.ElapsedMilliseconds;
                                
                                // A provider that returns nothing keeps its timing entry but gets
                                // no recommendations entry, so it is neither cached, saved nor
                                // notified.
                                if (recommendations != null && recommendations.Count > 0)
                                {
                                    // This dictionary uses the default case-sensitive comparer, so
                                    // differently cased duplicates stay as separate entries here,
                                    // while a repeated identical name overwrites the earlier
                                    // result.
                                    moocRecommendationsByProvider[provider] = recommendations;
                                    Console.WriteLine($"[Background] Generated {recommendations.Count} recommendations for {provider} in {courseSw.ElapsedMilliseconds} ms");
                                }
                            }

                            // When no provider produced recommendations, nothing is cached, saved
                            // or notified.
                            if (moocRecommendationsByProvider.Count > 0)
                            {
                                // Store in cache
                                PlatformNameCache.StoreMOOCRecommendations(bgSessionId, moocRecommendationsByProvider);
                                Console.WriteLine($"[Background] Cached MOOC course recommendations for {moocRecommendationsByProvider.Count} providers");

                                // Save to database
                                if (scopeFactory != null)
                                {
                                    // The scope supplies an AppDbContext owned by this task; the
                                    // using declaration disposes it when this if-block ends.
                                    using var scope = scopeFactory.CreateScope();
                                    var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                                    
                                    // Each provider's list is saved in sequence on the same
                                    // context, tagged with the user email and session id passed in
                                    // by the caller.
                                    foreach (var kvp in moocRecommendationsByProvider)
                                    {
                                        await SaveMOOCCourseRecommendationsToDatabaseWithParams(
                                            kvp.Value,
                                            kvp.Key,
                                            bgUserEmail,
                                            sessionIdForDb,
                                            dbContext
                                        );
                                    }
                                }
                                else
                                {
                                    Console.WriteLine($"[Background] Scope factory unavailable; skipping MOOC persistence for virtual classroom");
                                }

                                Console.WriteLine($"[Background] Saved MOOC course recommendations to database");

                                // Send unified notification with AI data (if any) and MOOC recommendations
                                var moocSections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                                // Each provider becomes one notification section of text lines,
                                // with blank recommendation fields filled from defaults based on
                                // the normalized provider name.
                                foreach (var kvp in moocRecommendationsByProvider)
                                {
                                    var displayName = string.IsNullOrWhiteSpace(kvp.Key) ? "MOOC Provider" : kvp.Key.Trim();
                                    var normalizedProvider = NormalizeProviderCore(kvp.Key);
                                    if (kvp.Value == null || kvp.Value.Count == 0)
                                        continue;
                                    var lines = new List<string>();
                                    foreach (var r in kvp.Value)
                                    {
                                        // Null recommendations are skipped, so a provider whose
                                        // entries are all null ends up with no section.
                                        if (r == null) continue;
                                        var topic = string.IsNullOrWhiteSpace(r.TopicName) ? normalizedProvider : r.TopicName;
                                        var courseName = string.IsNullOrWhiteSpace(r.CourseName) ? normalizedProvider + " Course" : r.CourseName;
                                        var category = string.IsNullOrWhiteSpace(r.CourseCategory) ? "MOOC Course" : r.CourseCategory;
                                        var description = string.IsNullOrWhiteSpace(r.CourseDescription) ? "Featured course from " + normalizedProvider : r.CourseDescription;
                                        var launchUrl = string.IsNullOrWhiteSpace(r.LaunchUrl) ? "" : r.LaunchUrl;
                                        // Seven fields are joined with " ~ ", and the fourth slot
                                        // is always empty; topic "AI", course "Intro", blank
                                        // category and description, URL "u" and normalized
                                        // provider "P" give "AI ~ Intro ~ MOOC Course ~  ~
                                        // Featured course from P ~ u ~ P".
                                        lines.Add(string.Join(" ~ ", new[] { topic, courseName, category, string.Empty, description, launchUrl, normalizedProvider }));
                                    }
                                    if (lines.Count > 0)
                                    {
                                        // Section keys compare case-insensitively, so providers
                                        // differing only by case or surrounding spaces collapse
                                        // into one section, and the later one wins.
                                        moocSections["MOOC: " + displayName] = lines;
                                    }
                                }

                                // The pending unified notification is tried first; a direct
                                // success notification is sent only when that call returns false,
                                // at least one section exists and a notifier is available.
                                if (!SendPendingUnifiedNotification(bgSessionId, moocSections, moocCourseTimingsMs, openAINotificationClassroom, notificationUserInfoVc)
                                    && moocSections.Count > 0 && openAINotificationClassroom != null)
                                {
                                    // Two sections with 3 and 4 lines give the summary "Generated
                                    // MOOC courses for 2 provider(s), 7 courses total."
                                    var courseCount = moocSections.Values.Sum(l => l.Count);
                                    openAINotificationClassroom.NotifyOpenAIResultAsync(new OpenAINotificationPayload
                                    {
                                        Context = "GenerateRecommendedNames",
                                        Status = OpenAINotificationStatus.Success,
                                        Summary = $"Generated MOOC courses for {moocSections.Count} provider(s), {courseCount} courses total.",
                                        GeneratedData = moocSections,
                                        UserName = notificationUserInfoVc.UserName,
                                        UserEmail = notificationUserInfoVc.UserEmail,
                                        UserPhone = notificationUserInfoVc.UserPhone,
                                        OrganizationName = notificationUserInfoVc.OrganizationName,
                                        OrganizationUrl = notificationUserInfoVc.OrganizationUrl,
                                        DomainName = notificationUserInfoVc.DomainName,
                                        SenderEmail = notificationUserInfoVc.SenderEmail,
                                        SupportEmail = notificationUserInfoVc.SupportEmail,
                                        CourseGenerationTimesMs = moocCourseTimingsMs.Count > 0 ? moocCourseTimingsMs : null
                                    });
                                }
                            }
                        }
                    }

                    Console.WriteLine($"[Background] Completed all background fetching for virtual classroom integration");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is only logged; unlike other exceptions, it sends no failure
                    // notification.
                    Console.WriteLine($"[Background] Virtual classroom background job '{classroomJobToken}' cancelled.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Background] Error in comprehensive background fetching: {ex.Message}");
                    Console.WriteLine($"[Background] Stack trace: {ex.StackTrace}");
                    // Other failures are logged with their stack trace, reported to the failure
                    // notifier and then swallowed, so the request flow is unaffected.
                    NotifyOpenAIFailureFromBackground("VirtualClassroom_Background", ex.Message, ex);
                    // Don't throw - background task should not affect main flow
                }
                finally
                {
                    // This always runs, releasing the session's content job and the job token
                    // whether the task completed, was cancelled or failed.
                    PlatformNameCache.EndContentJob(bgSessionId, classroomJobToken);
                    CancelBackgroundJobToken(classroomJobToken, "Virtual classroom background task completed");
                }
            });

            // The method has no real asynchronous work of its own; this await only satisfies the
            // async signature.
            await Task.CompletedTask;
        }

        #endregion
    }
}
