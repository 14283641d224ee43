/*
 * Generates MOOC course suggestions for a session in the background. It resolves the chosen
 * providers and sends one chat request per provider, using the industry and organization taken
 * from the form data. Each reply becomes course link entries keyed by a per-provider id. Non-empty
 * results are cached for the session, and the pending notification is sent with the per-provider
 * timings even when nothing came back. InitializeAsync only checks that the chat address was
 * configured at start-up.
 */
using System.Text.Json;
using SubdomainPlatform.Controllers.User;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.BackgroundServices
{
    /// <summary>
    /// Background MOOC course fetching: asks the chat service for each selected provider's courses
    /// (with a short outline as content), caches them for the session and sends the AI notice
    /// that waited for them
    /// </summary>
    public struct DynamicFormService
    {
        /// <summary>
        /// Fails fast when the static chat address is blank, since every course request is posted
        /// to it.
        /// </summary>
        public Task InitializeAsync()
        {
            if (string.IsNullOrWhiteSpace(ChatCompletionClient.ChatCompletionsUrl))
                throw new InvalidOperationException("OpenAI:ChatCompletionsUrl is not configured.");
            return Task.CompletedTask;
        }

        public static async Task<CourseFetchResult> FetchCoursesAndContent(Dictionary<string, object> tempData, string sessionId, string? selectedProvidersJson,
            object? coursePreviews, DynamicFormService service, IDomainService domainService, string openAIApiKey, DynamicStepModel[]? formData,
            string baseUri, string cookieHeader, string userEmail, string sessionIdForDb, IServiceScopeFactory scopeFactory,
            IOpenAIFailureNotificationService? notification)
        {
            // A provider list already stored for the session wins over the argument, even when the
            // stored value is null, which then counts as no providers.
            var providersJson = tempData.TryGetValue($"temp_{sessionId}_SelectedMOOCProviders", out var stored) ? stored?.ToString() : selectedProvidersJson;
            // The JSON must be an array of strings; any other JSON throws here.
            var providers = string.IsNullOrWhiteSpace(providersJson) ? new List<string>() : JsonSerializer.Deserialize<List<string>>(providersJson) ?? new List<string>();
            // Blank entries are dropped, the rest are trimmed and duplicates removed ignoring
            // case, keeping the first spelling: ["Alpha ","alpha",""] becomes ["Alpha"]. An empty
            // list falls back to the single provider "MOOC".
            providers = providers.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (providers.Count == 0)
                providers.Add("MOOC");

            // Looks up a field value by step id and field name; a missing step, field or value
            // gives an empty string.
            string Field(string stepId, string name) => formData?.FirstOrDefault(s => s?.StepId == stepId)?.Fields?.FirstOrDefault(f => f.Name == name)?.Value ?? string.Empty;
            // An empty industry is replaced by a default inside the prompt, whereas an empty
            // organization is sent as it is.
            var industry = Field("stp_industrydetails", "Industry");
            var organization = Field("stp_organizationdetails", "Organization");

            var result = new CourseFetchResult();
            var byProvider = new Dictionary<string, List<MOOCCourseRecommendation>>(StringComparer.OrdinalIgnoreCase);
            var courseGenTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Providers are requested one after another, so the total time is the sum of all
            // requests. An exception from any request ends the whole call before anything is
            // cached or notified.
            foreach (var provider in providers)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var courses = await RequestCoursesAsync(openAIApiKey, provider, industry, organization);
                // Keys are "MOOC: " plus the provider, for example "MOOC: Alpha", with the elapsed
                // milliseconds including parsing of the reply.
                courseGenTimes["MOOC: " + provider] = sw.ElapsedMilliseconds;
                byProvider[provider] = courses.Select(c => new MOOCCourseRecommendation
                {
                    CourseName = c.CourseName, CourseDescription = c.CourseDescription, CourseCategory = c.CourseCategory, TopicName = c.TopicName, LaunchUrl = c.LaunchUrl
                }).ToList();
                for (var i = 0; i < courses.Count; i++)
                {
                    var c = courses[i];
                    // The id is the lower-cased provider with spaces turned into hyphens plus a
                    // 1-based index, so the second course of "Open Course" gets "open-course-2".
                    var id = $"{provider.ToLowerInvariant().Replace(' ', '-')}-{i + 1}";
                    // EstimatedHours is kept only when the model sent a string or a number, so 4
                    // and "4" both become "4" and anything else becomes null. The outline is
                    // appended to the description on a new line, and ImageUrl is left unset.
                    result.CourseLinks[id] = new CourseLinkContent
                    {
                        CourseId = id, CourseTitle = c.CourseName, ProviderName = provider, EstimatedHours = c.EstimatedHours.ValueKind is JsonValueKind.String or JsonValueKind.Number ? c.EstimatedHours.ToString() : null,
                        CourseLink = c.LaunchUrl, ImageAlt = c.CourseName,
                        Content = string.IsNullOrWhiteSpace(c.Outline) ? c.CourseDescription : $"{c.CourseDescription}\n{c.Outline}"
                    };
                }
            }
            // Caching is skipped when every provider returned no courses.
            if (byProvider.Values.Any(v => v.Count > 0))
                PlatformNameCache.StoreMOOCRecommendations(sessionId, byProvider);
            SubdomainFormController.SendPendingUnifiedNotification(sessionId, SubdomainFormController.MoocNotificationData(byProvider), courseGenTimes, notification, default);
            return result;
        }

        private static async Task<List<FetchedCourse>> RequestCoursesAsync(string apiKey, string provider, string industry, string organization)
        {
            var system = "You are an expert in MOOC (Massive Open Online Course) platforms and course recommendations. Return ONLY a JSON array of course objects. " +
                         "Each course object must have these exact keys: 'CourseName', 'CourseDescription', 'CourseCategory', 'TopicName', 'LaunchUrl', 'EstimatedHours', 'Outline'. Provide 3-5 course recommendations.";
            var user = $"Content Provider: {provider}\nIndustry: {(string.IsNullOrWhiteSpace(industry) ? "Technology" : industry)}\nOrganization: {organization}";
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // A reply with no content is treated as an empty array; an error status throws from
            // SendAsync instead.
            var message = await ChatCompletionClient.SendAsync(client, apiKey, "gpt-4o", system, user, $"MOOC course request for {provider} failed") ?? "[]";
            // Strips Markdown code fences around the JSON; any other text around the array makes
            // Deserialize throw.
            message = message.Replace("```json", "").Replace("```", "").Trim();
            // Case-insensitive, so keys such as "coursename" still bind.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Courses without a name are dropped, so the indexes in the generated ids count only
            // named courses.
            return (JsonSerializer.Deserialize<List<FetchedCourse>>(message, options) ?? new List<FetchedCourse>())
                .Where(c => !string.IsNullOrWhiteSpace(c.CourseName)).ToList();
        }

        private sealed class FetchedCourse
        {
            public string? CourseName { get; set; }
            public string? CourseDescription { get; set; }
            public string? CourseCategory { get; set; }
            public string? TopicName { get; set; }
            public string? LaunchUrl { get; set; }
            /// <summary>
            /// A JsonElement rather than a number, because the hours may arrive as a number or as a
            /// string. An absent key leaves the default element, whose ValueKind is Undefined.
            /// </summary>
            public JsonElement EstimatedHours { get; set; }
            public string? Outline { get; set; }
        }
    }

    public class CourseFetchResult
    {
        /// <summary>
        /// Keyed by generated course id; assigning an id that is already present replaces the
        /// earlier entry.
        /// </summary>
        public Dictionary<string, CourseLinkContent> CourseLinks { get; } = new();
    }

    public class CourseLinkContent
    {
        public string? CourseId { get; set; }
        public string? CourseTitle { get; set; }
        public string? ProviderName { get; set; }
        public string? EstimatedHours { get; set; }
        public string? CourseLink { get; set; }
        public string? ImageUrl { get; set; }
        public string? ImageAlt { get; set; }
        public string? Content { get; set; }
        /// <summary>
        /// Read-only aliases that expose the same values under the property names CourseDetails
        /// uses.
        /// </summary>
        public string? CourseSource => ProviderName;
        public string? CourseEstimatedHours => EstimatedHours;
        public string? CourseURL => CourseLink;
        public string? ImageURL => ImageUrl;
    }
}
