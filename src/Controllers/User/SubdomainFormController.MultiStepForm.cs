/*
 * Handles the POST for one step of a multi-step setup form and decides what the browser sees next.
 * The flow is: restore the session cache, load the step definitions for the request's appname, and
 * merge the posted step into the session form data. Next it records choices that only some steps
 * carry, and two steps also launch background jobs that fetch courses and generate content. Those
 * jobs use only values copied from the request and session before they start, open their own
 * service scopes and SQL connections, and are deduplicated per cache session id through
 * PlatformNameCache. The action then saves the step unless navigating back, works out the next
 * step, and returns a validation result, a modal response or a navigation response, in that order
 * of precedence.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Violet.API.DataAccessLayer;
using Violet.API.DataHelper;
using SubdomainPlatform.BackgroundServices;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.Utilities;
using System.Data;
using Dapper;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TimeoutException = System.TimeoutException;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// A single POST action serves both forward and back navigation and both full-page and
        /// modal rendering. The navigation value "back" changes what is saved, and the modal flag
        /// switches to the modal response builder. The response is built only after every side
        /// effect below has run, including starting any background jobs.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> MultiStepForm(
            DynamicStepModel model,
            string navigation = null,
            string stepId = null,
            bool modal = false)
        {
            // Model may be null here, so the log uses null-conditional access, but the background
            // and communication blocks later dereference model.StepId directly.
            _logger?.LogInformation(
                "Starting Step POST processing for StepId: {StepId}, Navigation: {Navigation}",
                model?.StepId, navigation);

            // Restore session cache from request header (bypasses cross-origin cookie issues)
            EnsureSessionCacheInitialized();

            // Set ViewBag properties for the view
            ViewBag.TotalSteps = Request.Query["appname"] == "violet_compliance" ? 13 : 22;
            // The raw appname query value drives both the view's step count and the step set that
            // is loaded; when the query has no appname this is null.
            ViewBag.AppName = (string)Request.Query["appname"];
            // The view shows the OTP lock only when the session flag is exactly the string "true";
            // any other or missing value counts as unlocked.
            ViewBag.OtpLocked = HttpContext.Session.GetString("OtpLocked") == "true";
            ViewBag.MaxOtpAttempts = MaxOtpAttempts;

            // Step definitions for the requested app are loaded before LoadSteps and before any
            // step lookup or next-step calculation further down, so the same POST always works
            // against the app's own step list.
            _formService.LoadStepsForApp(Request.Query["appname"]);
            LoadSteps();

            // Clear manual communication medium selections when navigating back from communicationmediumintegration
            if (model?.StepId == "stp_communicationmediumintegration" && navigation == "back")
            {
                // This runs only for a back press from the communication medium step.
                Console.WriteLine("[NAVIGATION] Clearing manual communication medium selections due to back navigation");
                // The communication medium block further down runs whatever the navigation is, so
                // selections posted in this same request can still be stored again after this
                // removal.
                HttpContext.Session.Remove("ManualCommunicationMedium");
            }

            // Get currently selected options from cache
            var (formData, stepData) = await InitializeFormDataAsync();

            // User details are taken before the model is completed and saved, and are
            // reused for validation and navigation at the end.
            var (email, firstName, _) = await ExtractUserInformationAsync(model, formData);

            // The model is completed before the domain name is derived and before the session
            // save, so both of those work on the completed model rather than the raw post.
            await EnsureModelPropertiesAsync(model, formData);
            // The platform's domain is the typed name with the suffix that the step shows beside it
            var platformNameField = model?.StepId == "stp_nameforyourplatformdetails" ? model.Fields?.FirstOrDefault(f => f.Name == "PlatformName") : null;
            // The domain is only filled in when the platform name field has a value and no domain
            // yet, so a domain already set on the field is never overwritten.
            if (!string.IsNullOrWhiteSpace(platformNameField?.Value) && string.IsNullOrWhiteSpace(platformNameField.DomainName))
            {
                // Example: a typed value of "Acme " is trimmed to "Acme" and, unless it already
                // ends with the suffix (compared ignoring case), becomes "Acme" followed by the
                // suffix. A value that already ends with the suffix is kept as typed.
                var typedName = platformNameField.Value.Trim();
                // The configured suffix is used when it is set; the literal is only a fallback for
                // when it is null.
                var suffix = _preferredDomainSuffix ?? ".learnhub.example";
                platformNameField.DomainName = typedName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? typedName : typedName + suffix;
            }
            // The session save happens after the domain is set, so the stored step data carries
            // the derived domain. It also happens before the background blocks below read the
            // session form data.
            await SaveStepDataToSessionAsync(model, formData, stepData);

            // Field processing runs after the save and before the step-specific session writes
            // below.
            await ProcessModelFieldsAsync(model);

            // Store UsingLMS (Yes/No) answer in session before moving to next step
            if (string.Equals(model?.StepId, "stp_currentlmsdetails", StringComparison.OrdinalIgnoreCase))
            {
                // UsingLMS is looked up by exact, case-sensitive field name; when it is absent,
                // the choice resolves to an empty string and nothing is stored.
                var usingLmsField = model?.Fields?.FirstOrDefault(f => f.Name == "UsingLMS");
                // A single-value field supplies Value; a list-style field falls back to its first
                // ValueList entry. For example, Value null with ValueList ["Yes"] gives "Yes", and
                // both missing give an empty string.
                string usingLmsChoice = usingLmsField?.Value ?? usingLmsField?.ValueList?.FirstOrDefault() ?? string.Empty;
                _logger?.LogInformation("[LMS-Session] Detected stp_currentlmsdetails POST - UsingLMS field value: '{UsingLmsChoice}'", usingLmsChoice);
                
                // An empty answer leaves any earlier UsingLMSChoice in session untouched rather
                // than clearing it.
                if (!string.IsNullOrWhiteSpace(usingLmsChoice))
                {
                    HttpContext.Session.SetString("UsingLMSChoice", usingLmsChoice);
                    _logger?.LogInformation("[LMS-Session] Stored UsingLMSChoice in session: '{UsingLmsChoice}'", usingLmsChoice);
                }
                else
                {
                    _logger?.LogWarning("[LMS-Session] UsingLMS field was empty, not storing in session");
                }
            }

            // Handle AI logo fetch skip on platform name step
            if (string.Equals(model?.StepId, "stp_nameforyourplatformdetails", StringComparison.OrdinalIgnoreCase))
            {
                // The flag is read straight from the raw form, not from the model fields, so it
                // works even if the step definition has no such field.
                var skipAiLogoFetch = Request.Form["SkipAILogoFetch"].FirstOrDefault();
                if (string.Equals(skipAiLogoFetch, "true", StringComparison.OrdinalIgnoreCase))
                {
                    // Later logo handling can read this session flag to show a placeholder instead
                    // of fetching a logo.
                    HttpContext.Session.SetString("SkipAILogoFetch", "true");
                    _logger?.LogInformation("[Logo] User chose to skip AI logo fetch; will show placeholder on logo step.");
                }
                else
                {
                    // Any value other than "true", including no value, clears the flag, so a skip
                    // chosen on an earlier pass does not stick after the step is resubmitted
                    // without it.
                    HttpContext.Session.Remove("SkipAILogoFetch");
                }
            }

            // ====== BACKGROUND COURSE RECOMMENDATIONS ======

            // ✅ BACKGROUND EXECUTION: Provider recommendations when MOOC content provider step is submitted
            if (model.StepId == "stp_mooccontentprovider")
            {
                // The provider selection is processed and captured into session before the session
                // values are copied below, so the background job sees this submission's providers.
                await ProcessMOOCProviderSelectionAsync(model);
                // This capture has to finish before SelectedMOOCProviders is read from session a
                // few lines down.
                await CaptureAllMOOCProvidersFromForm();

                // Capture variables BEFORE the background task (outside of any using statement)
                string bgSessionId = GetCacheSessionId();
                // Session and HttpContext belong to the request and cannot be used once the
                // response has gone out, so the form data, provider JSON, base URL and cookie
                // header are all copied into locals here for the closure.
                var bgFormData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                var selectedProvidersJson = HttpContext.Session.GetString("SelectedMOOCProviders");
                var backgroundDomainService = _domainService;
                var backgroundOpenAIApiKey = _openAI_API_KEY;
                var baseUri = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}";
                var cookieHeader = HttpContext.Request.Headers["Cookie"].ToString();
                // The string passed in only tags where the lookup came from; the resolved email is
                // both handed to the job and used as the notification recipient.
                var bgUserEmail = ResolveUserEmailFromSession("mooc-provider-bg");
                // The database session id prefers the session's SessionID value and falls back to
                // the cache session id, so the job always has a non-empty id to write under.
                var sessionIdForDb = HttpContext.Session.GetString("SessionID");
                if (string.IsNullOrEmpty(sessionIdForDb))
                    sessionIdForDb = bgSessionId;

                // Capture DI services and info outside the background task
                var scopeFactory = _scopeFactory;
                // The organisation info is captured now because the failure handler inside the
                // task has no request context to look it up from.
                var userOrgInfo = GetUserAndOrganizationInfoForNotification();
                // The registered token is what PlatformNameCache tracks for this session, and its
                // CancellationTokenSource is passed to Task.Run so the job can be stopped through
                // it.
                var moocJobToken = RegisterBackgroundJobToken(
                    "MOOC content generation background job",
                    out var moocJobCts);

                // Dedicated background Task.Run for MOOC course link preparation and content fetching
                if (!PlatformNameCache.TryBeginMoocJob(bgSessionId, moocJobToken))
                {
                    // A MOOC job for this cache session id is already in progress, so this
                    // submission does not start another. The token registered for it is cancelled
                    // straight away because it will never be used.
                    Console.WriteLine("[Background] A MOOC content job is already running for this session. Skipping duplicate trigger.");
                    CancelBackgroundJobToken(
                        moocJobToken,
                        "MOOC job already active");
                }
                else
                {
                    // Fire-and-forget: the request does not wait for this task, and any exception
                    // inside it is handled in the catch blocks below rather than reaching the
                    // caller.
                    _ = Task.Run(async () =>
                    {
                    // The same stopwatch is passed to every timing record, so start, termination
                    // and failure entries all measure time from the moment the task began.
                    var backgroundTimer = Stopwatch.StartNew();
                    Console.WriteLine($"[Background] {MoocTimingLogger.Timestamp()} STARTED MOOC course + content fetching via Task.Run");
                    try
                    {
                        await MoocTimingLogger.RecordAsync(
                            sessionId: bgSessionId,
                            category: "BACKGROUND_TASK",
                            operation: "MOOC content background worker started",
                            stopwatch: backgroundTimer);

                        // Create a new service scope for background database operations
                        using (var scope = scopeFactory.CreateScope())
                        {
                            // GetService returns null when the notification service is not
                            // registered, and that null is passed on to the fetch as is.
                            var openAIFailureNotification = scope.ServiceProvider.GetService<IOpenAIFailureNotificationService>();
                            
                            // Copy selected providers from session to temp data for the background task
                            var tempData = new Dictionary<string, object>();
                            if (!string.IsNullOrEmpty(selectedProvidersJson))
                            {
                                // We need to manually restore the selected providers in the background context
                                // because HttpContext.Session is unavailable
                                
                                System.Console.WriteLine("[Background] Restoring selected MOOC providers from session data...");
                                // The session JSON is expected to be a string list; if it
                                // deserializes to null, an empty list is used so the count and the
                                // re-serialization below still work.
                                var selectedProviders = new Dictionary<string, List<string>> { ["SelectedMOOCProviders"] = JsonSerializer.Deserialize<List<string>>(selectedProvidersJson) ?? new List<string>() };
                                
                                if (selectedProviders != null && selectedProviders.ContainsKey("SelectedMOOCProviders"))
                                {
                                    var providers = selectedProviders["SelectedMOOCProviders"];
                                    System.Console.WriteLine($"[Background] Found {providers.Count} selected providers, are now adding them to tempData...");
                                    
                                    // Add providers to tempData so the background method can find them
                                    var jsonValue = System.Text.Json.JsonSerializer.Serialize(providers);
                                    // The key combines the cache session id with a fixed name. For
                                    // session id "s1" it is "temp_s1_SelectedMOOCProviders", which
                                    // the fetch method can look up in the tempData it receives.
                                    tempData[$"temp_{bgSessionId}_SelectedMOOCProviders"] = jsonValue;
                                }
                            }

                            // Initialize form service within the scope
                            var formService = new DynamicFormService();
                            // A fresh form service is built and initialised here rather than
                            // reusing the controller's, since the controller's may not outlive the
                            // request.
                            await formService.InitializeAsync();
                              
                            // Fetch MOOC courses and generate content, all from ONE process
                            var result = await DynamicFormService.FetchCoursesAndContent(
                                tempData,
                                bgSessionId,
                                selectedProvidersJson,
                                null,  // No selected course previews at provider step
                                formService,
                                backgroundDomainService,
                                backgroundOpenAIApiKey,
                                bgFormData,
                                baseUri,
                                cookieHeader,
                                bgUserEmail,
                                sessionIdForDb,
                                scopeFactory,
                                openAIFailureNotification);

                            // The timer is stopped only on success; the cancel and failure paths
                            // record with it still running.
                            backgroundTimer.Stop();
                            System.Console.WriteLine($"[Background] {MoocTimingLogger.Timestamp()} COMPLETED MOOC course + content fetching");
                            // The whole result is serialized to the console, so very large results
                            // produce equally large log lines.
                            System.Console.WriteLine($"[Background] Result: {System.Text.Json.JsonSerializer.Serialize(result)}");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is recorded as a termination, not a failure, and sends no
                        // notification email.
                        System.Console.WriteLine($"[Background] {MoocTimingLogger.Timestamp()} MOOC background worker stopped by termination signal");
                        await MoocTimingLogger.RecordAsync(
                            sessionId: bgSessionId,
                            category: "BACKGROUND_TASK",
                            operation: "MOOC content background worker terminated",
                            stopwatch: backgroundTimer);
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine($"[Background] {MoocTimingLogger.Timestamp()} ERROR in background MOOC task: {ex.Message}");
                        System.Console.WriteLine($"[Background] Stack Trace: {ex.StackTrace}");
                        
                        // ===== SEND EMAIL NOTIFICATIONS ON BACKGROUND TASK FAILURE =====
                        try
                        {
                            // A separate scope is created for the notification because the main
                            // scope's using block has already been left by the time the catch
                            // runs.
                            using var notifScope = scopeFactory.CreateScope();
                            var openAIFailureNotification = notifScope.ServiceProvider.GetService<IOpenAIFailureNotificationService>();
                            
                            // When the notification service is not registered, no email is sent
                            // and the failure is only logged and recorded.
                            if (openAIFailureNotification != null)
                            {
                                // Send notification using the captured organization info
                                await openAIFailureNotification.SendBackgroundTaskFailureNotificationAsync(
                                    taskType: "MOOC Content Generation",
                                    errorMessage: $"OpenAI course content generation failed during provider selection: {ex.Message}",
                                    email: bgUserEmail,
                                    organizationName: userOrgInfo.orgName);
                                
                                // This message is printed whenever the send call returns without
                                // throwing.
                                System.Console.WriteLine($"[Background] ✓ Failure notification emails sent to admin, platform support, and user");
                            }
                        }
                        catch (Exception notifyEx)
                        {
                            // A failed notification is only logged, so the failure timing record
                            // below is still written.
                            System.Console.WriteLine($"[Background] ✗ Failed to send failure notification: {notifyEx.Message}");
                        }
                        
                        // The exception message is stored with the timing record, so failed runs
                        // can be told apart in the timing log.
                        await MoocTimingLogger.RecordAsync(
                            sessionId: bgSessionId,
                            category: "BACKGROUND_TASK",
                            operation: "MOOC content background worker failed",
                            stopwatch: backgroundTimer,
                            variables: new
                            {
                                Error = ex.Message
                            });
                    }
                    finally
                    {
                        // The dedupe slot is released before the token is cancelled, so a later
                        // submit for the same session can start a new job whether this one
                        // succeeded, failed or was cancelled.
                        PlatformNameCache.EndMoocJob(bgSessionId, moocJobToken);
                        CancelBackgroundJobToken(moocJobToken);
                    }
                }, moocJobCts.Token);
                }
            }

            // ✅ BACKGROUND EXECUTION: Content generation when Virtual Classroom Integration step is submitted
            if (model.StepId == "stp_virtualclassroomintegration")
            {
                // This branch repeats the course and content fetch, then also stores one course
                // per session in the virtual classroom table.
                Console.WriteLine("[Background] Virtual classroom integration step submitted, starting background MOOC course and content fetching...");
                
                // Capture variables BEFORE the background task (outside of any using statement)
                string bgSessionId = GetCacheSessionId();

                // Here the fallback is the same cache session id as bgSessionId, so the two ids
                // differ only when the session holds its own SessionID.
                string sessionIdForDb = HttpContext.Session.GetString("SessionID");
                if (string.IsNullOrEmpty(sessionIdForDb))
                    sessionIdForDb = GetCacheSessionId();

                var backgroundDomainService = _domainService;
                var backgroundOpenAIApiKey = _openAI_API_KEY;
                var bgFormData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                var selectedProvidersJson = HttpContext.Session.GetString("SelectedMOOCProviders");
                var bgUserEmail = ResolveUserEmailFromSession("virtual-classroom-bg");
                var baseUri = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}";
                var cookieHeader = HttpContext.Request.Headers["Cookie"].ToString();

                // Capture DI services and info outside the background task
                var scopeFactory = _scopeFactory;
                // Captured now for the failure email, since the task cannot reach the request.
                var notificationUserInfoVc = GetUserAndOrganizationInfoForNotification();
                // This token is paired with the content-job slot in PlatformNameCache rather than
                // the MOOC-job slot used for the provider step.
                var classroomJobToken = RegisterBackgroundJobToken(
                    "Virtual classroom content background job",
                    out var classroomJobCts);

                // Dedicated background Task.Run for MOOC course link preparation and content fetching.
                // Use session-scoped dedupe (NOT static-only dedupe) so late-arriving random session IDs
                // cannot bypass a handler already launched for the same user workflow.
                if (!PlatformNameCache.TryBeginContentJob(bgSessionId, classroomJobToken))
                {
                    // The unused token is cancelled at once, and no background work starts for
                    // this submission.
                    Console.WriteLine("[Background] A content generation job is already active for this session. Skipping duplicate virtual classroom trigger.");
                    CancelBackgroundJobToken(
                        classroomJobToken,
                        "Content job already active");
                }
                else
                {
                    // There is no separate OperationCanceledException handler in this task, so a
                    // cancellation takes the general failure path and can send a failure email.
                    _ = Task.Run(async () =>
                    {
                    // Unlike the provider-step task, this one keeps no stopwatch and writes no
                    // timing records.
                    Console.WriteLine($"[Background] {MoocTimingLogger.Timestamp()} STARTED MOOC course + content fetching via Task.Run");
                    try
                    {
                        // Create a new service scope for background database operations
                        using (var scope = scopeFactory.CreateScope())
                        {
                            // The notification service may be null here; it is passed on to the
                            // fetch as is.
                            var openAIFailureNotification = scope.ServiceProvider.GetService<IOpenAIFailureNotificationService>();
                            
                            // Course preview selections processed in FetchCoursesAndContent background task
                            var tempData = new Dictionary<string, object>();
                            
                            // Note: Course preview captures merged in FetchCoursesAndContent (no session access in background)

                            // Copy selected providers from session to temp data for the background task
                            if (!string.IsNullOrEmpty(selectedProvidersJson))
                            {
                                // We need to manually restore the selected providers in the background context
                                // because HttpContext.Session is unavailable
                                System.Console.WriteLine("[Background] Restoring selected MOOC providers from session data...");
                                // A JSON null gives an empty provider list instead of null.
                                var selectedProviders = new Dictionary<string, List<string>> { ["SelectedMOOCProviders"] = JsonSerializer.Deserialize<List<string>>(selectedProvidersJson) ?? new List<string>() };
                                
                                if (selectedProviders != null && selectedProviders.ContainsKey("SelectedMOOCProviders"))
                                {
                                    var providers = selectedProviders["SelectedMOOCProviders"];
                                    System.Console.WriteLine($"[Background] Found {providers.Count} selected providers, adding them to tempData...");
                                    
                                    // Add providers to tempData so the background method can find them
                                    var jsonValue = System.Text.Json.JsonSerializer.Serialize(providers);
                                    // Same temp key format as the provider-step job: "temp_" +
                                    // cache session id + "_SelectedMOOCProviders".
                                    tempData[$"temp_{bgSessionId}_SelectedMOOCProviders"] = jsonValue;
                                }
                            }

                            // Initialize form service within the scope
                            var formService = new DynamicFormService();
                            // The scoped form service has to be initialised before it is handed to
                            // FetchCoursesAndContent.
                            await formService.InitializeAsync();
                              
                            // Step 1: Fetch MOOC courses and generate content
                            var result = await DynamicFormService.FetchCoursesAndContent(
                                tempData, 
                                bgSessionId,  // Session ID
                                selectedProvidersJson,  // Use the extracted providers from session
                                null,  // Course previews (already merged server-side)
                                formService, 
                                backgroundDomainService, 
                                backgroundOpenAIApiKey, 
                                bgFormData,
                                baseUri,
                                cookieHeader,
                                bgUserEmail,
                                sessionIdForDb,
                                scopeFactory,
                                openAIFailureNotification);

                            Console.WriteLine("[Background] sticking a neckkkk");
                            
                            // Step 2: Store generated content to virtual_classroom_course_details
                            Console.WriteLine($"[Background] Storing {result.CourseLinks.Count} generated content items to virtual_classroom_course_details");
                            
                            // Check if record exists in virtual_classroom_course_details for THIS SESSION ID
                            Console.WriteLine($"[Background] Checking if virtual_classroom_course_details record exists for SessionID: {bgSessionId}");
                            // The lookup is keyed on the cache session id (bgSessionId), and only
                            // the lowest-Id row is taken. Its Id drives the update branch.
                            var existingCourseDetails = await ExceptionLoggingService.ExecuteWithExceptionLogging(async () =>
                            {
                                var selectQuery = @"SELECT TOP (1)
                                    Id, CourseId, CourseTitle, CourseSource, CourseEstimatedHours, CourseURL,
                                    ImageURL, ImageAlt, Content
                                FROM [dbo].[virtual_classroom_course_details]
                                WHERE SessionID = @SessionID
                                ORDER BY Id;";

                                // Each database step opens its own short-lived connection from the
                                // controller's connection string, captured through the closure.
                                using var conn = new SqlConnection(_sqlConn);
                                var rows = (await conn.QueryAsync(selectQuery, new { SessionID = bgSessionId }))
                                    .Select(row => new
                                    {
                                        Id = row.Id,
                                        CourseId = row.CourseId,
                                        CourseTitle = row.CourseTitle,
                                        CourseSource = row.CourseSource,
                                        CourseEstimatedHours = row.CourseEstimatedHours,
                                        CourseURL = row.CourseURL,
                                        ImageURL = row.ImageURL,
                                        ImageAlt = row.ImageAlt,
                                        Content = row.Content
                                    })
                                    .ToList();

                                // The cast to dynamic gives both arms of the conditional a common
                                // type, so the result is either the first projected row or null.
                                return rows.Count > 0 ? rows.First() : (dynamic)null;
                            }, "Check for existing virtual_classroom_course_details record", _logger);

                            // When a row exists, it is overwritten with the first course in
                            // result.CourseLinks; only one course per session is kept in this
                            // table. When no course came back, the existing row is kept.
                            if (existingCourseDetails != null && result.CourseLinks.Count == 0)
                            {
                                // With an existing row and no new courses, the table is left as it
                                // was; nothing is updated or inserted.
                                Console.WriteLine($"[Background] ⚠️ FetchCoursesAndContent returned 0 courses - keeping the existing record for SessionID: {bgSessionId}");
                            }
                            else if (existingCourseDetails != null)
                            {
                                // RECORD EXISTS - UPDATE IT with the FIRST course's content
                                int existingId = existingCourseDetails.Id;
                                
                                // For virtual classroom display, we store the FIRST course content
                                var firstCourseKey = result.CourseLinks.Keys.First();
                                // This branch is reached only when CourseLinks has at least one
                                // entry, so taking the first key cannot fail on an empty
                                // collection.
                                var firstCourseContent = result.CourseLinks[firstCourseKey];
                                // The whole first course object is stored as JSON in the Content
                                // column, while the other columns hold selected fields pulled out
                                // of it.
                                string serializedContent = System.Text.Json.JsonSerializer.Serialize(firstCourseContent);

                                // Missing values get display fallbacks: the title becomes "Course
                                // Title", the URL "#", and the image the default course image
                                // path. Source, hours and alt text become empty strings.
                                var updatedDetails = new Dictionary<string, string>
                                {
                                    ["CourseId"] = firstCourseKey,
                                    ["CourseTitle"] = firstCourseContent.CourseTitle ?? "Course Title",
                                    ["CourseSource"] = firstCourseContent.ProviderName ?? "",
                                    ["CourseEstimatedHours"] = firstCourseContent.EstimatedHours ?? "",
                                    ["CourseURL"] = firstCourseContent.CourseLink ?? "#",
                                    ["ImageURL"] = firstCourseContent.ImageUrl ?? "/images/course.png",
                                    ["ImageAlt"] = firstCourseContent.ImageAlt ?? "",
                                    ["Content"] = serializedContent
                                };

                                // Update existing record with new content
                                Console.WriteLine($"[Background] UPDATING existing virtual_classroom_course_details record ID {existingId} with new content");
                                // The update is keyed only on the row Id found above, so only that
                                // one row changes.
                                await ExceptionLoggingService.ExecuteWithExceptionLogging(async () =>
                                {
                                    var updateQuery = @"UPDATE [dbo].[virtual_classroom_course_details]
                                        SET CourseId = @CourseId, 
                                            CourseTitle = @CourseTitle, 
                                            CourseSource = @CourseSource, 
                                            CourseEstimatedHours = @CourseEstimatedHours, 
                                            CourseURL = @CourseURL,
                                            ImageURL = @ImageURL, 
                                            ImageAlt = @ImageAlt, 
                                            Content = @Content
                                        WHERE Id = @Id";

                                    // Content gets the same serialized JSON that the dictionary
                                    // holds.
                                    using var conn = new SqlConnection(_sqlConn);
                                    await conn.ExecuteAsync(updateQuery, new 
                                    { 
                                        Id = existingId,
                                        CourseId = updatedDetails["CourseId"],
                                        CourseTitle = updatedDetails["CourseTitle"],
                                        CourseSource = updatedDetails["CourseSource"],
                                        CourseEstimatedHours = updatedDetails["CourseEstimatedHours"],
                                        CourseURL = updatedDetails["CourseURL"],
                                        ImageURL = updatedDetails["ImageURL"],
                                        ImageAlt = updatedDetails["ImageAlt"],
                                        Content = serializedContent
                                    });
                                }, "Update virtual_classroom_course_details");

                                // This message is printed whenever the update wrapper returns.
                                Console.WriteLine($"[Background] Successfully UPDATED existing virtual_classroom_course_details record ID {existingId} for SessionID: {bgSessionId}");
                            }
                            else
                            {
                                // NO ROW EXISTS - CREATE NEW

                                bool hasRows;
                                // A second existence check, this time keyed on the database
                                // session id, which can differ from the cache session id used
                                // above. Insertion goes ahead only if neither id has a row.
                                using (var conn = new SqlConnection(_sqlConn))
                                {
                                    var query = @"
                                        SELECT TOP 1 1
                                        FROM [dbo].[virtual_classroom_course_details]
                                        WHERE SessionId = @SessionId";

                                    // The query selects the constant 1, so a nullable int is
                                    // non-null exactly when a matching row exists.
                                    var existingRow = await conn.QueryFirstOrDefaultAsync<int?>(
                                        query,
                                        new { SessionId = sessionIdForDb });

                                    // For example, if the cache id has no row but the session's
                                    // SessionID already has one, hasRows is true and nothing is
                                    // inserted.
                                    hasRows = existingRow.HasValue;
                                }


                                    // This log only reports the decision; the course dictionary
                                    // below is still built either way, and the insert itself is
                                    // gated further down.
                                    Console.WriteLine(
                                        hasRows
                                        ? $"[Background] ⏭️ SKIPPING: {sessionIdForDb} already has a course record - not creating a duplicate"
                                        : $"[Background] ✅ CONFIRMED: {sessionIdForDb} has no course record yet - proceeding with DB write");
                                 
                                
                                // FirstOrDefault means an empty result gives null instead of
                                // throwing; this branch can be reached with zero courses when no
                                // existing row was found.
                                var firstCourse = result.CourseLinks.Values.FirstOrDefault();
                                
                                if (firstCourse == null)
                                {
                                    // The code does not stop here: it goes on to build a
                                    // placeholder row from the fallbacks below.
                                    Console.WriteLine("[Background] ⚠️ CRITICAL: FetchCoursesAndContent returned 0 courses!");
                                }

                                // Every field falls back when firstCourse is null, so with no
                                // courses the inserted row holds an empty id, "Course Title", "#",
                                // the default image path and empty content.
                                var courseDetails = new Dictionary<string, string>
                                {
                                    ["CourseId"] = firstCourse?.CourseId ?? "",
                                    ["CourseTitle"] = firstCourse?.CourseTitle ?? "Course Title",
                                    ["CourseSource"] = firstCourse?.CourseSource ?? "",
                                    ["CourseEstimatedHours"] = firstCourse?.CourseEstimatedHours ?? "",
                                    ["CourseURL"] = firstCourse?.CourseURL ?? "#",
                                    ["ImageURL"] = firstCourse?.ImageURL ?? "/images/course.png",
                                    ["ImageAlt"] = firstCourse?.ImageAlt ?? "",
                                    ["Content"] = firstCourse?.Content ?? ""
                                };

                                // This message is printed even when hasRows is true and no insert
                                // follows.
                                Console.WriteLine($"[Background] CREATING new virtual_classroom_course_details record for SessionID: {bgSessionId}");
                                // This stays null when the insert is skipped; the metadata write
                                // reads it, so it must run only after a successful insert.
                                CourseDetails query_result = null;
                                // The insert and the metadata write both happen only when the
                                // existence check found no row for the DB session either.
                                if (!hasRows)
                                {
                                    // The insert is written under the cache session id, while the
                                    // check above it used the database session id.
                                    await ExceptionLoggingService.ExecuteWithExceptionLogging(async () =>
                                    {
                                        var insertQuery = @"INSERT INTO [dbo].[virtual_classroom_course_details]
                                            (SessionID, CourseId, CourseTitle, CourseSource, CourseEstimatedHours, CourseURL, ImageURL, ImageAlt, Content)
                                            OUTPUT INSERTED.CourseId, INSERTED.CourseTitle, INSERTED.CourseSource, INSERTED.CourseEstimatedHours,
                                                   INSERTED.CourseURL, INSERTED.ImageURL, INSERTED.ImageAlt, INSERTED.Content
                                            VALUES (@SessionID, @CourseId, @CourseTitle, @CourseSource, @CourseEstimatedHours, @CourseURL, @ImageURL, @ImageAlt, @Content)";

                                        using var conn = new SqlConnection(_sqlConn);
                                        // OUTPUT INSERTED returns the stored row in the same round
                                        // trip, so the metadata below copies exactly what the
                                        // table now holds, including any values the database
                                        // itself changed.
                                        query_result = await conn.QuerySingleAsync<CourseDetails>(insertQuery, new 
                                        { 
                                            SessionID = bgSessionId,
                                            CourseId = courseDetails["CourseId"],
                                            CourseTitle = courseDetails["CourseTitle"],
                                            CourseSource = courseDetails["CourseSource"],
                                            CourseEstimatedHours = courseDetails["CourseEstimatedHours"],
                                            CourseURL = courseDetails["CourseURL"],
                                            ImageURL = courseDetails["ImageURL"],
                                            ImageAlt = courseDetails["ImageAlt"],
                                            Content = courseDetails["Content"]
                                        });
                                    }, "Insert virtual_classroom_course_details");

                                    // The count printed is the number of fetched courses, but only
                                    // one row is inserted.
                                    Console.WriteLine($"[Background] Successfully INSERTED new virtual_classroom_course_details record for {bgSessionId} with {result.CourseLinks.Count} courses");
                                    
                                    Console.WriteLine($"[Background] Storing metadata for sessionId: {bgSessionId} in CourseCreationMetadata");

                                    // The metadata row is tied to the course id taken from the
                                    // inserted row.
                                    await ExceptionLoggingService.ExecuteWithExceptionLogging(async () =>
                                    {
                                        using var conn = new SqlConnection(_sqlConn);
                                        // IF NOT EXISTS keeps a single metadata row per session
                                        // and course link id, so repeating the write for the same
                                        // pair adds nothing. CreatedAt is stored in UTC.
                                        await conn.ExecuteAsync(@"
                                            IF NOT EXISTS (SELECT 1 FROM CourseCreationMetadata WHERE SessionId = @SessionId AND CourseLinkId = @CourseLinkId)
                                            BEGIN
                                                INSERT INTO CourseCreationMetadata 
                                                (SessionId, CourseContent_selected, CourseLinkId, CourseTitle, CourseSource, CourseEstimatedHours, CourseURL, ImageURL, ImageAlt, CreatedAt)
                                                VALUES 
                                                (@SessionId, @CourseContent_selected, @CourseLinkId, @CourseTitle, @CourseSource, @CourseEstimatedHours, @CourseURL, @ImageURL, @ImageAlt, @CreatedAt)
                                            END",
                                            new
                                            {
                                                SessionId = bgSessionId,
                                                CourseContent_selected = query_result.Content,
                                                CourseLinkId = query_result.CourseId,
                                                CourseTitle = query_result.CourseTitle,
                                                CourseSource = query_result.CourseSource,
                                                CourseEstimatedHours = query_result.CourseEstimatedHours,
                                                CourseURL = query_result.CourseURL,
                                                ImageURL = query_result.ImageURL,
                                                ImageAlt = query_result.ImageAlt,
                                                CreatedAt = DateTime.UtcNow
                                            });
                                    }, "Store course creation metadata");
                                }
                                
                            }
                            
                            // This message is printed after any of the three branches, including
                            // the one that kept the existing row unchanged.
                            Console.WriteLine($"[Background] Content stored to virtual_classroom_course_details for SessionID: {bgSessionId}");
                        }

                        // This is printed only when the scope finished without throwing.
                        Console.WriteLine($"[Background] {MoocTimingLogger.Timestamp()} COMPLETED MOOC course + content fetching");
                    }
                    catch (Exception ex)
                    {
                        // Any exception, including a cancellation from the job token, ends up
                        // here. The database writes made before the failure are not undone.
                        Console.WriteLine($"[Background] {MoocTimingLogger.Timestamp()} ERROR in background MOOC task: {ex.Message}");
                        Console.WriteLine($"[Background] Stack Trace: {ex.StackTrace}");

                        // ===== SEND EMAIL NOTIFICATIONS ON BACKGROUND TASK FAILURE =====
                        try
                        {
                            using var notifScope = scopeFactory.CreateScope();
                            var openAINotification = notifScope.ServiceProvider.GetService<IOpenAIFailureNotificationService>();
                            
                            // With no notification service registered, the failure is only written
                            // to the console.
                            if (openAINotification != null)
                            {
                                // Send notification using the captured organization info
                                await openAINotification.SendBackgroundTaskFailureNotificationAsync(
                                    taskType: "Virtual Classroom Content Setup",
                                    errorMessage: $"OpenAI course content setup failed: {ex.Message}",
                                    email: bgUserEmail,
                                    organizationName: notificationUserInfoVc.orgName);
                                
                                Console.WriteLine($"[Background] ✓ Failure notification emails sent to admin, platform support, and user");
                            }
                        }
                        catch (Exception notifyEx)
                        {
                            Console.WriteLine($"[Background] ✗ Failed to send failure notification: {notifyEx.Message}");
                        }
                    }
                    finally
                    {
                        // The content-job slot for this session is freed and the token cancelled
                        // whatever the outcome, so a later submission can start a new job.
                        PlatformNameCache.EndContentJob(bgSessionId, classroomJobToken);
                        CancelBackgroundJobToken(classroomJobToken);
                    }
                }, classroomJobCts.Token);
                }
            }

            // ====== COMMUNICATION MEDIUM: Store manual selections ======
            if (model.StepId == "stp_communicationmediumintegration")
            {
                // The field must exist on the posted model for any selection to be read; when it
                // is missing, the session value is left unchanged.
                var communicationMediumField = model.Fields.FirstOrDefault(f => f.Name == "communicationmediumintegration");

                if (communicationMediumField != null)
                {
                    // Get fresh selections from form POST (same pattern as other steps)
                    var selectedValues = new List<string>();

                    // Scan form for checkbox selections
                    foreach (var formKey in Request.Form.Keys)
                    {
                        // Checkbox keys carry the option inside brackets and post "on" when
                        // checked.
                        if (formKey.Contains("communicationmediumintegration") && Request.Form[formKey] == "on")
                        {
                            // Example: the key "communicationmediumintegration[Email]" yields
                            // "Email". Every "]" is removed, so a bracket inside an option name
                            // would also be stripped.
                            var value = formKey.Replace("communicationmediumintegration[", "").Replace("]", "");
                            selectedValues.Add(value);
                            Console.WriteLine($"[MANUAL SELECTIONS] Found field: {formKey} with value: {value}");
                        }
                    }

                    // Fallback: Try JavaScript array format
                    foreach (var key in Request.Form.Keys)
                    {
                        // The second pass reads index-style keys such as
                        // "Fields[0].Options[2].Selected" with the value "true".
                        if (key.Contains("Fields[") && key.Contains("Options[") && key.Contains("Selected"))
                        {
                            var selectedValue = Request.Form[key];
                            if (selectedValue == "true")
                            {
                                // The option name is read from the sibling key, for example
                                // "Fields[0].Options[2].Name". Options without a posted Name are
                                // skipped.
                                var nameKey = key.Replace(".Selected", ".Name");
                                if (Request.Form.ContainsKey(nameKey))
                                {
                                    var optionName = Request.Form[nameKey];
                                    selectedValues.Add(optionName);
                                    Console.WriteLine($"[MANUAL SELECTIONS] Found option field: {optionName}");
                                }
                            }
                        }
                    }

                    // Both passes add to the same list, so an option posted in both formats is
                    // counted twice.
                    Console.WriteLine($"[MANUAL SELECTIONS] Total found: {selectedValues.Count}");

                    if (selectedValues.Any())
                    {
                        // Values are stored as one comma-joined string, for example "Email,SMS".
                        // When nothing was found, an earlier stored value is kept as it was.
                        var userChoices = string.Join(",", selectedValues);
                        Console.WriteLine($"[MANUAL SELECTIONS] Saving to session: {selectedValues.Count} selections");
                        HttpContext.Session.SetString("ManualCommunicationMedium", userChoices);
                    }
                }
            }

            // Save current step details ONLY if not navigating back
            if (navigation != "back")
            {
                // Step details are persisted only on forward or other non-back submissions, so a
                // back press does not overwrite saved answers.
                await SaveStepDetailsAsync(model);
            }

            // Determine next step
            string nextStepId = await DetermineNextStepAsync(model, navigation, formData);

            // Validation runs after the next step is worked out. A non-null result from it
            // overrides both the modal and the navigation responses.
            var validationResult = await HandleStepValidationsAsync(model, navigation, email);
            IActionResult result;
            // Order of precedence: a validation result comes first, then the modal response when
            // modal is true, and full-page navigation otherwise.
            if (validationResult != null)
            {
                result = validationResult;
            }
            else if (modal)
            {
                // The modal response only needs the next step id, not the user details.
                result = await HandleModalResponseAsync(nextStepId);
            }
            else
            {
                // Update model with latest course data before handling navigation
                UpdateVirtualClassroomPreviousStepHint(model, nextStepId);

                // Handle navigation and response
                result = await HandleNavigationAsync(
                    nextStepId, firstName, "", email
                );
            }
            // The background jobs started above may still be running when this response is
            // returned.
            return result;
        }
    }
}
