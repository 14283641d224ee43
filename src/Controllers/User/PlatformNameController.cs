/*
 * Suggests names for a learning platform by sending the caller's organization details to the
 * configured chat-completions endpoint and returning up to five cleaned names plus a recommended
 * one. Both POST actions call GenerateNamesWithOpenAI, which builds the prompt with BuildPrompt,
 * posts it with the configured key, and reads the reply as a JSON array. If that fails it falls
 * back to line-by-line extraction, and then to a fixed list of five names. Both actions answer 200
 * OK whether generation succeeds or fails, so failures show only in the console and the failure
 * notification service.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text;
using System.Text.Json;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Controllers.User
{
    public class PlatformNameController : Controller
    {
        /// <summary>
        /// The client's default headers are reset and rewritten on every generation call, so they
        /// always carry the key read from configuration.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _openAiApiKey;
        private readonly string _openAiApiUrl;
        private readonly IOpenAIFailureNotificationService _openAIFailureNotification;

        public PlatformNameController(HttpClient httpClient, IConfiguration configuration, IOpenAIFailureNotificationService openAIFailureNotification)
        {
            _httpClient = httpClient;
            // Both settings are read once per controller instance. A missing entry leaves the
            // field null.
            _openAiApiKey = configuration["OpenAI:ApiKey"];
            _openAiApiUrl = configuration["OpenAI:ChatCompletionsUrl"];
            _openAIFailureNotification = openAIFailureNotification;
        }

        /// <summary>
        /// Exceptions that escape GenerateNamesWithOpenAI come from network failures, an unreadable
        /// outer response, or a null request reaching BuildPrompt. They are caught and turned into
        /// the default list.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GeneratePlatformNames([FromBody] PlatformNameRequest request)
        {
            try
            {
                var platformNames = await GenerateNamesWithOpenAI(request);

                var response = new PlatformNameResponse
                {
                    PlatformNames = platformNames,
                    RecommendedName = platformNames.Count > 0 ? platformNames[0] : "ThriveLearn"
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error generating platform names: {ex.Message}");
                // The notification task is started but not awaited, so the fallback response is
                // returned without waiting for it.
                _openAIFailureNotification.NotifyOpenAIFailureAsync("PlatformNameController_Generate", ex.Message, ex);
                return Ok(new PlatformNameResponse
                {
                    PlatformNames = GetDefaultNames(),
                    RecommendedName = "ThriveLearn"
                });
            }
        }

        /// <summary>
        /// This differs from GeneratePlatformNames only in its console text and notification label.
        /// A repeat call gives new names because of the 0.8 sampling temperature, not because of
        /// any state kept between calls.
        /// </summary>
        [HttpPost("regenerate")]
        public async Task<IActionResult> RegeneratePlatformNames([FromBody] PlatformNameRequest request)
        {
            try
            {
                var platformNames = await GenerateNamesWithOpenAI(request);

                var response = new PlatformNameResponse
                {
                    PlatformNames = platformNames,
                    RecommendedName = platformNames.Count > 0 ? platformNames[0] : "ThriveLearn"
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error regenerating platform names: {ex.Message}");
                _openAIFailureNotification.NotifyOpenAIFailureAsync("PlatformNameController_Regenerate", ex.Message, ex);
                return Ok(new PlatformNameResponse
                {
                    PlatformNames = GetDefaultNames(),
                    RecommendedName = "ThriveLearn"
                });
            }
        }

        private async Task<List<string>> GenerateNamesWithOpenAI(PlatformNameRequest request)
        {
            var prompt = BuildPrompt(request);

            // System.Text.Json keeps these lowercase property names as written, which gives the
            // chat-completions wire format. max_tokens caps the reply at 200 tokens.
            var openAIRequest = new
            {
                model = "gpt-3.5-turbo",
                messages = new[]
                {
                    new { role = "system", content = "You are an expert in creating platform names for learning management systems. Generate 5 creative, professional, and memorable platform names based on the provided information. Include the organization's name directly in at least 2 of the 5 suggestions when provided (e.g., '<OrgName> Academy', '<OrgName> Hub'). Ensure all 5 names are unique (no duplicates or trivial variants differing only by spacing, hyphens, or punctuation). Return only the names as a JSON array of strings, no explanations." },
                    new { role = "user", content = prompt }
                },
                max_tokens = 200,
                temperature = 0.8
            };

            var json = JsonSerializer.Serialize(openAIRequest);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // Default headers apply to every request this HttpClient sends, so they are cleared
            // before the bearer header is added, to avoid a second Authorization value.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAiApiKey}");

            using var response = await _httpClient.PostAsync(_openAiApiUrl, content);
            var responseContent = await response.Content.ReadAsStringAsync();

            // An error status does not throw. It notifies with the status code and returns the
            // defaults, so the action's catch is not reached.
            if (!response.IsSuccessStatusCode)
            {
                _openAIFailureNotification.NotifyOpenAIFailureAsync("PlatformNameController", responseContent, null, null, response.StatusCode.ToString());
                return GetDefaultNames();
            }

            if (response.IsSuccessStatusCode)
            {
                var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);
                // A missing choice, message or content yields null and falls through to the
                // defaults at the end.
                var generatedText = openAIResponse?.Choices?.FirstOrDefault()?.Message?.Content;

                if (!string.IsNullOrEmpty(generatedText))
                {
                    try
                    {
                        // The model's text must itself be a JSON array of strings. Prose or a
                        // fenced code block throws and goes to the extraction path.
                        var names = JsonSerializer.Deserialize<List<string>>(generatedText);
                        // Whitespace is removed before the case-insensitive dedupe, so spacing
                        // variants collapse but hyphen variants do not. For example, ["Acme
                        // Academy", "acmeacademy", " Learn Hub "] becomes ["AcmeAcademy",
                        // "LearnHub"].
                        var cleaned = names?
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .Select(n => RemoveSpaces(n.Trim()))
                            .Distinct(StringComparer.OrdinalIgnoreCase) // ensure unique
                            .Take(5)
                            .ToList();
                        return cleaned?.Count > 0 ? cleaned : GetDefaultNames();
                    }
                    catch
                    {
                        // If JSON parsing fails, extract names from the text
                        var extractedNames = ExtractNamesFromText(generatedText)
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .Select(n => RemoveSpaces(n.Trim()))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Take(5)
                            .ToList();
                        // Filtering can still empty the list: a line "[ ]" survives extraction as
                        // a single space and is then dropped, so the defaults guard is still
                        // needed.
                        return extractedNames?.Count > 0 ? extractedNames : GetDefaultNames();
                    }
                }
            }

            return GetDefaultNames();
        }

        private string BuildPrompt(PlatformNameRequest request)
        {
            // Null lists become placeholder text. Other null fields interpolate as empty text, so
            // with no organization the examples read " Academy" and " Hub".
            var useCases = request.UseCases != null ? string.Join(", ", request.UseCases) : "Not specified";
            var selectedFeatures = request.SelectedFeatures != null ? string.Join(", ", request.SelectedFeatures) : "None selected";

            return $@"Generate 5 creative platform names for a learning management system based on this information:

Organization: {request.Organization}
Industry: {request.Industry}
Use Cases: {useCases}
Current LMS: {request.CurrentLMS}
Selected Product: {request.SelectedProduct}
Selected Features: {selectedFeatures}
Expected Users: {request.ExpectedUserCount}

The names should be:
- Professional and memorable
- Related to learning, education, or growth
- Easy to pronounce and spell
- Suitable for the organization's industry and use cases
 - Include the organization name directly in at least 2 of the 5 suggestions when provided (e.g., ""{request.Organization} Academy"", ""{request.Organization} Hub"")
 - All 5 names must be unique (no duplicates or trivial variants that differ only by spacing, hyphens, or punctuation)

Return only a JSON array of 5 platform names as strings.";
        }

        /// <summary>
        /// Splits the reply on newlines, trims each line (which also drops a trailing \r), and
        /// strips quotes, commas and brackets, even when they fall inside a name. It keeps the
        /// first five non-empty lines. For "[\n\"Acme Hub\",\n\"LearnPath\"\n]" the bracket lines
        /// become empty and are skipped, leaving "Acme Hub" and "LearnPath". The five-line cap
        /// applies before the caller's dedupe, so fewer than five names can come back.
        /// </summary>
        private List<string> ExtractNamesFromText(string text)
        {
            var names = new List<string>();
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var cleanLine = line.Trim().Replace("\"", "").Replace(",", "").Replace("[", "").Replace("]", "");
                if (!string.IsNullOrEmpty(cleanLine) && names.Count < 5)
                {
                    names.Add(cleanLine);
                }
            }

            return names.Count > 0 ? names : GetDefaultNames();
        }

        private List<string> GetDefaultNames()
        {
            // A new list is built on each call, so a caller that changes its result does not
            // affect later fallbacks.
            return new List<string> { "ThriveLearn", "IgnitusLMS", "BrightPath", "LearnQuest", "EduFlow" };
        }

        private string RemoveSpaces(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;
            // Every Unicode whitespace character is removed, not only spaces. Null or blank input
            // is returned unchanged.
            return new string(name.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }
    }
}
