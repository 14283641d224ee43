/*
 * Sends chat-completion requests to OpenAI and Perplexity that turn organization details into LMS
 * product suggestions, platform names, brand colors and a communication-medium pick, and runs two
 * HTTP checks on URLs. Each of the four AI methods builds a prompt and posts it on a fresh factory
 * client with a bearer key. It then reads the first choice's message text and passes it to a
 * matching parser that pulls names, hex codes or medium labels out of free text. Every public
 * method catches its own exceptions and returns an empty list, a default value or false instead of
 * throwing. Colors get an extra HSL pass that replaces a near-white secondary and builds a missing
 * tertiary. Platform names are checked against the existing domain list twice: once in the prompt
 * and again after parsing.
 */
using System.Text;
using System.Text.Json;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SubdomainPlatform.Services.Base;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Holds no per-call state: every request builds its own client, prompt and result, so calls
    /// share only the readonly values set in the constructor.
    /// </summary>
    public class AIRecommendationService : BaseService<AIRecommendationService>, IAIRecommendationService
    {
        #region Private Fields
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IDomainService _domainService;
        private readonly IOpenAIFailureNotificationService _openAIFailureNotification;
        /// <summary>
        /// Read once in the constructor; when it is null or empty, the three OpenAI-backed methods
        /// return their defaults without any HTTP call.
        /// </summary>
        private readonly string _openAIKey;
        /// <summary>
        /// Sent as the bearer token by GetBrandingAsync only; the constructor's fallback means it
        /// is never null.
        /// </summary>
        private readonly string _perplexityKey;
        #endregion

        #region Constructor

        /// <summary>
        /// Both keys are captured here, but the endpoint URLs are read from configuration on every
        /// call. A changed URL is seen by the next request; a changed key is not.
        /// </summary>
        public AIRecommendationService(
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory,
            IDomainService domainService,
            IOpenAIFailureNotificationService openAIFailureNotification,
            Microsoft.Extensions.Logging.ILogger<AIRecommendationService> logger) : base(logger)
        {
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
            _domainService = domainService;
            _openAIFailureNotification = openAIFailureNotification;
            _openAIKey = configuration["OpenAI:ApiKey"];
            // Load from configuration or use default
            _perplexityKey = configuration["Perplexity:ApiKey"] ?? "YOUR_PERPLEXITY_API_KEY";
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns product names parsed from one chat completion. A missing key, a non-2xx reply or
        /// a network error all end in an empty list, the same result as a reply with no
        /// recognisable products.
        /// </summary>
        public async Task<List<ProductRecommendationResponse>> GetAIRecommendationAsync(ProductRecommendationRequest request)
        {
            try
            {
                if (string.IsNullOrEmpty(_openAIKey))
                {
                    await LogWarningAsync("OpenAI API key not configured");
                    return new List<ProductRecommendationResponse>();
                }

                // The Authorization header goes on this call's own client, which the using
                // declaration disposes when the method ends.
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAIKey}");

                var prompt = GenerateProductRecommendationPrompt(request);
                
                // The anonymous object's property names become the JSON field names of the chat
                // request; max_tokens 1000 bounds the reply length and temperature 0.7 allows some
                // variation between calls.
                var requestBody = new
                {
                    model = "gpt-4",
                    messages = new[]
                    {
                        new { role = "system", content = "You are an expert in educational technology and learning management systems." },
                        new { role = "user", content = prompt }
                    },
                    max_tokens = 1000,
                    temperature = 0.7
                };

                var json = JsonSerializer.Serialize(requestBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);
                // A non-2xx reply throws HttpRequestException here, sending control to the catch
                // that returns the empty list.
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);

                // Only the first choice is read. The null-conditional chain turns a missing
                // choices array, message or content into null, which the parser treats as an empty
                // reply.
                var recommendations = ParseProductRecommendations(openAIResponse?.Choices?.FirstOrDefault()?.Message?.Content);
                
                await LogInformationAsync("AI product recommendations generated successfully", new { Count = recommendations.Count });
                return recommendations;
            }
            catch (Exception ex)
            {
                // Logs the whole request object as context before the failure is reported and the
                // empty list is returned.
                await LogErrorAsync(ex, "Error getting AI product recommendations", new { Request = request });
                _openAIFailureNotification.NotifyOpenAIFailureAsync(
                    context: "AIRecommendationService_GetAIRecommendation",
                    errorMessage: ex.Message,
                    ex: ex,
                    httpStatusCode: null,
                    additionalInfo: null);
                return new List<ProductRecommendationResponse>();
            }
        }

        /// <summary>
        /// Fetches the existing domains, lists them in the prompt as names to avoid, calls the
        /// model and parses one name per list line. It then drops exact case-insensitive matches
        /// with existing domains and strips whitespace. The list is returned with its first entry
        /// as RecommendedName.
        /// </summary>
        public async Task<PlatformNameResponse> GeneratePlatformNamesAsync(PlatformNameRequest request)
        {
            try
            {
                if (string.IsNullOrEmpty(_openAIKey))
                {
                    await LogWarningAsync("OpenAI API key not configured");
                    return new PlatformNameResponse { PlatformNames = new List<string>() };
                }

                // Fetch ALL existing domains from ALL environments (Dev, UAT, and Production) to avoid duplicates
                List<string> existingDomains = null;
                // A failure here does not stop the naming: the list becomes empty, the prompt
                // leaves out the exclusion block and the post-filter below is skipped.
                try
                {
                    existingDomains = await _domainService.GetAllDomainListFromAllEnvironmentsAsync();
                    // Console output goes to stdout, apart from the LogInformationAsync and
                    // LogErrorAsync logging used elsewhere in this class.
                    Console.WriteLine($"[GeneratePlatformNamesAsync] Existing domains count (across all environments): {existingDomains?.Count ?? 0}");
                    if (existingDomains != null && existingDomains.Any())
                    {
                        Console.WriteLine($"[GeneratePlatformNamesAsync] Will exclude these domains from AI suggestions (from Dev, UAT, and Production): {string.Join(", ", existingDomains)}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GeneratePlatformNamesAsync] Error fetching existing domains: {ex.Message}");
                    // Continue without domain filtering if we can't fetch domains
                    existingDomains = new List<string>();
                }

                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAIKey}");

                // existingDomains is either the fetched list or the empty list set in the catch;
                // the prompt builder also tolerates null.
                var prompt = GeneratePlatformNamePrompt(request, existingDomains);

                var requestBody = new
                {
                    model = "gpt-4",
                    messages = new[]
                    {
                        new { role = "system", content = "You are an expert in naming and branding for educational technology platforms." },
                        new { role = "user", content = prompt }
                    },
                    max_tokens = 500,
                    temperature = 0.8
                };

                var json = JsonSerializer.Serialize(requestBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);
                // As in the other AI calls, a non-2xx status throws here and the catch returns an
                // empty name list.
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);

                // Parsing yields names in reply order with duplicates kept; blank extractions are
                // already skipped.
                var platformNames = ParsePlatformNames(openAIResponse?.Choices?.FirstOrDefault()?.Message?.Content);
                Console.WriteLine($"[GeneratePlatformNamesAsync] Generated {platformNames.Count} platform names from AI");

                // Additional server-side filter: remove any names that exactly match existing domains (safety net)
                if (existingDomains != null && existingDomains.Any())
                {
                    // Uses an ordinal, case-insensitive, whole-string comparison. 'EduNest' is
                    // dropped when 'edunest' exists, but 'EduNest Hub' is kept; looser similarity
                    // is only requested from the model in the prompt.
                    var uniqueNames = platformNames
                        .Where(n => !existingDomains.Any(e => e.Equals(n, StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    Console.WriteLine($"[GeneratePlatformNamesAsync] After filtering duplicates: {uniqueNames.Count} unique names");
                    
                    // Log any filtered names for debugging
                    if (uniqueNames.Count < platformNames.Count)
                    {
                        // Recomputes the removed names only for the console trace, using the same
                        // comparison with the condition negated.
                        var filteredNames = platformNames.Where(n => existingDomains.Any(e => e.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
                        Console.WriteLine($"[GeneratePlatformNamesAsync] Filtered out duplicate names: {string.Join(", ", filteredNames)}");
                    }

                    platformNames = uniqueNames;
                }

                // Final step: strip any spaces from the generated one-word platform names
                platformNames = platformNames
                    .Select(n => RemoveSpaces(n))
                    .ToList();

                Console.WriteLine($"[GeneratePlatformNamesAsync] Final platform names being returned: {string.Join(", ", platformNames)}");
                
                await LogInformationAsync("AI platform names generated successfully", new { Count = platformNames.Count });
                // RecommendedName is the model's first surviving suggestion; FirstOrDefault gives
                // null when nothing is left after filtering.
                return new PlatformNameResponse { PlatformNames = platformNames, RecommendedName = platformNames.FirstOrDefault() };
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error generating AI platform names", new { Request = request });
                _openAIFailureNotification.NotifyOpenAIFailureAsync(
                    context: "AIRecommendationService_GeneratePlatformNames",
                    errorMessage: ex.Message,
                    ex: ex,
                    httpStatusCode: null,
                    additionalInfo: null);
                return new PlatformNameResponse { PlatformNames = new List<string>() };
            }
        }

        /// <summary>
        /// Drops every character for which char.IsWhiteSpace is true, including tabs and
        /// non-breaking spaces, so 'Acme  Academy' becomes 'AcmeAcademy'. Null, empty or
        /// all-whitespace input is returned unchanged.
        /// </summary>
        private static string RemoveSpaces(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;
            return new string(name.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }



        /// <summary>
        /// Asks Perplexity for the site's colors, keeps every #rrggbb code in the reply in order
        /// and maps them to primary, secondary and tertiary. Defaults fill missing slots, a
        /// near-white secondary is replaced with one derived from the primary, and a missing
        /// tertiary is built from the primary.
        /// </summary>
        public async Task<BrandingResponse> GetBrandingAsync(string orgUrl)
        {
            try
            {
                // A blank URL returns the same default palette as the catch block, without any
                // HTTP call.
                if (string.IsNullOrWhiteSpace(orgUrl))
                {
                    await LogWarningAsync("OpenAI API key not configured");
                    return new BrandingResponse 
                    { 
                        LogoUrl = "", 
                        PrimaryColor = "#007bff", 
                        SecondaryColor = "#6c757d",
                        TertiaryColor = "#28a745",
                        FontFamily = "Arial, sans-serif",
                        CustomCSS = ""
                    };
                }

                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_perplexityKey}");

                var prompt = GenerateBrandingPrompt(orgUrl);

                // No max_tokens or temperature are sent, so the service's own defaults apply to
                // this request.
                var requestBody = new
                {
                    model = "sonar-pro",
                    messages = new[]
                    {
                        new { role = "system", content = "You are a highly intelligent assistant designed to extract the most accurate and visually dominant brand colors from any given HTTPS URL." },
                        new { role = "user", content = prompt }
                    }
                };

                var json = JsonSerializer.Serialize(requestBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                var response = await httpClient.PostAsync(_configuration["Perplexity:ChatCompletionsUrl"], content);
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                // The Perplexity reply is read through the same choices, message and content shape
                // as the OpenAI replies.
                var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);

                var colors = ParseColors(openAIResponse?.Choices?.FirstOrDefault()?.Message?.Content);
                
                // With colors ['#112233', '#445566', '#778899'], primary is #112233, secondary is
                // #445566 and tertiary is the first entry equal to neither, #778899. With two or
                // fewer colors, the tertiary is null here and is filled in below. Duplicates are
                // skipped: ['#aaaaaa', '#aaaaaa', '#bbbbbb'] gives tertiary #bbbbbb.
                var branding = new BrandingResponse
                {
                    LogoUrl = "", // AI doesn't generate logo URLs directly
                    PrimaryColor = colors.Count > 0 ? colors[0] : "#007bff",
                    SecondaryColor = colors.Count > 1 ? colors[1] : "#6c757d",
                    TertiaryColor = colors.FirstOrDefault(c => 
                        !c.Equals(colors.Count > 0 ? colors[0] : "#007bff", StringComparison.OrdinalIgnoreCase) &&
                        !c.Equals(colors.Count > 1 ? colors[1] : "#6c757d", StringComparison.OrdinalIgnoreCase)
                    ),
                    FontFamily = "Arial, sans-serif", // Default font family
                    CustomCSS = ""
                };

                // Post-process: derive a less contrast secondary when extracted secondary is near-white
                if (IsWhiteishOrNearWhite(branding.SecondaryColor))
                {
                    // Runs before the tertiary fallback, so a generated accent is compared against
                    // the replaced secondary. A tertiary already taken from the reply is kept as
                    // it is. Example: an extracted secondary of #f8f9fa (lightness about 0.98) is
                    // replaced.
                    branding.SecondaryColor = DeriveLessContrastSecondary(branding.PrimaryColor);
                }

                // Ensure a fallback tertiary color if missing
                branding.TertiaryColor = !string.IsNullOrWhiteSpace(branding.TertiaryColor)
                    ? branding.TertiaryColor
                    : GenerateAccentColor(branding.PrimaryColor, branding.SecondaryColor);

                await LogInformationAsync("AI branding generated successfully", new { OrgUrl = orgUrl, Primary = branding.PrimaryColor, Secondary = branding.SecondaryColor });
                return branding;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting AI branding", new { OrgUrl = orgUrl });
                return new BrandingResponse 
                { 
                    LogoUrl = "", 
                    PrimaryColor = "#007bff", 
                    SecondaryColor = "#6c757d",
                    TertiaryColor = "#28a745",
                    FontFamily = "Arial, sans-serif",
                    CustomCSS = ""
                };
            }
        }

        /// <summary>
        /// Accepts #rgb or #rrggbb, with or without the '#'. Null, any other length or non-hex
        /// digits return false, so an unreadable color is never replaced. The color counts as
        /// near-white if lightness is at least 0.92 (#f0f0f0), or saturation is at most 0.06 with
        /// lightness at least 0.85 (#e0e0e0), or all channels are within 5 of each other with
        /// lightness at least 0.88 (230,235,235: s about 0.11, l about 0.91). #d0d0d0 (l about
        /// 0.82) is not near-white.
        /// </summary>
        private static bool IsWhiteishOrNearWhite(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return false;
            hex = hex.Trim();
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            // Expand 3-digit to 6-digit
            if (hex.Length == 3)
            {
                // CSS shorthand expansion: 'abc' becomes 'aabbcc'.
                hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            }
            if (hex.Length != 6) return false;

            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);

                RgbToHsl(r, g, b, out _, out double s, out double l);
                // Near white: high lightness OR low saturation with very high lightness
                if (l >= 0.92) return true;
                if (s <= 0.06 && l >= 0.85) return true;
                // Also check for near-white grayscale
                bool isNearGray = Math.Abs(r - g) <= 5 && Math.Abs(g - b) <= 5;
                if (isNearGray && l >= 0.88) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the primary's hue, cuts saturation to 60%, and moves lightness up by 0.15 when
        /// below 0.5 or down by 0.1 otherwise. For #3366cc (h 220, s 0.6, l 0.5), saturation
        /// becomes 0.36 and lightness 0.4, giving #415a8b. Blank, malformed or non-hex input
        /// returns #6c757d.
        /// </summary>
        private static string DeriveLessContrastSecondary(string primaryHex)
        {
            if (string.IsNullOrWhiteSpace(primaryHex)) return "#6c757d"; // safe default
            string hex = primaryHex.Trim();
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            if (hex.Length == 3)
            {
                hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            }
            if (hex.Length != 6) return "#6c757d";

            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);

                RgbToHsl(r, g, b, out double h, out double s, out double l);
                // Reduce saturation a bit and adjust lightness toward middle
                double newS = Math.Max(0, Math.Min(1, s * 0.6));
                // If light, darken; if dark, slightly lighten
                double newL = l < 0.5 ? Math.Min(1.0, l + 0.15) : Math.Max(0.0, l - 0.1);
                // Ensure not too close to white
                if (newL >= 0.92) newL = 0.75;
                HslToRgb(h, newS, newL, out int nr, out int ng, out int nb);

                // If still too close to input, rotate hue slightly
                if (nr == r && ng == g && nb == b)
                {
                    double rotatedH = (h + 8) % 360;
                    HslToRgb(rotatedH, newS, newL, out nr, out ng, out nb);
                }

                // X2 writes each channel as two uppercase hex digits, and the whole string is then
                // lowercased to match the form ParseColors produces, e.g. 65,90,139 becomes
                // #415a8b.
                return $"#{nr:X2}{ng:X2}{nb:X2}".ToLowerInvariant();
            }
            catch
            {
                return "#6c757d";
            }
        }

        /// <summary>
        /// Rotates the primary's hue by 140 degrees and sets saturation to 0.8·s + 0.15, clamped to
        /// [0.35, 1]. Lightness moves 0.25 toward the middle, capped at 0.82 going up and 0.25
        /// going down. For #3366cc (h 220, s 0.6, l 0.5) this gives hue 0, saturation 0.63,
        /// lightness 0.25, i.e. #681818. A blank, malformed or non-hex primary, or an accent equal
        /// to the primary or secondary, returns #28a745.
        /// </summary>
        private static string GenerateAccentColor(string primaryHex, string secondaryHex)
        {
            // Fallback accent: shift hue of primary by 140°, adjust saturation/lightness
            if (string.IsNullOrWhiteSpace(primaryHex)) return "#28a745"; // safe accent
            string primary = primaryHex.Trim();
            // secondary may be null; it is used only in the distinctness check below.
            string secondary = secondaryHex?.Trim();
            string hex = primary;
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            if (hex.Length == 3) hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            if (hex.Length != 6) return "#28a745";

            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                RgbToHsl(r, g, b, out double h, out double s, out double l);

                // Since h is below 360, the modulo keeps the result in [0, 360): 220 + 140 = 360
                // wraps to 0.
                double accentH = (h + 140) % 360;
                double accentS = Math.Min(1.0, Math.Max(0.35, s * 0.8 + 0.15));
                double accentL = l < 0.5 ? Math.Min(0.82, l + 0.25) : Math.Max(0.25, l - 0.25);

                HslToRgb(accentH, accentS, accentL, out int ar, out int ag, out int ab);
                string accentHex = $"#{ar:X2}{ag:X2}{ab:X2}".ToLowerInvariant();

                // Ensure accent is distinct from both primary and secondary
                if (accentHex.Equals(primary, StringComparison.OrdinalIgnoreCase) || 
                    (!string.IsNullOrWhiteSpace(secondary) && accentHex.Equals(secondary, StringComparison.OrdinalIgnoreCase)))
                {
                    return "#28a745"; // Safe green as fallback
                }
                
                return accentHex;
            }
            catch
            {
                return "#28a745";
            }
        }

        /// <summary>
        /// Converts RGB to HSL with h in degrees [0, 360) and s, l in [0, 1]; the 1e-6 tolerance
        /// treats equal channels as grey with h and s of 0. For 51,102,204: max 0.8, min 0.2, l
        /// 0.5, d 0.6, s 0.6. Blue is the largest channel, so h = ((0.2 − 0.4)/0.6 + 4)·60 = 220.
        /// </summary>
        private static void RgbToHsl(int r, int g, int b, out double h, out double s, out double l)
        {
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double max = Math.Max(rf, Math.Max(gf, bf));
            double min = Math.Min(rf, Math.Min(gf, bf));
            l = (max + min) / 2.0;
            if (Math.Abs(max - min) < 1e-6)
            {
                h = 0; s = 0; return;
            }
            double d = max - min;
            // Saturation divides the spread by the distance to the nearer end of the lightness
            // range, which is 2 − max − min when l is above 0.5.
            s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
            // Adding 6 when green is below blue wraps a negative red-sector hue into range:
            // 255,0,51 gives (0 − 0.2)/1 + 6 = 5.8, i.e. 348 degrees.
            if (Math.Abs(max - rf) < 1e-6) h = (gf - bf) / d + (gf < bf ? 6 : 0);
            else if (Math.Abs(max - gf) < 1e-6) h = (bf - rf) / d + 2;
            else h = (rf - gf) / d + 4;
            h = h * 60.0;
        }

        /// <summary>
        /// Inverse of RgbToHsl. q and p are the upper and lower channel levels, and each channel
        /// samples a piecewise-linear ramp at the hue shifted by +1/3 (red), 0 (green) or −1/3
        /// (blue). For h 220, s 0.6, l 0.5: q is 0.8 and p is 0.2, and t values of about 0.944,
        /// 0.611 and 0.278 give 0.2, 0.4 and 0.8, i.e. 51,102,204 back.
        /// </summary>
        private static void HslToRgb(double h, double s, double l, out int r, out int g, out int b)
        {
            double rf, gf, bf;
            if (s <= 1e-6)
            {
                rf = gf = bf = l;
            }
            else
            {
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;
                double hk = h / 360.0;
                double[] t = new double[3] { hk + 1.0 / 3.0, hk, hk - 1.0 / 3.0 };
                // For h in [0, 360), hk is in [0, 1), so the ±1/3 shifts land in (−1/3, 4/3) and
                // one wrap brings each value back into [0, 1].
                for (int i = 0; i < 3; i++)
                {
                    if (t[i] < 0) t[i] += 1.0;
                    if (t[i] > 1) t[i] -= 1.0;
                }
                double[] c = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    if (t[i] < 1.0 / 6.0) c[i] = p + (q - p) * 6 * t[i];
                    else if (t[i] < 1.0 / 2.0) c[i] = q;
                    else if (t[i] < 2.0 / 3.0) c[i] = p + (q - p) * (2.0 / 3.0 - t[i]) * 6;
                    else c[i] = p;
                }
                rf = c[0]; gf = c[1]; bf = c[2];
            }
            r = (int)Math.Round(rf * 255.0);
            g = (int)Math.Round(gf * 255.0);
            b = (int)Math.Round(bf * 255.0);
            // Clamping keeps the rounded channels within 0–255, the range the X2 hex formatting in
            // the callers expects.
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));
        }

        /// <summary>
        /// Falls back to Email with an explanatory Reasoning when the key is missing or any step
        /// throws. Otherwise, ParseCommunicationMediumRecommendation maps the reply onto the fixed
        /// medium labels.
        /// </summary>
        public async Task<CommunicationMediumRecommendationResponse> GetCommunicationMediumRecommendationAsync(CommunicationMediumRecommendationRequest request)
        {
            try
            {
                if (string.IsNullOrEmpty(_openAIKey))
                {
                    await LogWarningAsync("OpenAI API key not configured");
                    return new CommunicationMediumRecommendationResponse 
                    { 
                        RecommendedMedium = "Email",
                        Reasoning = "Fallback to default due to API configuration issue"
                    };
                }

                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAIKey}");

                var prompt = GenerateCommunicationMediumPrompt(request);

                var requestBody = new
                {
                    model = "gpt-4",
                    messages = new[]
                    {
                        new { role = "system", content = "You are an expert in educational technology and communication systems. Your task is to recommend the most appropriate communication medium based on the organization's use cases, user count, and MOOC content provider." },
                        new { role = "user", content = prompt }
                    },
                    max_tokens = 500,
                    temperature = 0.7
                };

                var json = JsonSerializer.Serialize(requestBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);

                var recommendation = ParseCommunicationMediumRecommendation(openAIResponse?.Choices?.FirstOrDefault()?.Message?.Content);
                
                await LogInformationAsync("AI communication medium recommendation generated successfully", new { RecommendedMedium = recommendation.RecommendedMedium });
                return recommendation;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting AI communication medium recommendation", new { Request = request });
                return new CommunicationMediumRecommendationResponse 
                { 
                    RecommendedMedium = "Email",
                    Reasoning = "Fallback to default due to API error"
                };
            }
        }

        /// <summary>
        /// Sends HEAD, so the image body is not downloaded. The URL is valid only for a 2xx status
        /// and a Content-Type media type starting with 'image/', so a server that sends no
        /// Content-Type on HEAD gives false. A timeout, DNS failure or malformed URL throws and is
        /// caught as false.
        /// </summary>
        public async Task<bool> IsValidImageUrlAsync(string imageUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(imageUrl)) return false;
                
                using var httpClient = _httpClientFactory.CreateClient();
                // HttpClient accepts a Timeout change only before its first request; here it
                // bounds how long an unresponsive host can stall the caller.
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                
                var response = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, imageUrl));
                var isValid = response.IsSuccessStatusCode && 
                             response.Content.Headers.ContentType?.MediaType?.StartsWith("image/") == true;
                
                await LogInformationAsync("Image URL validation completed", new { ImageUrl = imageUrl, IsValid = isValid });
                return isValid;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error validating image URL", new { ImageUrl = imageUrl });
                return false;
            }
        }

        /// <summary>
        /// Looks only at the status code, so any 2xx counts as working whatever the content.
        /// GetAsync waits for the whole body to be read, so the 10-second timeout covers the
        /// download too, and exceeding it gives false.
        /// </summary>
        public async Task<bool> IsUrlWorkingAsync(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return false;
                
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                
                var response = await httpClient.GetAsync(url);
                var isWorking = response.IsSuccessStatusCode;
                
                await LogInformationAsync("URL validation completed", new { Url = url, IsWorking = isWorking });
                return isWorking;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error validating URL", new { Url = url });
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Request fields are interpolated as they are; a null field leaves an empty value after
        /// its label. The JSON reply asked for here is what ParseProductRecommendations looks for
        /// first.
        /// </summary>
        private string GenerateProductRecommendationPrompt(ProductRecommendationRequest request)
        {
            return $@"Based on the following criteria, recommend the best learning management system:
Organization: {request.OrganizationName}
Industry: {request.Industry}
Use Cases: {request.UseCases}
Current LMS: {request.CurrentLMS}
LMS Provider: {request.LMSProvider}
Number of Users: {request.NoOfUser}
Expected Courses: {request.ExpectedCourses}

Please provide recommendations in JSON format with product names, descriptions, and reasons.";
        }

        /// <summary>
        /// Builds the prompt in three parts: the organization details, an exclusion block listing
        /// every existing domain (only when the list is non-empty), and the naming requirements.
        /// Null UseCases or SelectedFeatures lists print as empty. The prompt grows with the number
        /// of existing domains, since all of them are joined into the text.
        /// </summary>
        private string GeneratePlatformNamePrompt(PlatformNameRequest request, List<string> existingDomains)
        {
            var prompt = $@"Generate creative platform names for an educational technology company with the following characteristics:
Organization: {request.Organization}
Industry: {request.Industry}
Use Cases: {string.Join(", ", request.UseCases ?? new List<string>())}
Selected Features: {string.Join(", ", request.SelectedFeatures ?? new List<string>())}
Expected User Count: {request.ExpectedUserCount}

";

            if (existingDomains != null && existingDomains.Any())
            {
                prompt += $@"CRITICAL: The following platform names ALREADY EXIST in our database across Dev, UAT, and Production environments:
{string.Join(", ", existingDomains)}

ABSOLUTELY DO NOT generate any names that:
- Match these existing names exactly
- Are similar to these names (e.g., 'LearnAcad' is similar to 'LearningAcademy')
- Have similar phonetics or spelling variations of these names
- Contain the same root words as these names

You MUST generate completely unique and original names that have no resemblance whatsoever to the list above.

";
            }

            // The 5–10 count is not enforced in code; ParsePlatformNames keeps as many names as
            // the reply has list lines.
            prompt += @"Requirements for the suggestions:
- Include the organization's name directly in roughly 20%–40% of the suggestions when provided (e.g., '<OrgName> Academy', '<OrgName> Hub', '<OrgName> Learn').
- Ensure every name in the list is unique (no duplicates or trivial variants that differ only by spacing, hyphens, or punctuation).
- Provide 5–10 creative, memorable names that reflect the brand identity and are appropriate for the stated industry.";

            return prompt;
        }
        
        /// <summary>
        /// Asks for comma-separated hex codes, but ParseColors does not rely on the commas: it
        /// scans the whole reply for #rrggbb tokens.
        /// </summary>
        private string GenerateBrandingPrompt(string orgUrl)
        {
            return $"Extract the primary and secondary brand colors from {orgUrl}. Return only the hex color codes separated by commas.";
        }

        /// <summary>
        /// The options listed here need to stay in step with the keys in
        /// ParseCommunicationMediumRecommendation's mapping; any medium the model names outside
        /// that mapping is dropped.
        /// </summary>
        private string GenerateCommunicationMediumPrompt(CommunicationMediumRecommendationRequest request)
        {
            return $@"Recommend the most appropriate communication medium(s) for an educational technology company with the following characteristics:
Use Cases: {string.Join(", ", request.UseCases ?? new List<string>())}
Expected User Count: {request.ExpectedUserCount}
MOOC Content Provider: {request.SelectedMOOCProvider}
Virtual Classroom Integration: {request.VirtualClassroomIntegration}

Based on this information, recommend 1-3 communication medium(s) from these options: Email, SMS, WhatsApp, In App Notification, Push Notification, Desktop Notification, MS Teams Notification.

You may recommend multiple mediums if they would work well together. Return only the name(s) of the recommended medium(s), separated by commas if multiple (e.g., 'Email' or 'Email, SMS').";
        }

        /// <summary>
        /// A regex first collects every string value of a 'name', 'productname', 'product_name' or
        /// 'product name' key, case-insensitively. So {"ProductName": "EduCore", "name": "X"} gives
        /// two entries in text order, whatever the JSON nesting. Only when nothing matches does
        /// each line containing 'product', 'system' or 'platform' become one entry. Any exception
        /// is logged and the entries gathered so far are returned.
        /// </summary>
        private List<ProductRecommendationResponse> ParseProductRecommendations(string content)
        {
            var recommendations = new List<ProductRecommendationResponse>();
            
            if (string.IsNullOrWhiteSpace(content)) return recommendations;

            try
            {
                // The JSON the prompt asks for names each product in a "ProductName", "product_name" or "name" field
                var jsonNames = Regex.Matches(content, @"""(?:product[ _]?name|name)""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                // Entries built from the regex carry only ProductName; every other response field
                // stays at its default.
                if (jsonNames.Count > 0) return jsonNames.Select(m => new ProductRecommendationResponse { ProductName = m.Groups[1].Value }).ToList();

                // Otherwise extract product recommendations from the lines of the AI response
                var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // Contains is ordinal and case-sensitive, so a line with 'Platform' but no
                    // lowercase keyword is skipped.
                    if (line.Contains("product") || line.Contains("system") || line.Contains("platform"))
                    {
                        // Extract product name and create recommendation
                        var productName = ExtractProductName(line);
                        recommendations.Add(new ProductRecommendationResponse { ProductName = productName });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error parsing product recommendations");
            }

            return recommendations;
        }

        /// <summary>
        /// If any line starts with a list marker, only those lines are used; otherwise every
        /// non-empty line is. For a reply of an intro line, '1. **EduNest** - a cozy hub', '2.
        /// LearnLoop: fast' and a closing line, the result is EduNest and LearnLoop. A trailing
        /// carriage return from CRLF text is removed by the Trim in ExtractPlatformName, and
        /// duplicates are kept.
        /// </summary>
        private List<string> ParsePlatformNames(string content)
        {
            var names = new List<string>();
            
            if (string.IsNullOrWhiteSpace(content)) return names;

            try
            {
                // Parse the AI response and extract platform names; in a numbered or bulleted answer
                // only the items are names, not the lines that introduce or close the list
                var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var items = lines.Where(l => Regex.IsMatch(l, ListMarker)).ToArray();
                foreach (var line in items.Length > 0 ? items : lines)
                {
                    var name = ExtractPlatformName(line);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error parsing platform names");
            }

            return names;
        }

        /// <summary>
        /// Collects every #rrggbb token in reply order, lowercased, with duplicates kept. 3-digit
        /// shorthand is not matched, and a longer hex run such as #aabbccdd yields only its first
        /// six digits.
        /// </summary>
        private List<string> ParseColors(string content)
        {
            var colors = new List<string>();
            
            if (string.IsNullOrWhiteSpace(content)) return colors;

            try
            {
                // Parse hex color codes from the response
                var hexPattern = @"#[0-9a-fA-F]{6}";
                var matches = Regex.Matches(content, hexPattern);
                
                foreach (Match match in matches)
                {
                    colors.Add(match.Value.ToLower());
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error parsing colors");
            }

            return colors;
        }

        /// <summary>
        /// Lowercases the reply, splits it on commas and maps each piece to at most one label: the
        /// first mapping key the piece contains wins, and the inner loop breaks. 'Email, MS Teams'
        /// gives 'Email, MS Teams Notification', while 'SMS and push' is a single piece and yields
        /// a single label. Labels are not de-duplicated, so 'email, email' gives 'Email, Email'.
        /// </summary>
        private CommunicationMediumRecommendationResponse ParseCommunicationMediumRecommendation(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return new CommunicationMediumRecommendationResponse 
                { 
                    RecommendedMedium = "Email",
                    Reasoning = "No recommendation found."
                };
            }

            var cleanContent = content.Trim().ToLower();
            // The same fixed Reasoning text is returned whatever mediums are found; the model's
            // own explanation is not kept.
            var reasoning = "AI recommendation based on use cases, user count, and MOOC provider.";
            
            // Parse multiple mediums
            var recommendedMediums = new List<string>();
            
            var mediumMappings = new Dictionary<string, string>
            {
                { "email", "Email" },
                { "sms", "SMS" },
                { "whatsapp", "WhatsApp" },
                { "in app", "In App Notification" },
                { "in-app", "In App Notification" },
                { "inapp", "In App Notification" },
                { "push", "Push Notification" },
                { "desktop", "Desktop Notification" },
                { "teams", "MS Teams Notification" },
                { "ms teams", "MS Teams Notification" }
            };

            // Split by comma and process each medium
            var potentialMediums = cleanContent.Split(',');
            foreach (var potentialMedium in potentialMediums)
            {
                var trimmedMedium = potentialMedium.Trim();
                foreach (var mapping in mediumMappings)
                {
                    // A substring test, so a piece only needs to mention a key; 'teams' and 'ms
                    // teams' both map to the same label, so either match gives MS Teams
                    // Notification.
                    if (trimmedMedium.Contains(mapping.Key))
                    {
                        recommendedMediums.Add(mapping.Value);
                        break;
                    }
                }
            }

            // If no mediums found, default to Email
            if (recommendedMediums.Count == 0)
            {
                return new CommunicationMediumRecommendationResponse 
                { 
                    RecommendedMedium = "Email",
                    Reasoning = "Default fallback - Email is the most reliable communication medium."
                };
            }

            // Join multiple mediums with comma and space
            var finalRecommendation = string.Join(", ", recommendedMediums);

            return new CommunicationMediumRecommendationResponse 
            { 
                RecommendedMedium = finalRecommendation,
                Reasoning = reasoning
            };
        }

        /// <summary>
        /// Reuses the platform-name extraction and substitutes 'Unknown Product' when the cleaned
        /// text is empty, for example a line that is only a bullet marker.
        /// </summary>
        private string ExtractProductName(string line)
        {
            var name = ExtractPlatformName(line);
            if (name.Length > 0)
            {
                return name;
            }
            return "Unknown Product";
        }

        /// <summary>
        /// Matches at the start of a line: optional indentation, then '12.', '3)' or a '-', '*' or
        /// '•' bullet, followed by at least one whitespace character. Requiring the whitespace
        /// keeps '-Acme' or '3.5' from counting as list items.
        /// </summary>
        private const string ListMarker = @"^\s*(\d+[.)]|[-*•])\s+";

        // The whole name of a line such as "2. **Acme Academy** - description": no list marker, markdown
        // or quotes, and nothing from a " - " or ": " that starts a description
        private string ExtractPlatformName(string line)
        {
            // '2. **Acme Academy** - description' loses its marker, splits at ' - ' into '**Acme
            // Academy**', and the trims remove whitespace, then '*', '"' and quote marks at the
            // ends, then whitespace again, giving 'Acme Academy'. Only a dash with whitespace on
            // both sides splits, so 'Edu-Nest' stays whole.
            var name = Regex.Split(Regex.Replace(line, ListMarker, ""), @"\s[-–—]\s|:\s")[0];
            return name.Trim().Trim('*', '"', '\'').Trim();
        }
    }
}
