/*
 * Backs a multi-step subdomain setup form. Posted step answers are saved as rows through
 * [API].[AddModifyDomainStep], and the completion page reads the session's rows back to show setup
 * steps and answers. Domain values and banner URLs are rewritten toward the current environment's
 * suffix and host. Course recommendations are read from a per-session cache or from the session,
 * and are turned into " ~ "-separated lines for pages and notices. Two static dictionaries,
 * content names per session and generated thumbnails per key, are shared by every request and
 * background job in the process.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Utilities;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Static, so one instance serves every request and background job in the process; entries
        /// are keyed by session id and nothing here removes them.
        /// </summary>
        private static readonly SessionFormDataManager _SessionFormDataManager = new();
        /// <summary>
        /// Keys are "contentType|topic|name", compared case-insensitively. A key is filled only
        /// when generation returns at least one usable URL, so a failed or empty generation is
        /// tried again on a later call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<string>> _fixedThumbnailCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Read on each access; a missing connection string yields an empty string rather than
        /// null.
        /// </summary>
        private string _sqlConn => _configuration.GetConnectionString("DefaultConnection") ?? string.Empty;

        /// <summary>
        /// Carries the trimmed environment base URL and its host, and is passed by reference to
        /// RewriteBannerUrl.
        /// </summary>
        private struct EnvironmentUrlParts
        {
            public string? environmentBaseUrl;
            public string? environmentHost;
        }

        /// <summary>
        /// Topic, name and description that seed thumbnail generation and form its cache key.
        /// </summary>
        private sealed record PlaceholderInfo(string Topic, string Name, string Description);

        /// <summary>Per-session content names picked on the form, readable from background jobs.</summary>
        private sealed class SessionFormDataManager
        {
            /// <summary>
            /// Session ids are compared case-insensitively.
            /// </summary>
            private readonly ConcurrentDictionary<string, List<string>> _contentNames = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Stores the list reference as given; a second call for the same session replaces the
            /// earlier list.
            /// </summary>
            public void SetContentNames(string sessionId, List<string> names) => _contentNames[sessionId] = names;
            /// <summary>
            /// Returns a new list, so callers cannot change the stored one; null when the session
            /// has no entry.
            /// </summary>
            public List<string>? GetContentNames(string sessionId) => _contentNames.TryGetValue(sessionId, out var names) ? new List<string>(names) : null;
        }

        /// <summary>
        /// Each blank argument falls back. The session id comes from the session's "SessionID". The
        /// email comes from the notification info and then from the session. The name comes from
        /// the notification info's full name.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Complete(string? userName, string? userEmail, string? sessionId)
        {
            var info = GetUserAndOrganizationInfoForNotification();
            sessionId = string.IsNullOrWhiteSpace(sessionId) ? HttpContext.Session.GetString("SessionID") : sessionId;
            userEmail = string.IsNullOrWhiteSpace(userEmail) ? (string.IsNullOrWhiteSpace(info.userEmail) ? ResolveUserEmailFromSession("complete") : info.userEmail) : userEmail;
            var details = await RetrieveDatabaseDataAsync(userEmail, sessionId);
            // Rows with Sequence 1 through 8 are the setup steps and become the page model. Every
            // other row except the SubmComplete completion row is shown as an answer; rows saved
            // by HandleDynamicSessionStorage use 100 and up, so they land here.
            var setupSteps = details.Where(d => d.Sequence >= 1 && d.Sequence <= 8).ToList();
            // Rewrites the setup rows in place before they reach the view, so both the model and
            // the Except below see the normalized objects.
            NormalizeDomainStepDetailsForCompletePage(setupSteps);
            ViewBag.Answers = details.Except(setupSteps).Where(d => d.LabelName != "SubmComplete").ToList();
            ViewBag.UserName = string.IsNullOrWhiteSpace(userName) ? info.userFullName : userName;
            ViewBag.UserEmail = userEmail;
            ViewBag.SessionId = sessionId;
            return View("Complete", setupSteps);
        }

        /// <summary>Stores the completion row (Sequence 16, SubmComplete) that CheckIfUserAlreadyRegistered looks for.</summary>
        private async Task MarkFormCompletedAsync(string userEmail, string? sessionId)
        {
            // No row is written without an email; a null session id is passed through unchanged.
            if (string.IsNullOrWhiteSpace(userEmail))
                return;
            // Sequence 16 with label SubmComplete and value "1" is the completion marker; Complete
            // filters it out by label.
            await new StoredProcedureExecutor(_context).ExecuteNonQueryAsync("[API].[AddModifyDomainStep]",
                new SqlParameter("@UserEmailID", userEmail), new SqlParameter("@StepName", "SubmComplete"),
                new SqlParameter("@Sequence", 16), new SqlParameter("@LabelName", "SubmComplete"),
                new SqlParameter("@LabelValues", "1"), new SqlParameter("@UserSessionID", sessionId));
        }

        private void LoadSteps()
        {
            // Blocks the calling thread until the form service returns, then replaces _steps.
            _steps = _formService.GetAllStepsAsync().GetAwaiter().GetResult();
        }

        private string GetFormStepsFileName()
        {
            // The form service decides which step definition file applies; compliance mode picks
            // the compliance variant.
            return _formService.IsComplianceMode() ? "formsteps_compliance.json" : "formsteps.json";
        }

        private string ResolvePreferredDomainSuffix()
        {
            // The DomainSuffix setting is trimmed and given a leading dot when it lacks one. A
            // blank setting returns null despite the non-nullable return type.
            var configured = _configuration["DomainSuffix"];
            if (string.IsNullOrWhiteSpace(configured))
                return null!;
            configured = configured.Trim();
            return configured.StartsWith('.') ? configured : "." + configured;
        }

        private string NormalizeDevDomainValue(string raw)
        {
            var value = (raw ?? string.Empty).Trim().TrimEnd('/');
            var suffix = _preferredDomainSuffix;
            // Without a preferred suffix, the value is returned trimmed but otherwise unchanged.
            if (string.IsNullOrWhiteSpace(suffix))
                return value;
            // Index just past "://", or 0 when there is no scheme. The "host" is everything after
            // it, so a value with a path after the domain ends with the path and matches no
            // suffix.
            var hostStart = value.IndexOf("://", StringComparison.Ordinal) is var i && i >= 0 ? i + 3 : 0;
            var host = value[hostStart..];
            foreach (var known in KnownPublicDomainSuffixes)
            {
                if (!known.Equals(suffix, StringComparison.OrdinalIgnoreCase) && host.EndsWith(known, StringComparison.OrdinalIgnoreCase))
                    return value[..hostStart] + host[..^known.Length] + suffix;
            }
            return value;
        }

        /// <summary>Rewrites this session's domain rows that still carry another environment's suffix.</summary>
        private async Task NormalizeDomainRecordsAsync(string userEmail, string sessionId)
        {
            // Both the email and the session are needed to read and rewrite the rows.
            if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(sessionId))
                return;
            var rows = await RetrieveDatabaseDataAsync(userEmail, sessionId);
            var executor = new StoredProcedureExecutor(_context);
            // Only DomainName and DomainUrl rows that have a value are considered. A row whose
            // normalized value equals the stored one causes no write.
            foreach (var row in rows.Where(r => (r.LabelName == "DomainName" || r.LabelName == "DomainUrl") && !string.IsNullOrWhiteSpace(r.LabelValues)))
            {
                var normalized = NormalizeDevDomainValue(row.LabelValues!);
                if (normalized == row.LabelValues)
                    continue;
                // Re-sends the row's own step name, sequence and label with the new value, one
                // call per changed row.
                await executor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]",
                    new SqlParameter("@UserEmailID", userEmail), new SqlParameter("@StepName", row.StepName ?? string.Empty),
                    new SqlParameter("@Sequence", row.Sequence), new SqlParameter("@LabelName", row.LabelName),
                    new SqlParameter("@LabelValues", normalized), new SqlParameter("@UserSessionID", sessionId));
            }
        }

        /// <summary>
        /// The PublicBaseUrl setting wins unless forceLocal is set. Next comes a base URL cached in
        /// the session, then one resolved from the current request, which is cached for later
        /// calls. With forceLocal, both the setting and the cached value are skipped, but the newly
        /// resolved value still overwrites the cache. Returns empty when nothing resolves,
        /// including when there is no HttpContext.
        /// </summary>
        private string GetEnvironmentSpecificBaseUrl(bool forceLocal = false)
        {
            var configured = _configuration["PublicBaseUrl"];
            if (!forceLocal && !string.IsNullOrWhiteSpace(configured))
                return configured.Trim().TrimEnd('/');
            var session = HttpContext?.Session;
            var resolved = forceLocal ? null : session?.GetString(SessionConstants.ResolvedPublicBaseUrl);
            if (string.IsNullOrWhiteSpace(resolved) && HttpContext != null)
            {
                resolved = ResolveBackgroundJobBaseUrl(Request);
                if (!string.IsNullOrWhiteSpace(resolved))
                    session?.SetString(SessionConstants.ResolvedPublicBaseUrl, resolved);
            }
            return resolved ?? string.Empty;
        }

        private static string? ExtractHostFromUrl(string url)
        {
            // Null for relative or malformed input; null url is treated as empty.
            return Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out var uri) ? uri.Host : null;
        }

        private static bool ShouldRewriteHost(string? host, string? environmentHost)
        {
            // No rewrite when either host is unknown or both hosts already match.
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(environmentHost) ||
                host.Equals(environmentHost, StringComparison.OrdinalIgnoreCase))
                return false;
            // Only local-looking hosts are rewritten: localhost, an IP literal, or a host ending
            // in a known public suffix. Any other host is left alone.
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   System.Net.IPAddress.TryParse(host, out _) ||
                   KnownPublicDomainSuffixes.Any(s => host.EndsWith(s, StringComparison.OrdinalIgnoreCase));
        }

        private string NormalizeBannerImageUrl(string? url, string? environmentBaseUrl)
        {
            // A null or relative environment base leaves environmentHost null.
            var components = new EnvironmentUrlParts { environmentBaseUrl = environmentBaseUrl?.TrimEnd('/'), environmentHost = ExtractHostFromUrl(environmentBaseUrl ?? "") };
            return RewriteBannerUrl(url, ref components);
        }

        private static string Slugify(string? value)
        {
            // Lowercases the text, collapses each run of characters other than a-z and 0-9 into
            // one hyphen, and trims hyphens at the ends. "Learning Path!" becomes "learning-path".
            // Input with no letters or digits becomes "item".
            var slug = Regex.Replace((value ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            return string.IsNullOrEmpty(slug) ? "item" : slug;
        }

        private string BuildFallbackContentUrl(string contentType, string? nameOrSlug)
        {
            // Content:FallbackBaseUrl, or a built-in default, without a trailing slash. For type
            // "LP" and name "My Course", the result is "{base}/lp/my-course".
            var baseUrl = (_configuration["Content:FallbackBaseUrl"] ?? "https://learn.learnhub.example").TrimEnd('/');
            return $"{baseUrl}/{Slugify(contentType)}/{Slugify(nameOrSlug)}";
        }

        private static bool IsGenericElearnName(string? name)
        {
            // Blank names count as generic, as do placeholders like "Elearn Experience 3" in any
            // letter case.
            return string.IsNullOrWhiteSpace(name) || Regex.IsMatch(name.Trim(), @"^Elearn Experience \d+$", RegexOptions.IgnoreCase);
        }

        /// <summary>Name of the course recommended for slot N in this session, or null.</summary>
        private Task<string?> GenerateElearnObjectNameAsync(int slotIndex)
        {
            // The shared cache under the cache session id is tried first, then session data. Each
            // Course entry is a " ~ "-separated line whose second part is the name.
            var sessionId = HttpContext?.Session != null ? GetCacheSessionId() : null;
            var recommendations = (sessionId != null ? PlatformNameCache.GetContentRecommendations(sessionId) : null)
                                  ?? (HttpContext?.Session != null ? TryGetContentRecommendationsFromSession() : null);
            var courses = recommendations?.FirstOrDefault(kv => kv.Key.Equals("Course", StringComparison.OrdinalIgnoreCase)).Value;
            // Blank and placeholder names are dropped and duplicates removed case-insensitively
            // before indexing. Slot 0 is therefore the first real distinct course name, and a slot
            // outside the list gives null.
            var names = (courses ?? new List<string>())
                .Select(c => c.Split(" ~ ").ElementAtOrDefault(1)?.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n) && !IsGenericElearnName(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Finishes synchronously; the Task only fits async callers.
            return Task.FromResult(slotIndex >= 0 && slotIndex < names.Count ? names[slotIndex] : null);
        }

        private static string NormalizeProviderCore(string? provider)
        {
            // Keeps the first word of the trimmed provider, so "Provider Name" becomes "Provider";
            // blank input becomes "MOOC".
            var core = (provider ?? string.Empty).Trim();
            var space = core.IndexOf(' ');
            if (space > 0)
                core = core[..space];
            return string.IsNullOrEmpty(core) ? "MOOC" : core;
        }

        private static bool IsDuplicateName(string name, List<string> existing)
        {
            // A name is a duplicate when a non-blank entry equals it case-insensitively after
            // trimming, or has the same normalized key either whole or up to its first dot.
            var key = NormalizeNameForUniqueness(name);
            return existing.Any(e => !string.IsNullOrWhiteSpace(e) &&
                (e.Trim().Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                 NormalizeNameForUniqueness(e) == key ||
                 NormalizeNameForUniqueness(e.Trim().Split('.')[0]) == key));
        }

        private static string MoocCourseLine(MOOCCourseRecommendation c, string providerCore)
        {
            // Blank course fields fall back to values built from the provider core.
            var topic = string.IsNullOrWhiteSpace(c.TopicName) ? providerCore : c.TopicName;
            var name = string.IsNullOrWhiteSpace(c.CourseName) ? providerCore + " Course" : c.CourseName;
            var category = string.IsNullOrWhiteSpace(c.CourseCategory) ? "MOOC Course" : c.CourseCategory;
            var description = string.IsNullOrWhiteSpace(c.CourseDescription) ? "Featured course from " + providerCore : c.CourseDescription;
            // The line has seven parts: topic, name, category, an empty fourth part, description,
            // launch URL and provider. The empty part keeps positions fixed, so readers splitting
            // on " ~ " find the name at index 1.
            return $"{topic} ~ {name} ~ {category} ~  ~ {description} ~ {c.LaunchUrl ?? ""} ~ {providerCore}";
        }

        private void CacheMoocRecommendations(string sessionId, string provider, List<MOOCCourseRecommendation> courses)
        {
            // Does nothing without a session, a provider or a course list.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(provider) || courses == null)
                return;
            // Read-modify-write of the session's provider map: the trimmed provider's list is
            // replaced and the whole map stored back.
            var all = PlatformNameCache.GetMOOCRecommendations(sessionId) ?? new Dictionary<string, List<MOOCCourseRecommendation>>(StringComparer.OrdinalIgnoreCase);
            all[provider.Trim()] = courses;
            PlatformNameCache.StoreMOOCRecommendations(sessionId, all);
        }

        /// <summary>Adds the session's cached MOOC courses to the Course list as 7-part lines.</summary>
        private void InjectMoocCoursesIntoContentRecommendations(Dictionary<string, List<string>> recommendations, string sessionId, bool allowFallback = false, bool forcePrimaryProvider = false)
        {
            if (recommendations == null)
                return;
            // Cached courses come first. When the cache is empty and allowFallback is set, the
            // session JSON "MOOCCourseRecommendations" is used under the session's selected
            // provider, or "MOOC".
            var byProvider = string.IsNullOrWhiteSpace(sessionId) ? null : PlatformNameCache.GetMOOCRecommendations(sessionId);
            var session = HttpContext?.Session;
            var sessionProvider = session?.GetString("SelectedMOOCProvider");
            if ((byProvider == null || byProvider.Count == 0) && allowFallback && session != null)
            {
                var json = session.GetString("MOOCCourseRecommendations");
                var list = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<List<MOOCCourseRecommendation>>(json);
                if (list != null && list.Count > 0)
                    byProvider = new Dictionary<string, List<MOOCCourseRecommendation>> { [sessionProvider ?? "MOOC"] = list };
            }
            if (byProvider == null || byProvider.Count == 0)
                return;
            var providers = byProvider.Keys.ToList();
            if (forcePrimaryProvider)
            {
                // Keeps only the provider matching the session's selected one, or the first key
                // when none matches.
                var primary = providers.FirstOrDefault(p => p.Equals(sessionProvider, StringComparison.OrdinalIgnoreCase)) ?? providers[0];
                providers = new List<string> { primary };
            }
            if (!recommendations.TryGetValue("Course", out var courses) || courses == null)
                recommendations["Course"] = courses = new List<string>();
            // Seeded with the names already listed. Add returns false for a name already seen, so
            // each course name enters at most once across providers, case-insensitively. Blank
            // names all map to "", so at most one nameless course is added.
            var existingNames = new HashSet<string>(courses.Select(c => c.Split(" ~ ").ElementAtOrDefault(1)?.Trim() ?? ""), StringComparer.OrdinalIgnoreCase);
            foreach (var provider in providers)
            {
                var core = NormalizeProviderCore(provider);
                foreach (var course in byProvider[provider] ?? new List<MOOCCourseRecommendation>())
                {
                    if (course != null && existingNames.Add(course.CourseName?.Trim() ?? ""))
                        courses.Add(MoocCourseLine(course, core));
                }
            }
        }

        /// <summary>
        /// Reads the shared cache under this request's cache session id.
        /// </summary>
        private Dictionary<string, List<string>>? GetMoocGeneratedDataForNotification() => MoocNotificationData(PlatformNameCache.GetMOOCRecommendations(GetCacheSessionId()));

        /// <summary>The courses as notice lines under "MOOC: provider"; null when no provider has any.</summary>
        internal static Dictionary<string, List<string>>? MoocNotificationData(Dictionary<string, List<MOOCCourseRecommendation>>? byProvider)
        {
            if (byProvider == null || byProvider.Count == 0)
                return null;
            var data = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Providers with null or empty lists are skipped. Provider "Learn Co" with two courses
            // gives key "MOOC: Learn Co" and two lines ending " ~ Learn".
            foreach (var kvp in byProvider.Where(k => k.Value != null && k.Value.Count > 0))
            {
                var displayName = string.IsNullOrWhiteSpace(kvp.Key) ? "MOOC Provider" : kvp.Key.Trim();
                data["MOOC: " + displayName] = kvp.Value.Where(c => c != null).Select(c => MoocCourseLine(c, NormalizeProviderCore(kvp.Key))).ToList();
            }
            // Null rather than an empty dictionary when every provider was skipped.
            return data.Count > 0 ? data : null;
        }

        private PlaceholderInfo GetPlaceholderInfo(string contentType)
        {
            // Form answers come from the session's "MultiStepForm_UserData": the organization from
            // the organization step and the industry from the industry step.
            var formData = ConvertArrayToDictionary(HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData"));
            var organization = GetFormDataByStepId(formData, "stp_organizationdetails")?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value;
            var industry = GetFormDataByStepId(formData, "stp_industrydetails")?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value;
            // "LP" and "Library" get display labels; any other type is used as given. With a blank
            // industry, organization "Org" and type "LP", the topic is "Professional Development"
            // and the name is "Org Learning Path".
            var label = contentType switch { "LP" => "Learning Path", "Library" => "Resource Library", _ => contentType };
            var topic = string.IsNullOrWhiteSpace(industry) ? "Professional Development" : industry;
            var name = string.IsNullOrWhiteSpace(organization) ? $"{label} Collection" : $"{organization} {label}";
            return new PlaceholderInfo(topic, name, $"{label} thumbnail for {topic} learners");
        }

        /// <summary>Five thumbnails per content type and topic, generated once and then reused.</summary>
        private async Task<List<string>> GetOrGenerateFixedThumbnailsAsync(PlaceholderInfo info, string contentType)
        {
            var key = $"{contentType}|{info.Topic}|{info.Name}";
            // Returns a copy of the cached list, so callers cannot change the cached entry.
            if (_fixedThumbnailCache.TryGetValue(key, out var cached))
                return new List<string>(cached);
            // Resolved optionally; without the service the result is an empty list and nothing is
            // cached.
            var replicate = HttpContext.RequestServices.GetService<IReplicateImageService>();
            if (replicate == null)
                return new List<string>();
            try
            {
                // Only URLs that pass IsUsableImageUrl are kept and cached.
                var thumbs = (await replicate.GenerateFiveThumbnailsAsync(info.Topic, info.Name, info.Description))
                    .Where(IsUsableImageUrl).ToList();
                if (thumbs.Count > 0)
                    _fixedThumbnailCache[key] = thumbs;
                return thumbs;
            }
            catch (Exception ex)
            {
                // Errors go to the console and yield an empty list. Nothing is cached, so the next
                // call tries again.
                Console.WriteLine($"[FixedThumbnails] {contentType}: {ex.Message}");
                return new List<string>();
            }
        }

        private Task<CommunicationMediumRecommendationResponse> GetCommunicationMediumRecommendation(CommunicationMediumRecommendationRequest request)
        {
            // Resolves the service on each call; GetRequiredService throws when it is not
            // registered.
            return HttpContext.RequestServices.GetRequiredService<IAIRecommendationService>().GetCommunicationMediumRecommendationAsync(request);
        }

        private static string NormalizeHexColor(string color) => BrandingService.NormalizeHexColor(color);

        private static List<string> ExtractColorsFromCSS(string css)
        {
            // Matches BrandingService.HexColor in the CSS and normalizes each match. Values that
            // normalize to empty are dropped, and duplicates are removed case-insensitively in
            // first-seen order.
            return BrandingService.HexColor.Matches(css ?? string.Empty).Select(m => NormalizeHexColor(m.Value))
                .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<string> BuildPaletteFromColors(List<string> colors)
        {
            // The first three distinct normalized colors, in input order.
            return (colors ?? new List<string>()).Select(NormalizeHexColor).Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
        }

        private async Task SaveSessionActivityAsync(string activityType, string activityName, string sessionId)
        {
            // The whole "UserActivity" list is read, extended with one UTC-stamped entry and
            // written back, so it grows by one with each call.
            var activities = HttpContext.Session.GetObjectFromJson<List<Dictionary<string, string>>>("UserActivity") ?? new List<Dictionary<string, string>>();
            activities.Add(new Dictionary<string, string>
            {
                ["Type"] = activityType, ["Name"] = activityName, ["SessionId"] = sessionId ?? string.Empty,
                ["Utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            });
            HttpContext.Session.SetObjectAsJson("UserActivity", activities);
            CalmemexLogger.Append($"[Activity] {activityType}/{activityName} session {sessionId}");
            // No asynchronous work is done; the Task only fits async callers.
            await Task.CompletedTask;
        }

        /// <summary>Stores each answer of the posted step as a step row and keeps per-step session keys.</summary>
        private async Task HandleDynamicSessionStorage(DynamicStepModel model)
        {
            // Skips the OTP step and models without fields or a step id.
            if (model?.Fields == null || string.IsNullOrEmpty(model.StepId) || model.StepId == "stp_otpdetails")
                return;
            // "SessionID" from the session, else the cache session id.
            var sessionId = HttpContext.Session.GetString("SessionID") ?? GetCacheSessionId();
            // The content library choice goes to the session and the static manager before the
            // email check, so it is kept even when no rows are saved.
            if (model.StepId == "stp_contentlibrarydetails")
            {
                var library = model.Fields.FirstOrDefault(f => f.Name == "selectedcontentlibrary");
                // A single Value wins over the joined ValueList.
                var choice = library?.Value ?? string.Join(",", library?.ValueList ?? new List<string>());
                HttpContext.Session.SetString(SelectedContentLibrarySessionKey, choice);
                // Without a ValueList, the choice is split on commas, entries trimmed and empties
                // dropped.
                _SessionFormDataManager.SetContentNames(sessionId, library?.ValueList ?? choice.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());
            }
            var userEmail = HttpContext.Session.GetString("UserEmail") ?? model.EmailID;
            if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(sessionId))
                return;
            var rows = new List<(string Label, string? Value)>();
            foreach (var field in model.Fields.Where(f => f != null && !string.IsNullOrEmpty(f.Name)))
            {
                // Team members expand to four rows each, numbered from 1; two members give
                // TeamMember_1_FirstName through TeamMember_2_Mobile. The field's own value is not
                // stored.
                if (field.TeamMembers != null)
                {
                    for (var i = 0; i < field.TeamMembers.Count; i++)
                    {
                        var member = field.TeamMembers[i];
                        rows.Add(($"TeamMember_{i + 1}_FirstName", member.FirstName));
                        rows.Add(($"TeamMember_{i + 1}_LastName", member.LastName));
                        rows.Add(($"TeamMember_{i + 1}_Email", member.Email));
                        rows.Add(($"TeamMember_{i + 1}_Mobile", member.Mobile));
                    }
                    continue;
                }
                // Multi-value fields are joined with commas. Domain, sender and support emails
                // carried on a field add their own rows when set.
                var value = field.ValueList != null && field.ValueList.Count > 0 ? string.Join(",", field.ValueList) : field.Value;
                rows.Add((field.Name!, value));
                if (!string.IsNullOrWhiteSpace(field.DomainName)) rows.Add(("DomainName", field.DomainName));
                if (!string.IsNullOrWhiteSpace(field.SenderEmail)) rows.Add(("SenderEmail", field.SenderEmail));
                if (!string.IsNullOrWhiteSpace(field.SupportEmail)) rows.Add(("SupportEmail", field.SupportEmail));
            }
            // The sequence is 100 plus the step's index, or 100 when the step is unmapped; index 3
            // gives 103. These rows stay out of the 1 to 8 setup range and off the completion
            // row's 16.
            var sequence = 100 + (GetStepIdToIndexMapping().TryGetValue(model.StepId, out var index) ? index : 0);
            var executor = new StoredProcedureExecutor(_context);
            // Rows with a null value are skipped. Each row is one stored procedure call, run in
            // order, under the step title or else its id.
            foreach (var (label, value) in rows.Where(r => r.Value != null))
            {
                await executor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]",
                    new SqlParameter("@UserEmailID", userEmail), new SqlParameter("@StepName", model.Title ?? model.StepId),
                    new SqlParameter("@Sequence", sequence), new SqlParameter("@LabelName", label),
                    new SqlParameter("@LabelValues", value), new SqlParameter("@UserSessionID", sessionId));
            }
        }

        /// <summary>Per-step work when a step is shown.</summary>
        private async Task HandleStepSpecificLogicAsync(DynamicStepModel step, string id, Dictionary<string, DynamicStepModel> formData)
        {
            // Steps not listed here need no extra work when shown.
            switch (step?.StepId)
            {
                case "stp_aisuggestproductdetails":
                    await HandleStep8Async(formData);
                    break;
                case "stp_solutionwouldexploredetails":
                    await HandleStep9Async(step);
                    break;
                case "stp_nameforyourplatformdetails":
                    // A running background job's names are waited for (up to 20 s) before generating them here.
                    for (var i = 0; i < 100 && PlatformNameCache.IsPlatformNameJobActive(GetCacheSessionId()); i++)
                        await Task.Delay(200, HttpContext.RequestAborted);
                    // Runs after the wait. Names are generated from the form data only if the
                    // session still holds no "PlatformNames". A client disconnect cancels the
                    // delay with OperationCanceledException.
                    await HandlePlatformNameTransition();
                    if (string.IsNullOrEmpty(HttpContext.Session.GetString("PlatformNames")))
                        await AutoGeneratePlatformNamesFromFormData(GetFormDataAsArray(formData));
                    break;
                case "stp_logoforyourplatformdetails":
                    // The organization website URL comes from the organization step, or an empty
                    // string when absent.
                    var logoField = step.Fields?.FirstOrDefault(f => f.Type == "browse");
                    var orgUrl = GetFormDataByStepId(formData, "stp_organizationdetails")?.Fields?.FirstOrDefault(f => f.Name == "Organizationwebsiteurl")?.Value;
                    // A logo is fetched only when the browse field is empty and the session flag
                    // SkipAILogoFetch is not "true".
                    if (logoField != null && string.IsNullOrWhiteSpace(logoField.Value) && HttpContext.Session.GetString("SkipAILogoFetch") != "true")
                        await ApplyBrandingToFieldAsync(logoField, orgUrl ?? string.Empty, HttpContext.RequestAborted, "Logo step shown");
                    break;
                case "stp_colorforyourplatformdetails":
                    await HandleStep13ColorBrandingAsync(formData, step);
                    break;
                case "stp_communicationmediumintegration":
                    await HandleCommunicationMediumTransition(step);
                    break;
            }
        }

        /// <summary>A step never answered in this session takes the latest stored answer of each empty field.</summary>
        private async Task ApplyDatabaseValuesForEmptyStepsAsync(DynamicStepModel step, Dictionary<string, DynamicStepModel> formData, List<DomainStepDetail> domainStepDetails)
        {
            // Applies only when this session has no saved data for the step; fields that already
            // have a value keep it.
            if (step?.Fields == null || domainStepDetails == null || domainStepDetails.Count == 0 || GetFormDataByStepId(formData, step.StepId) != null)
                return;
            foreach (var field in step.Fields.Where(f => f != null && !string.IsNullOrEmpty(f.Name) && string.IsNullOrEmpty(f.Value)))
            {
                // The most recent row wins, by UpdatedDateTime or by CreateDateTime when the row
                // was never updated.
                var latest = domainStepDetails.Where(d => d.LabelName == field.Name && !string.IsNullOrEmpty(d.LabelValues))
                    .OrderByDescending(d => d.UpdatedDateTime ?? d.CreateDateTime).FirstOrDefault();
                if (latest == null)
                    continue;
                field.Value = latest.LabelValues;
                // Checkbox-style fields also get their list by splitting the stored value on
                // commas.
                if (field.Type is "checkbox" or "cardwithcheckbox")
                    field.ValueList = latest.LabelValues!.Split(',').ToList();
            }
            await Task.CompletedTask;
        }

        /// <summary>Background platform-name stage of the staged recommendation workflow.</summary>
        private async Task ExecuteStagedRecommendationGenerationAsync(RecommendationGenerationWorkflowContext context, CancellationToken cancellationToken)
        {
            try
            {
                context.Logger?.LogInformation("[StagedRecommendations] Session {SessionId}: {Count} preselected content names", context.SessionId, context.PreSelectedContentNames?.Count ?? 0);
                // The form data is passed as a new list taken from the context.
                await RunPlatformNameBackgroundJobAsync(context.SessionId, context.InitialFormData.ToList(), context.JobToken, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await context.ErrorLogService.LogErrorAsync("ExecuteStagedRecommendationGeneration", ex, context.SessionId);
                throw;
            }
        }
    }
}
