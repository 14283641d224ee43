/*
 * Runs background work for a multi-step subdomain form and keeps its per-session state in order. A
 * static dictionary maps random job tokens to CancellationTokenSources. Each job registers a
 * token, claims a per-session slot in PlatformNameCache, and in a finally block releases that slot
 * and cancels and removes its token. Platform-name generation runs in-process, with services taken
 * from a new DI scope, because request-scoped services can't be used once the response is sent.
 * Image generation instead posts back into the app's own GenerateImagesAndStoreData endpoint,
 * carrying the user's cookie and the job token. Session keys hold job status and cached AI output,
 * EnsureSessionCacheInitialized wipes them once per session, and the remaining helpers turn form
 * answers into prompt text and cached content into JSON.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.Utilities;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using Violet.API.DataHelper;
using Violet.API.DataAccessLayer;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using System.Security.Cryptography;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        private readonly IWebHostEnvironment _env;
        private readonly IDomainService _domainService;
        private readonly IConfiguration _configuration;
        private readonly AppDbContext _context;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IOpenAIFailureNotificationService _openAIFailureNotification;
        private List<DynamicStepModel> _steps;
        /// <summary>
        /// Filled from the "Ref_Domain_ID" configuration key in the constructor; null if that key
        /// is absent.
        /// </summary>
        private string _Ref_Domain_ID;
        private readonly string _openAI_API_KEY; // Initialized in constructor from IConfiguration
        /// <summary>
        /// Computed once per controller instance in the constructor by
        /// ResolvePreferredDomainSuffix.
        /// </summary>
        private readonly string _preferredDomainSuffix;
        private const int MaxOtpAttempts = 5;
        /// <summary>
        /// IsAiContentStep matches step names against this text, ignoring case, surrounding spaces
        /// and the trailing period.
        /// </summary>
        private const string AiContentStepName = "Our AI suggests the best content for you.";
        /// <summary>
        /// Session key for the image job's state. TryStartVirtualClassroomImageJob writes
        /// "in_progress" and refuses to start on "in_progress" or "completed".
        /// EnsureSessionCacheInitialized removes it on a session's first pass.
        /// </summary>
        private const string AIContentGenerationStatusKey = "AIContentGenerationStatus";
        private const string SelectedContentLibrarySessionKey = "SelectedContentLibraryOption";
        private const string SessionKeyAIStepTimingsForEmail = "AIStepTimingsForEmail";
        private const string SessionKeyAIStepTimingProductRecommendations = "AIStepTiming_ProductRecommendations";

        /// <summary>
        /// Actively running background jobs keyed by token so we can cancel when a fresh submission occurs.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> _backgroundJobTokens = new();

        /// <summary>
        /// The dictionary is static, so tokens are shared by every request and controller instance
        /// and stay until CancelBackgroundJobToken removes them. A caller that registers a token
        /// therefore owns ending it. jobName only affects the log line and may be blank.
        /// </summary>
        private static string RegisterBackgroundJobToken(string jobName, out CancellationTokenSource cancellationTokenSource)
        {
            // The "N" format gives 32 hex digits with no hyphens, so the token can go into a query
            // string without escaping.
            var jobToken = Guid.NewGuid().ToString("N");
            cancellationTokenSource = new CancellationTokenSource();
            _backgroundJobTokens[jobToken] = cancellationTokenSource;

            if (!string.IsNullOrWhiteSpace(jobName))
            {
                Console.WriteLine($"[BackgroundJob] Registered job token '{jobToken}' for {jobName}");
            }

            return jobToken;
        }

        /// <summary>
        /// A null, blank or unknown token is a no-op. That makes a second call for the same token
        /// harmless, as when a rejected job is cancelled and a finally block later repeats the
        /// call. The reason text only appears in the log.
        /// </summary>
        private static void CancelBackgroundJobToken(string? jobToken, string? reason = null)
        {
            if (string.IsNullOrWhiteSpace(jobToken)) return;

            // TryRemove is atomic, so only one caller gets a given source to cancel and dispose,
            // even if two threads end the same job at once.
            if (_backgroundJobTokens.TryRemove(jobToken, out var cts))
            {
                try
                {
                    if (!cts.IsCancellationRequested)
                    {
                        cts.Cancel();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // already disposed - ignore
                }
                finally
                {
                    // Dispose runs whether or not Cancel threw, so a source is always disposed
                    // once it has been removed from the dictionary.
                    cts.Dispose();
                }

                Console.WriteLine($"[BackgroundJob] Job token '{jobToken}' cancelled{(string.IsNullOrWhiteSpace(reason) ? string.Empty : $" ({reason})")}.");
            }
        }

        /// <summary>
        /// Returns true only when a job was actually launched, and returns before it finishes. It
        /// returns false if the session id is missing, a job is already active, there is no form
        /// data, or no API key is set. All of these cheap checks run before any token is
        /// registered, so an early exit leaves nothing to clean up.
        /// </summary>
        private bool TryStartPlatformNameBackgroundJob()
        {
            var sessionId = GetCacheSessionId();
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                Console.WriteLine("[PlatformNameBackgroundJob] Session ID missing - unable to start platform name background job.");
                return false;
            }

            // A quick pre-check only. Two requests can both pass it, so TryBeginPlatformNameJob
            // below is the check that actually decides which one runs.
            if (PlatformNameCache.IsPlatformNameJobActive(sessionId))
            {
                Console.WriteLine("[PlatformNameBackgroundJob] A platform name job is already active for this session. Skipping duplicate trigger.");
                return false;
            }

            // Get form data (this session key is set before redirect to Step-8)
            var formData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
            // The generator has nothing to work from until the user's steps are in session, so an
            // absent or empty array means it is too early to start.
            if (formData == null || formData.Length == 0)
            {
                Console.WriteLine("[PlatformNameBackgroundJob] No form data found in session - cannot start platform name background job yet.");
                return false;
            }

            // Only the factory is captured here. The task creates its own scope because the
            // request's scope is disposed once the response completes.
            var serviceScopeFactory = HttpContext.RequestServices.GetRequiredService<IServiceScopeFactory>();

            // Capture API key before starting background task to avoid null reference
            var capturedOpenAIKey = _openAI_API_KEY;
            // A blank key stops the job before any token or cache claim is made.
            if (string.IsNullOrWhiteSpace(capturedOpenAIKey))
            {
                Console.WriteLine("[PlatformNameBackgroundJob] OpenAI API key is not configured - skipping platform name background job.");
                return false;
            }

            // The token is registered before the claim so that the claim can record it. If the
            // claim is refused, the token is cancelled at once and nothing runs.
            var sessionJobToken = RegisterBackgroundJobToken("Platform name generation background job", out var sessionJobCts);

            if (!PlatformNameCache.TryBeginPlatformNameJob(sessionId, sessionJobToken))
            {
                Console.WriteLine("[PlatformNameBackgroundJob] A platform name job was just registered for this session. Cancelling new job.");
                CancelBackgroundJobToken(sessionJobToken, "Platform name job already active");
                return false;
            }

            // The same CancellationToken is passed to the workflow, so CancelBackgroundJobToken on
            // this job's token stops the generation part-way.
            Task.Run(async () =>
            {
                try
                {
                    Console.WriteLine($"[BACKGROUND] Starting platform name generation for session '{sessionId}'...");
                    // Scoped services resolved below live until this scope is disposed at the end
                    // of the lambda.
                    using var scope = serviceScopeFactory.CreateScope();
                    var scopedUserService = scope.ServiceProvider.GetRequiredService<IUserService>();
                    var scopedDomainService = scope.ServiceProvider.GetRequiredService<IDomainService>();

                    // Both services are built directly with the captured key, using the
                    // controller's singleton-style factories rather than the scope.
                    var hackclubService = new HackclubService(_loggerFactory, _httpClientFactory, capturedOpenAIKey);
                    var openAIService = new OpenAIService(scopedDomainService, _loggerFactory, capturedOpenAIKey);

                    var errorLogService = scope.ServiceProvider.GetRequiredService<IErrorLogService>();

                    // Retrieve explicitly selected content names from session before starting
                    var preSelectedContentNames = _SessionFormDataManager.GetContentNames(sessionId);
                    if (preSelectedContentNames != null && preSelectedContentNames.Count > 0)
                    {
                        Console.WriteLine($"[BACKGROUND] Found {preSelectedContentNames.Count} explicitly selected content names in session. Passing to generator (adhering to count selection).");
                    }

                    // Every dependency the workflow needs is handed over in one context object, so
                    // it never touches the controller's request state.
                    await ExecuteStagedRecommendationGenerationAsync(
                        new RecommendationGenerationWorkflowContext
                        {
                            SessionId = sessionId,
                            JobToken = sessionJobToken,
                            InitialFormData = formData,
                            PreSelectedContentNames = preSelectedContentNames,
                            HackclubService = hackclubService,
                            OpenAIService = openAIService,
                            UserService = scopedUserService,
                            DomainService = scopedDomainService,
                            ErrorLogService = errorLogService,
                            OpenAIApiKey = capturedOpenAIKey,
                            Logger = _logger
                        },
                        sessionJobCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Expected when the token is cancelled; treated as a normal stop rather than
                    // an error.
                    Console.WriteLine($"[PlatformNameBackgroundJob] Job token '{sessionJobToken}' cancelled.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[PlatformNameBackgroundJob] Error generating platform names: {ex.Message}");
                }
                finally
                {
                    // Releases this job's session claim and then its token, so that a later
                    // trigger for the same session can start again.
                    PlatformNameCache.EndPlatformNameJob(sessionId, sessionJobToken);
                    CancelBackgroundJobToken(sessionJobToken, "Platform name background job completed");
                }
            }, sessionJobCts.Token);

            return true;
        }

        private static string AppendJobTokenToUrl(string url, string jobToken)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(jobToken))
            {
                return url;
            }

            var separator = url.Contains("?") ? "&" : "?";
            return $"{url}{separator}jobToken={jobToken}";
        }

        private string? ResolveBackgroundJobBaseUrl(HttpRequest request)
        {
            if (request == null)
            {
                return null;
            }

            // Scheme and host come from the request as processed by the hosting pipeline
            // (host filtering and forwarded-headers middleware), not from raw headers.
            string? externalHost = request.Host.Value;
            string scheme = string.IsNullOrWhiteSpace(request.Scheme) ? "http" : request.Scheme;

            if (string.IsNullOrWhiteSpace(externalHost))
            {
                return null;
            }

            // Stripping any trailing slash keeps a single slash when a path such as
            // "/SubdomainForm/..." is appended later.
            return $"{scheme}://{externalHost}".TrimEnd('/');
        }

        /// <summary>
        /// Configuration values are read once per construction. The null-forgiving reads leave a
        /// field null when its key is missing, which is why the job starters check the API key
        /// before using it.
        /// </summary>
        public SubdomainFormController(IWebHostEnvironment env, AppDbContext context, IConfiguration configuration, ILogger<SubdomainFormController> logger, IUserService userService, IFormService formService, IDomainService domainService, IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory, IServiceScopeFactory scopeFactory, IOpenAIFailureNotificationService openAIFailureNotification)
            : base(logger, userService, formService)
        {
            _env = env;
            _context = context;
            _configuration = configuration;
            _domainService = domainService;
            _httpClientFactory = httpClientFactory;
            _loggerFactory = loggerFactory;
            _scopeFactory = scopeFactory;
            _openAIFailureNotification = openAIFailureNotification;

            _Ref_Domain_ID = configuration["Ref_Domain_ID"]!;
            // Read OpenAI API key from IConfiguration (e.g., from appsettings.json or environment variables)
            _openAI_API_KEY = configuration["OpenAI:ApiKey"]!;
            _preferredDomainSuffix = ResolvePreferredDomainSuffix();
        }

        /// <summary>
        /// Notification helper for OpenAI failures from background jobs
        /// </summary>
        private void NotifyOpenAIFailureFromBackground(string context, string errorMessage, Exception? ex = null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var notificationService = scope.ServiceProvider.GetRequiredService<IOpenAIFailureNotificationService>();
                    await notificationService.NotifyOpenAIFailureAsync(context, errorMessage, ex).ConfigureAwait(false);
                }
                catch
                {
                    // Silently ignore notification errors
                }
            });
        }

        /// <summary>
        /// Prefers a "SessionID" value stored in session and falls back to the session's own Id, or
        /// an empty string. PlatformNameCache and the session form-data manager are keyed by this
        /// value, so every caller must use it to find the same entries.
        /// </summary>
        private string GetCacheSessionId()
        {
            var sessionId = HttpContext.Session.GetString("SessionID");
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                return sessionId;
            }

            return HttpContext.Session.Id ?? string.Empty;
        }

        /// <summary>
        /// Runs the clean-up only once per session, using the "SessionCacheInitialized" flag, which
        /// is compared ignoring case. It returns early when there is no session id. The flag is
        /// written last, so if anything above it throws, the clearing is tried again on the next
        /// call.
        /// </summary>
        private void EnsureSessionCacheInitialized()
        {
            var sessionId = GetCacheSessionId();
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }

            var isInitialized = string.Equals(
                HttpContext.Session.GetString("SessionCacheInitialized"),
                "true",
                StringComparison.OrdinalIgnoreCase);

            if (isInitialized)
            {
                return;
            }

            // Clears the in-memory cache entries for this session id as well as the session keys
            // below.
            PlatformNameCache.Clear(sessionId);

            // Clear session cache on first access per session so that
            // old cached recommendations don't appear on Step-8 page load.
            var cacheKeysToClear = new[]
            {
                "PlatformNames",
                "RecommendedPlatformName",
                "PlatformNamesForView",
                "ContentRecommendations",
                "StructuredContentData",
                "RecommendedContentNames",
                "MOOCCourseRecommendations",
                "SelectedMOOCProvider",
                "SelectedMOOCProviders",
                "CachedExistingDomains",
                "ContentRecommendationsPersisted",
                AIContentGenerationStatusKey
            };

            foreach (var key in cacheKeysToClear)
            {
                HttpContext.Session.Remove(key);
            }

            HttpContext.Session.SetString("SessionCacheInitialized", "true");
            Console.WriteLine($"[SessionCache] Cleared cached data for session '{sessionId}'.");
        }

        /// <summary>
        /// Starts at most one image job by checking, in order, the session id, the "completed" and
        /// "in_progress" statuses, an active job in PlatformNameCache, and finally an atomic claim.
        /// When all pass, it marks the session "in_progress", captures the request values it needs,
        /// and posts to GenerateImagesAndStoreData from a background task. jobDescription only
        /// labels logs and the token.
        /// </summary>
        private bool TryStartVirtualClassroomImageJob(string jobDescription)
        {
            var sessionId = GetCacheSessionId();
            if (string.IsNullOrEmpty(sessionId))
            {
                Console.WriteLine("[BackgroundImageJob] Session ID missing - unable to start background job.");
                CalmemexLogger.Append(
                    $"[BackgroundImageJob] Unable to start '{jobDescription}' because SessionID is missing.");
                return false;
            }

            var existingStatus = HttpContext.Session.GetString(AIContentGenerationStatusKey);
            CalmemexLogger.Append(
                $"[BackgroundImageJob] Request '{jobDescription}' for session {sessionId} (existingStatus={existingStatus ?? "null"})");

            // Status comparisons ignore case, so "Completed" also counts as done.
            if (string.Equals(existingStatus, "completed", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("[BackgroundImageJob] AI image generation already completed for this session. Skipping background trigger.");
                CalmemexLogger.Append($"[BackgroundImageJob] Skipping '{jobDescription}' for session {sessionId}: status already completed.");
                return false;
            }

            if (string.Equals(existingStatus, "in_progress", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("[BackgroundImageJob] AI image generation already running for this session. Skipping duplicate trigger.");
                CalmemexLogger.Append($"[BackgroundImageJob] Skipping '{jobDescription}' for session {sessionId}: job already in progress.");
                return false;
            }

            if (PlatformNameCache.IsImageJobActive(sessionId))
            {
                Console.WriteLine("[BackgroundImageJob] An image generation job is already active for this session. Skipping duplicate trigger.");
                CalmemexLogger.Append($"[BackgroundImageJob] Skipping '{jobDescription}' for session {sessionId}: active job token found.");
                return false;
            }

            // Mark as starting immediately to prevent double-starts
            HttpContext.Session.SetString(AIContentGenerationStatusKey, "in_progress");

            // Capture request data before starting the background task;
            // the HttpContext cannot be used once the request completes.
            var request = HttpContext.Request;
            // The user's Cookie header is copied so that the internal POST arrives with the same
            // session cookie as this request.
            var sessionCookie = request?.Headers["Cookie"].ToString();
            var resolvedBackgroundJobBaseUrl = ResolveBackgroundJobBaseUrl(request!);
            var fallbackScheme = request?.Scheme;
            var fallbackHost = request?.Host.Value;

            // A proxy chain can send a comma-separated list, and the first entry is the
            // client-facing one. For example, "h1, h2" becomes "h1".
            var forwardedHostRaw = request?.Headers["X-Forwarded-Host"].ToString();
            if (!string.IsNullOrWhiteSpace(forwardedHostRaw))
            {
                forwardedHostRaw = forwardedHostRaw
                    .Split(',', StringSplitOptions.None)[0]
                    .Trim();
            }

            var forwardedProtoRaw = request?.Headers["X-Forwarded-Proto"].ToString();
            if (!string.IsNullOrWhiteSpace(forwardedProtoRaw))
            {
                forwardedProtoRaw = forwardedProtoRaw
                    .Split(',', StringSplitOptions.None)[0]
                    .Trim();
            }

            // The forwarded value wins when present; otherwise the request's own host and scheme
            // are used.
            var externalHostForHeaders = !string.IsNullOrWhiteSpace(forwardedHostRaw)
                ? forwardedHostRaw
                : fallbackHost;

            var externalProtoForHeaders = !string.IsNullOrWhiteSpace(forwardedProtoRaw)
                ? forwardedProtoRaw
                : fallbackScheme;

            var jobToken = RegisterBackgroundJobToken(jobDescription, out var jobCts);
            // When the claim is refused, the newly registered token is cancelled at once so it
            // doesn't stay in the static dictionary.
            if (!PlatformNameCache.TryBeginImageJob(sessionId, jobToken))
            {
                CancelBackgroundJobToken(jobToken, "Session already has an active background job");
                CalmemexLogger.Append(
                    $"[BackgroundImageJob] Failed to register '{jobDescription}' for session {sessionId}: token already exists.");
                return false;
            }

            Task.Run(async () =>
            {
                try
                {
                    Console.WriteLine($"[BackgroundImageJob] Starting background image generation for session '{sessionId}'...");
                    CalmemexLogger.Append($"[BackgroundImageJob] Task started for session {sessionId} with token {jobToken}.");
                    
                    // The client is disposed when the task ends, and the cookie and forwarded
                    // headers below are set on this instance only.
                    using var httpClient = new HttpClient();
                    var baseUrl = resolvedBackgroundJobBaseUrl;
                    // Used only when the resolver returned nothing; it rebuilds the root from the
                    // captured host and scheme, defaulting the scheme to "http".
                    if (string.IsNullOrWhiteSpace(baseUrl) && !string.IsNullOrWhiteSpace(fallbackHost))
                    {
                        var safeScheme = string.IsNullOrWhiteSpace(fallbackScheme) ? "http" : fallbackScheme;
                        baseUrl = $"{safeScheme}://{fallbackHost}".TrimEnd('/');
                    }

                    if (string.IsNullOrWhiteSpace(baseUrl))
                    {
                        Console.WriteLine("[BackgroundImageJob] Unable to resolve background job base URL - aborting image generation trigger.");
                        CalmemexLogger.Append($"[BackgroundImageJob] Aborting job for session {sessionId}: unable to resolve background base URL.");
                        return;
                    }

                    var jobUrl = $"{baseUrl}/SubdomainForm/GenerateImagesAndStoreData";
                    jobUrl = AppendJobTokenToUrl(jobUrl, jobToken);
                    if (!string.IsNullOrEmpty(sessionCookie))
                    {
                        httpClient.DefaultRequestHeaders.Add("Cookie", sessionCookie);
                    }
                    if (!string.IsNullOrWhiteSpace(externalHostForHeaders))
                    {
                        // The forwarded headers are added without validation so that the endpoint
                        // sees the same external host and scheme the user reached.
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Forwarded-Host", externalHostForHeaders);
                    }

                    if (!string.IsNullOrWhiteSpace(externalProtoForHeaders))
                    {
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Forwarded-Proto", externalProtoForHeaders);
                    }
                    Console.WriteLine($"[BackgroundImageJob] Invoking internal job at '{jobUrl}'");
                    CalmemexLogger.Append($"[BackgroundImageJob] Invoking GenerateImagesAndStoreData for session {sessionId} at '{jobUrl}'.");

                    // The POST has no body; the endpoint gets its input from the cookie and the
                    // jobToken query parameter. Cancelling jobCts aborts the call. An HttpClient
                    // timeout also surfaces as OperationCanceledException, so it is logged as a
                    // cancellation too.
                    var response = await httpClient.PostAsync(jobUrl, null, jobCts.Token);
                    Console.WriteLine($"[BackgroundImageJob] GenerateImagesAndStoreData response status: {response.StatusCode}");
                    CalmemexLogger.Append($"[BackgroundImageJob] Response {(int)response.StatusCode} ({response.StatusCode}) for session {sessionId}.");
                    
                    // A failed response only has its body logged. The session status stays as it
                    // was, because the session can't be written from this task.
                    if (!response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        Console.WriteLine($"[BackgroundImageJob] Error triggering image generation: {content}");
                        CalmemexLogger.Append($"[BackgroundImageJob] Error response for session {sessionId}: {content}");
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine($"[BackgroundImageJob] Job token '{jobToken}' cancelled.");
                    CalmemexLogger.Append($"[BackgroundImageJob] Task cancelled for session {sessionId} with token {jobToken}.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[BackgroundImageJob] Error triggering image generation: {ex.Message}");
                    CalmemexLogger.Append($"[BackgroundImageJob] Exception while triggering GenerateImagesAndStoreData for session {sessionId}.", ex);
                }
                finally
                {
                    // Releases the session's image slot and removes the token whether the call
                    // succeeded, failed or was cancelled.
                    PlatformNameCache.EndImageJob(sessionId, jobToken);
                    CancelBackgroundJobToken(jobToken, "Background wrapper completed");
                    CalmemexLogger.Append($"[BackgroundImageJob] Task finalized for session {sessionId} with token {jobToken}.");
                }
            }, jobCts.Token);
            return true;
        }

        /// <summary>
        /// Trims the input and compares it ignoring case, so "  our ai suggests the best content
        /// for you  " returns true. Null or blank input returns false.
        /// </summary>
        private static bool IsAiContentStep(string? stepName)
        {
            if (string.IsNullOrWhiteSpace(stepName))
            {
                return false;
            }

            var normalized = stepName.Trim();
            if (normalized.Equals(AiContentStepName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Also accept the step name without its trailing period
            if (AiContentStepName.EndsWith("."))
            {
                var withoutPeriod = AiContentStepName.TrimEnd('.');
                if (normalized.Equals(withoutPeriod, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns answers from six form steps into one line of "Label: value. " pieces in a fixed
        /// order, skipping blanks. For example, organization "O" and industry "I" give
        /// "Organization: O. Industry: I.". A null or empty dictionary, or no usable answers, gives
        /// an empty string.
        /// </summary>
        private string BuildUserImageContext(Dictionary<string, DynamicStepModel> formDataDict)
        {
            if (formDataDict == null || formDataDict.Count == 0)
            {
                return string.Empty;
            }

            var context = new StringBuilder();

            var organizationData = GetFormDataByStepId(formDataDict, "stp_organizationdetails");
            var industryData = GetFormDataByStepId(formDataDict, "stp_industrydetails");
            var useCaseData = GetFormDataByStepId(formDataDict, "stp_usecasesdetails");
            var featureData = GetFormDataByStepId(formDataDict, "stp_addfeaturedetails");
            var solutionData = GetFormDataByStepId(formDataDict, "stp_solutionwouldexploredetails");
            var audienceData = GetFormDataByStepId(formDataDict, "stp_expectedusercountdetails");

            // Field names are matched exactly and with case, so a differently cased name yields
            // null and that part is left out.
            var organizationName = organizationData?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value;
            var industryName = industryData?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value;
            var organizationWebsite = organizationData?.Fields?.FirstOrDefault(f => f.Name == "Organizationwebsiteurl")?.Value;

            // Each helper is called only when its step exists; otherwise an empty value is used
            // and skipped below.
            var useCases = useCaseData != null ? GetUseCasesFromFormData(useCaseData) : string.Empty;
            var features = featureData != null ? GetSelectedFeaturesFromFormData(featureData) : new List<string>();
            // Here, unlike the other fields, the name match ignores case, and "== true" also
            // treats a null Name as no match.
            var preferredSolution = solutionData?.Fields?.FirstOrDefault(f => f.Name?.Equals("selectedproduct", StringComparison.OrdinalIgnoreCase) == true)?.Value;
            var expectedUsers = audienceData?.Fields?.FirstOrDefault(f => f.Name == "ExpectedUserCount")?.Value;

            if (!string.IsNullOrWhiteSpace(organizationName))
            {
                context.Append($"Organization: {organizationName}. ");
            }

            if (!string.IsNullOrWhiteSpace(industryName))
            {
                context.Append($"Industry: {industryName}. ");
            }

            if (!string.IsNullOrWhiteSpace(organizationWebsite))
            {
                context.Append($"Website: {organizationWebsite}. ");
            }

            if (!string.IsNullOrWhiteSpace(preferredSolution))
            {
                context.Append($"Preferred solution: {preferredSolution}. ");
            }

            if (!string.IsNullOrWhiteSpace(useCases))
            {
                context.Append($"Primary use cases: {useCases}. ");
            }

            if (features != null && features.Count > 0)
            {
                // Lists at most six features. With eight selected, only the first six appear,
                // joined by ", ".
                context.Append($"Key features: {string.Join(", ", features.Take(6))}. ");
            }

            if (!string.IsNullOrWhiteSpace(expectedUsers))
            {
                context.Append($"Expected users: {expectedUsers}. ");
            }

            // Trim removes the trailing space left by the last "Label: value. " piece.
            return context.ToString().Trim();
        }

        /// <summary>
        /// Puts the optional organization context first and a blank line after it, then the fixed
        /// banner instructions, then an optional variation note after another blank line. The
        /// instruction text and headline lines never change, so only the context and the note make
        /// one prompt differ from another.
        /// </summary>
        private string BuildBannerPrompt(string? dynamicContext, string? variationNote = null)
        {
            var promptBuilder = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(dynamicContext))
            {
                promptBuilder.AppendLine("Context about the organization and audience:");
                promptBuilder.AppendLine(dynamicContext);
                promptBuilder.AppendLine();
            }

            promptBuilder.AppendLine("Realistic, high-quality website banner for the organization and industry named above.");
            promptBuilder.AppendLine("- Left corner: realistic 3D imagery of the equipment, tools or products of that industry with detailed textures, subtle reflections, and dynamic detail, positioned closer to the text area.");
            promptBuilder.AppendLine("- Right corner: realistic imagery of that industry's workplace or operation under dramatic lighting, detailed and authentic, positioned closer to the text area.");
            promptBuilder.AppendLine("- Background: smooth multi-layer gradient shifting from deep charcoal (#0D0D0D) through steel grey (#1C1C1E) to a subtle white-glow accent; include soft radial glows, ambient light streaks, and curved abstract shapes. The background must remain balanced and not overpower the text.");
            promptBuilder.AppendLine("- Text area: Place title text within the center zone, ensuring the text is closely framed by the graphics.");
            promptBuilder.AppendLine("  - Line 1 text: \"Engineering the future of our industry\"");
            promptBuilder.AppendLine("  - Line 2 text: \"Driven by precision\"");
            promptBuilder.AppendLine("- Text must be pure white (#FFFFFF) with a very soft glow, ensuring readability and contrast.");
            promptBuilder.AppendLine("- Ensure graphics do not overlap the text but are positioned so the overall design feels cohesive and integrated.");
            promptBuilder.AppendLine("- Focus on a premium, modern industrial look that emphasizes both realism and clarity.");

            if (!string.IsNullOrWhiteSpace(variationNote))
            {
                promptBuilder.AppendLine();
                promptBuilder.AppendLine(variationNote);
            }

            return promptBuilder.ToString();
        }

        /// <summary>
        /// Three cases. A blank context returns description exactly as given, including null. A
        /// blank description returns the context alone. Otherwise both are joined, so "Blue banner"
        /// and "Industry: I." give "Blue banner Context: Industry: I.".
        /// </summary>
        private static string EnrichDescriptionWithContext(string? description, string? context)
        {
            if (string.IsNullOrWhiteSpace(context))
            {
                return description!;
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                return context;
            }

            return $"{description} Context: {context}";
        }
        /// <summary>
        /// Rebuilds a response from the two JSON strings cached in session. A string that fails to
        /// parse is logged and treated as absent. success is always true and cached is always set,
        /// whatever was found.
        /// </summary>
        private JsonResult BuildCachedContentResponse(string statusMessage)
        {
            Dictionary<string, List<string>>? contentRecommendations = null;
            Dictionary<string, List<object>>? structuredContentData = null;

            var cachedRecommendationsJson = HttpContext.Session.GetString("ContentRecommendations");
            if (!string.IsNullOrWhiteSpace(cachedRecommendationsJson))
            {
                try
                {
                    contentRecommendations = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(cachedRecommendationsJson);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GenerateImagesAndStoreData] WARNING: Failed to deserialize cached content recommendations: {ex.Message}");
                }
            }

            var cachedStructuredJson = HttpContext.Session.GetString("StructuredContentData");
            if (!string.IsNullOrWhiteSpace(cachedStructuredJson))
            {
                try
                {
                    structuredContentData = JsonSerializer.Deserialize<Dictionary<string, List<object>>>(cachedStructuredJson);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GenerateImagesAndStoreData] WARNING: Failed to deserialize cached structured data: {ex.Message}");
                }
            }

            // If either value parsed, both keys are returned, with a missing one replaced by an
            // empty dictionary so clients always get both properties.
            if (contentRecommendations != null || structuredContentData != null)
            {
                return Json(new
                {
                    success = true,
                    message = statusMessage,
                    structuredData = structuredContentData ?? new Dictionary<string, List<object>>(),
                    processedRecommendations = contentRecommendations ?? new Dictionary<string, List<string>>(),
                    cached = true
                });
            }

            // When nothing is cached, structuredData and processedRecommendations are left out
            // entirely, so callers must handle their absence.
            return Json(new
            {
                success = true,
                message = statusMessage,
                cached = true
            });
        }
    }
}
