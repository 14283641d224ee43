/*
 * Handles part of the multi-step subdomain form: endpoints that start trial image generation,
 * clear session state or OTP flags, and check whether a platform domain responds; branding lookups
 * that return colors and logos with fixed fallbacks; and the pipeline that turns a requested step
 * into a populated DynamicStepModel. ProcessStepDataAsync drives that pipeline. It loads the step
 * configuration when _steps is null, resolves the session id and step, reads saved form data from
 * the session key MultiStepForm_UserData, checks OTP access, merges session and database values,
 * and writes the step back under the same key. State is shared through the ASP.NET Core session
 * (SessionID, ContentRecommendationsPersisted, EditingEmail and others) and through _steps, which
 * ResetSteps clears so the next step request reloads it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Utilities;
using SubdomainPlatform.Controllers.Base;
using Microsoft.Extensions.Hosting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Diagnostics;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Uses the session flag ContentRecommendationsPersisted as a small state machine. A value
        /// of completed, in any case, short-circuits with status completed. Any other value is
        /// overwritten with pending before TryStartVirtualClassroomImageJob is called. The JSON
        /// reply carries status started, already_running or completed, or a message when the
        /// session is missing or an exception occurs.
        /// </summary>
        [HttpPost]
        public IActionResult StartTrialImageGeneration()
        {
            // Declared outside the try so the catch block can log it; it stays empty if
            // GetCacheSessionId itself throws.
            var cacheSessionId = string.Empty;

            try
            {
                cacheSessionId = GetCacheSessionId();

                if (string.IsNullOrEmpty(cacheSessionId))
                {
                    CalmemexLogger.Append("[StartTrial] Session expired before triggering StartTrialImageGeneration.");
                    return Json(new { success = false, message = "Session expired. Please refresh the page and try again." });
                }

                var persistedStatus = HttpContext.Session.GetString("ContentRecommendationsPersisted");
                CalmemexLogger.Append($"[StartTrial] Request received for session {cacheSessionId}. Current persisted status: {persistedStatus ?? "null"}.");

                if (string.Equals(persistedStatus, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    CalmemexLogger.Append($"[StartTrial] Session {cacheSessionId} already completed. Returning cached status.");
                    return Json(new { success = true, status = "completed" });
                }

                // Written before the job is attempted. A repeated request while the flag is
                // pending falls through to TryStartVirtualClassroomImageJob again, and a false
                // return from it is reported as already_running rather than as an error.
                HttpContext.Session.SetString("ContentRecommendationsPersisted", "pending");

                var jobStarted = TryStartVirtualClassroomImageJob("Product plan image generation job");
                var statusMessage = jobStarted ? "started" : "already_running";

                CalmemexLogger.Append($"[StartTrial] Session {cacheSessionId} result: {statusMessage}.");
                return Json(new { success = true, status = statusMessage });
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error triggering StartTrialImageGeneration");
                CalmemexLogger.Append($"[StartTrial] Exception encountered for session {cacheSessionId}.", ex);
                return Json(new { success = false, message = "Unable to trigger AI image generation. Please try again." });
            }
        }


        // Add method to clear session
        [HttpPost]
        public IActionResult ClearSession()
        {
            // The cache entry is cleared before the session is wiped. An empty id skips the cache
            // step, but the session is still cleared.
            var cacheSessionId = GetCacheSessionId();
            if (!string.IsNullOrEmpty(cacheSessionId))
            {
                PlatformNameCache.Clear(cacheSessionId);
            }

            HttpContext.Session.Clear(); // Clear all session data
            return Ok();
        }

        // Add method to clear OTP flags only
        [HttpPost]
        public IActionResult ClearOTPFlags()
        {
            // Clear only OTP-related session flags
            HttpContext.Session.Remove("OTPValidated");
            // Removing a key that is absent does nothing, so this endpoint can be called
            // repeatedly; all other session keys, including form data, are kept.
            HttpContext.Session.Remove("AdminSkippedOTP");
            return Ok();
        }

        // Test method to verify URL accessibility
        private async Task<bool> IsUrlWorkingAsync(string url)
        {
            // Each check starts with a new, case-insensitive set of visited URLs for
            // IsUrlReachableAsync, so nothing carries over between calls.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            return await IsUrlReachableAsync(url, visited);
        }

        // API endpoint to check domain status
        [HttpGet]
        public async Task<IActionResult> CheckDomainStatus(string domainName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(domainName))
                {
                    return Json(new { success = false, message = "Domain name is required" });
                }

                // Construct domain URL
                string domainUrl = domainName.StartsWith("http") ? domainName : "https://" + domainName;

                // Only the platform's own domains (under the DomainSuffix setting) are checked
                var suffix = _preferredDomainSuffix ?? ".learnhub.example";
                if (!Uri.TryCreate(domainUrl, UriKind.Absolute, out var target) || !("." + target.Host).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return Json(new { success = false, message = "Domain name is not a platform domain" });
                }

                // Test webpage accessibility using the working ati function
                bool isWorking = await IsUrlWorkingAsync(domainUrl);

                return Json(new
                {
                    success = true,
                    isWorking = isWorking,
                    domainUrl = domainUrl,
                    message = isWorking ? "Domain is responding" : "Domain is not responding"
                });
            }
            catch (Exception ex)
            {
                // The exception text is sent back to the caller inside the message.
                return Json(new { success = false, message = "Error checking domain: " + ex.Message });
            }
        }

        /// <summary>
        /// Nulling _steps makes the next ProcessStepDataAsync call reload configuration through
        /// _formService.LoadStepsForApp and LoadSteps. The NonAction attribute keeps this public
        /// method from being routed as an endpoint.
        /// </summary>
        [NonAction]
        public void ResetSteps()
        {
            _steps = null;
        }
        /// <summary>
        /// True when any of loggedInUserEmail, EditingEmail or AdminEmail holds a non-empty session
        /// value; the values themselves are not compared with anything.
        /// </summary>
        public bool isAdmin()
        {
            return
                        !string.IsNullOrEmpty(HttpContext.Session.GetString("loggedInUserEmail")) ||
                        !string.IsNullOrEmpty(HttpContext.Session.GetString("EditingEmail")) ||
                        !string.IsNullOrEmpty(HttpContext.Session.GetString("AdminEmail"));
        }
        /// <summary>
        /// Steps reachable before OTP validation are only the personnel details and OTP steps. The
        /// match is exact and case-sensitive, and a null id returns false.
        /// </summary>
        private bool IsStepAllowedWithoutOTP(string stepId)
        {
            var allowedSteps = new List<string>
            {
                "stp_personneldetails",
                "stp_otpdetails"
            };

            return allowedSteps.Contains(stepId);
        }

        /// <summary>
        /// Calls the endpoint in configuration key Branding:ApiUrl with the organisation URL
        /// escaped into websiteUrl, under a 10-second client timeout. On success, the JSON body
        /// becomes a BrandingResponse whose LogoDecisionLog gets request and status entries
        /// appended. If a logo came back and BrandingService is registered,
        /// SelectPreferredLogoAsync may replace it. Once the request is under way, a failure
        /// status, an HttpRequestException or any other exception returns an empty BrandingResponse
        /// whose log describes the failure.
        /// </summary>
        public async Task<BrandingResponse> GetBranding(string OrgUrl, CancellationToken cancellationToken = default)
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            // Escaping turns characters such as colon, slash, question mark and ampersand into
            // percent codes, so the organisation URL's own query stays inside the single
            // websiteUrl value.
            string encodedUrl = Uri.EscapeDataString(OrgUrl);
            string apiUrl = $"{_configuration["Branding:ApiUrl"]}?websiteUrl={encodedUrl}";
            Console.WriteLine($"[BRANDING] Calling API with URL: {apiUrl}");
            Console.WriteLine($"[BRANDING] Original OrgUrl: {OrgUrl}");

            // Seeded here but merged only on the success path; the failure paths build their own
            // log lists without it.
            var decisionLog = new List<string> { $"[API] Requesting branding for {OrgUrl}" };

            try
            {
                var response = await client.GetAsync(apiUrl, cancellationToken);
                Console.WriteLine($"[BRANDING] API Response Status: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("[BRANDING] API Response Body: " + json);

                    // A JSON body of null deserializes to null and is replaced by an empty
                    // response, so data is non-null from here on.
                    var data = JsonSerializer.Deserialize<BrandingResponse>(json) ?? new BrandingResponse();
                    // The API may omit the log, so a list is created before the local entries are
                    // appended.
                    data.LogoDecisionLog ??= new List<string>();
                    data.LogoDecisionLog.AddRange(decisionLog);
                    data.LogoDecisionLog.Add($"[API] Success status {response.StatusCode}");

                    Console.WriteLine("[BRANDING] Deserialized LogoUrl: " + data?.LogoUrl);

                    if (!string.IsNullOrEmpty(data?.LogoUrl))
                    {
                        Console.WriteLine("[BRANDING] AI-based logo received from API: " + data.LogoUrl);

                        // The service is resolved per request. When it is not registered, the
                        // API's logo is kept unchanged.
                        if (HttpContext.RequestServices.GetService(typeof(BrandingService)) is BrandingService brandingService)
                        {
                            var preferredLogo = await brandingService.SelectPreferredLogoAsync(OrgUrl, data.LogoUrl, data.LogoDecisionLog);

                            // The logo is replaced only when the preferred URL is non-empty and
                            // differs from the API's URL, ignoring case.
                            if (!string.IsNullOrEmpty(preferredLogo) &&
                                !preferredLogo.Equals(data.LogoUrl, StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine("[BRANDING] Replacing API logo with preferred logo: " + preferredLogo);
                                data.LogoDecisionLog?.Add("[Preference] Preferred non-webp/logo.dev candidate replaced API logo.");
                                data.LogoUrl = preferredLogo;
                            }
                        }
                    }

                    return data ?? new BrandingResponse();
                }

                Console.WriteLine($"[BRANDING] API call failed with status: {response.StatusCode}");
                // The error body is read so it can be both printed and returned in the decision
                // log.
                var errorBody = await response.Content.ReadAsStringAsync();
                Console.WriteLine("[BRANDING] Error response body: " + errorBody);
                return new BrandingResponse { LogoDecisionLog = new List<string> { $"[API] Failed with status {response.StatusCode}", "[API] Body: " + errorBody } };
            }
            catch (HttpRequestException httpEx)
            {
                Console.WriteLine("[BRANDING] HttpRequestException: " + httpEx.Message);
                return new BrandingResponse { LogoDecisionLog = new List<string> { $"[API] HttpRequestException: {httpEx.Message}" } };
            }
            catch (Exception ex)
            {
                Console.WriteLine("[BRANDING] Unexpected error: " + ex.Message);
                return new BrandingResponse { LogoDecisionLog = new List<string> { $"[API] Unexpected error: {ex.Message}" } };
            }
        }



        /// <summary>
        /// Derives a color palette from either a logo image URL or an organisation site URL, and
        /// always returns an empty LogoUrl. The input is made absolute, unwrapped from a fetch?url=
        /// proxy, then classified. Image-like URLs go through FetchColorsFromLogoAsync and
        /// BuildColorPalette; other URLs go through GetBrandingAsync. Missing colors fall back per
        /// color, and a near-white secondary is replaced with one derived from the primary. Empty
        /// input, a missing BrandingService or any exception return the same default palette.
        /// </summary>
        private async Task<BrandingResponse> GetBranding_OpenAI(string logoOrOrgUrl, string? organizationUrl = null)
        {
            // Started before the try so both the success path and the catch log elapsed time; the
            // two early default returns do not log it.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Validate input
                if (string.IsNullOrEmpty(logoOrOrgUrl))
                {
                    Console.WriteLine("DEBUG - GetBranding_OpenAI - No URL provided");
                    Console.WriteLine("ERROR - No URL provided for color extraction, using default colors: Primary=#007bff, Secondary=#6c757d");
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

                // Normalize relative URLs (e.g., "~/images/logo.png")
                var resolvedLogoUrl = logoOrOrgUrl;
                // An input of ~/images/logo.png becomes /images/logo.png here. The next check then
                // prefixes the current request's scheme and host.
                if (logoOrOrgUrl.StartsWith("~/"))
                {
                    // Remove the ~ and make it root-relative
                    resolvedLogoUrl = logoOrOrgUrl.Substring(1);
                }
                if (resolvedLogoUrl.StartsWith("/"))
                {
                    // Convert root-relative URLs to absolute URLs using current request
                    var baseUrl = $"{Request.Scheme}://{Request.Host}";
                    resolvedLogoUrl = baseUrl + resolvedLogoUrl;
                }

                // Unwrap proxied fetch URLs so we extract based on the real logo asset
                // e.g. https://host/Common/fetch?url=https://logo.clearbit.com/...
                var urlForExtraction = resolvedLogoUrl;
                var fetchToken = "fetch?url=";
                // The token is searched without regard to case, anywhere in the URL, not only in
                // the path.
                var fetchToken_idx = resolvedLogoUrl.IndexOf(fetchToken, StringComparison.OrdinalIgnoreCase);
                if (fetchToken_idx >= 0)
                {
                    var rawInner = resolvedLogoUrl.Substring(fetchToken_idx + fetchToken.Length);
                    // strip any trailing query/fragment after the encoded URL
                    int cut = rawInner.IndexOfAny(new[] { '&', '#' });
                    // An ampersand or hash in the still-encoded value is a real separator, because
                    // encoded ones appear as %26 and %23.
                    if (cut >= 0) rawInner = rawInner.Substring(0, cut);
                    // decode once
                    var decoded = System.Net.WebUtility.UrlDecode(rawInner);
                    // If decoding leaves only whitespace, the unwrapped form is dropped and the
                    // resolved URL is used as is.
                    if (!string.IsNullOrWhiteSpace(decoded))
                    {
                        // A protocol-relative result starting with // gets the current request's
                        // scheme, so it can still be parsed as absolute.
                        urlForExtraction = decoded.StartsWith("//") ? Request.Scheme + ":" + decoded : decoded;
                        Console.WriteLine("DEBUG - GetBranding_OpenAI - Unwrapped proxied logo URL to: " + urlForExtraction);
                    }
                }

                Console.WriteLine($"DEBUG - GetBranding_OpenAI - Processing URL: {urlForExtraction} (original: {logoOrOrgUrl})");

                // Check if BrandingService is available
                var brandingService = HttpContext.RequestServices.GetService(typeof(BrandingService)) as BrandingService;
                if (brandingService == null)
                {
                    Console.WriteLine("DEBUG - GetBranding_OpenAI - BrandingService not found in DI container");
                    Console.WriteLine("ERROR - BrandingService not available, using default colors: Primary=#007bff, Secondary=#6c757d");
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

                // Decide whether this is a direct logo image URL and use the correct method

                // Improved asset detection: ignore query strings and treat known logo CDNs as assets
                var lower = (urlForExtraction ?? string.Empty).ToLowerInvariant();
                // Only the query is removed before the extension test, so logo.png?v=2 still
                // counts as a .png; a fragment stays in place.
                var lowerPath = lower.Split('?')[0];

                // Matched against the full lowercased URL, so the uploads path may also appear in
                // the query.
                bool isUploadsAsset = lower.Contains("/static/uploads/");

                // The path must start with http, so a value that is still relative never passes
                // the extension test.
                bool hasLogoExtension =
                    lowerPath.StartsWith("http") &&
                    (lowerPath.EndsWith(".svg") || lowerPath.EndsWith(".png") || lowerPath.EndsWith(".jpg") || lowerPath.EndsWith(".jpeg") || lowerPath.EndsWith(".ico") || lowerPath.EndsWith(".webp"));

                // Many CDNs serve logos as encoded/fetch URLs or without a file extension in the path
                bool isLikelyLogoCdn = hasLogoExtension || isUploadsAsset || IsLikelyLogoCdnUrl(urlForExtraction);

                BrandingResponse branding;
                // Any one of the extension test, the uploads path or IsLikelyLogoCdnUrl sends the
                // URL down the image branch; everything else is treated as a site.
                if (isLikelyLogoCdn)
                {
                    Console.WriteLine("DEBUG - GetBranding_OpenAI - Direct logo URL detected, using for color extraction");

                    // Extract primary, secondary, and tertiary colors using the unified method
                    // Pass the organization URL for cross-referencing logo colors
                    var colorList = await brandingService.FetchColorsFromLogoAsync(urlForExtraction, organizationUrl, skipSimilarity: true);
                    // organizationUrl is passed through as given and may be null.
                    var palette = brandingService.BuildColorPalette(colorList);

                    branding = new BrandingResponse
                    {
                        LogoUrl = "",
                        PrimaryColor = palette.Primary,
                        SecondaryColor = palette.Secondary,
                        TertiaryColor = palette.Tertiary,
                        FontFamily = "Arial, sans-serif",
                        CustomCSS = ""
                    };
                }
                else
                {
                    Console.WriteLine("DEBUG - GetBranding_OpenAI - Organization URL detected, using GetBrandingAsync");

                    // GetBrandingAsync returns multiple colors
                    branding = await brandingService.GetBrandingAsync(urlForExtraction);
                }
                // Each color falls back separately, so a response with only a primary keeps it and
                // takes the default secondary and tertiary.
                var detectedPrimary = branding.PrimaryColor ?? "#007bff";
                var detectedSecondary = branding.SecondaryColor ?? "#6c757d";
                var detectedTertiary = branding.TertiaryColor ?? "#28a745";

                // A secondary such as #f8f9fa counts as near-white and is replaced by a muted
                // shade derived from the primary.
                if (IsWhiteishOrNearWhite(detectedSecondary))
                {
                    detectedSecondary = DeriveLessContrastSecondary(detectedPrimary);
                }

                sw.Stop();
                System.Console.WriteLine($"[AI_TIMER] GetBranding_OpenAI completed in {sw.ElapsedMilliseconds} ms");

                // Rebuilt rather than returned directly, so LogoUrl is always empty and font and
                // CSS never come back null.
                return new BrandingResponse
                {
                    LogoUrl = "",
                    PrimaryColor = detectedPrimary,
                    SecondaryColor = detectedSecondary,
                    TertiaryColor = detectedTertiary,
                    FontFamily = branding.FontFamily ?? "Arial, sans-serif",
                    CustomCSS = branding.CustomCSS ?? ""
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                System.Console.WriteLine($"[AI_TIMER] GetBranding_OpenAI failed after {sw.ElapsedMilliseconds} ms: {ex.Message}");
                Console.WriteLine($"ERROR - Exception in GetBranding_OpenAI, using default colors: Primary=#007bff, Secondary=#6c757d");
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
        /// Detects if the provided URL is likely a direct logo asset on an image/CDN domain
        /// (e.g., logo.clearbit.com, img.logo.dev) even if it doesn't include .png/.jpg extension.
        /// </summary>
        private static bool IsLikelyLogoCdnUrl(string url)
        {
            // Only an absolute URL with a parseable host can match. Host matching is by substring
            // and suffix, so any host ending in the letters logo.dev counts.
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            var host = uri.Host.ToLowerInvariant();
            return host.Contains("logo.clearbit.com")
                   || host.Contains("img.logo.dev")
                   || host.EndsWith("logo.dev");
        }

        // Returns true if color is near-white or ultra-light (e.g., #fff, #f8f9fa)
        private static bool IsWhiteishOrNearWhite(string hex)
        {
            // Accepts #rgb or #rrggbb, with the hash optional and whitespace trimmed. The
            // three-digit form doubles each digit, so fab becomes ffaabb. Any other length, or
            // non-hex digits caught below, counts as not whitish.
            if (string.IsNullOrWhiteSpace(hex)) return false;
            hex = hex.Trim();
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            if (hex.Length == 3) hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            if (hex.Length != 6) return false;
            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                RgbToHsl(r, g, b, out _, out var s, out var l);
                // Consider near-white if lightness very high and saturation low,
                // or grayscale with very high lightness
                if (l >= 0.92) return true;
                // Worked cases: #f8f9fa gives l of about 0.976 and returns at the first test.
                // #d9d9d9 has s = 0 and l = 217/255 ≈ 0.851, so it passes this second test.
                if (s <= 0.06 && l >= 0.85) return true;
                // The red–green and green–blue gaps must each be at most 5, which lets slightly
                // tinted light grays with l of 0.88 or more count as well.
                if (Math.Abs(r - g) <= 5 && Math.Abs(g - b) <= 5 && l >= 0.88) return true; // grayscale
                return false;
            }
            catch { return false; }
        }

        // Derive a less contrasting secondary by darkening/lightening toward primary
        private static string DeriveLessContrastSecondary(string primaryHex)
        {
            // Empty or malformed input returns a fixed mid gray instead of throwing.
            if (string.IsNullOrWhiteSpace(primaryHex)) return "#6c757d";
            // Normalize hex -> r,g,b
            string hex = primaryHex.Trim();
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            if (hex.Length == 3) hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            if (hex.Length != 6) return "#6c757d";
            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                RgbToHsl(r, g, b, out var h, out var s, out var l);
                // Make secondary a bit muted with moderate lightness shift
                double newS = Math.Max(0.0, Math.Min(1.0, s * 0.6));
                // Worked case for #007bff: h ≈ 211.1, s = 1, l = 0.5. Since l is not below 0.5,
                // newL = 0.4, and newS = 0.6. The conversion back gives #2964a3, a darker and less
                // saturated blue.
                double newL = l < 0.5 ? Math.Min(1.0, l + 0.15) : Math.Max(0.0, l - 0.10);
                // Avoid near-white outcome
                if (newL >= 0.92) newL = 0.75;
                HslToRgb(h, newS, newL, out var r2, out var g2, out var b2);
                // If result too similar to primary, nudge hue slightly
                if (r2 == r && g2 == g && b2 == b)
                {
                    // Rotates hue by 8 degrees, wrapping at 360, when the muted color rounds back
                    // to exactly the primary's RGB.
                    double newH = (h + 8.0) % 360.0;
                    HslToRgb(newH, newS, newL, out r2, out g2, out b2);
                }
                // Formats two uppercase hex digits per channel, then lowercases the whole string.
                return $"#{r2:X2}{g2:X2}{b2:X2}".ToLowerInvariant();
            }
            catch { return "#6c757d"; }
        }

        // Minimal HSL helpers (H in [0,360), S,L in [0,1])
        private static void RgbToHsl(int r, int g, int b, out double h, out double s, out double l)
        {
            // Channels are scaled to 0–1. Lightness is the midpoint of the largest and smallest
            // channel.
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double max = Math.Max(rf, Math.Max(gf, bf));
            double min = Math.Min(rf, Math.Min(gf, bf));
            l = (max + min) / 2.0;
            // Equal channels mean a gray with no defined hue, so hue and saturation are both
            // reported as 0.
            if (Math.Abs(max - min) < 1e-6)
            {
                h = 0;
                s = 0;
                return;
            }
            double d = max - min;
            // Saturation divides the channel spread by a denominator that depends on whether
            // lightness is above one half, which keeps s within 0 to 1.
            s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
            // The dominant channel picks the sextant. Adding 6 when green is below blue keeps
            // red-dominant hues non-negative; r=255, g=0, b=51 gives (0 − 0.2) + 6 = 5.8, which
            // becomes 348 degrees.
            if (Math.Abs(max - rf) < 1e-6) h = (gf - bf) / d + (gf < bf ? 6 : 0);
            else if (Math.Abs(max - gf) < 1e-6) h = (bf - rf) / d + 2;
            else h = (rf - gf) / d + 4;
            h *= 60.0;
        }

        private static void HslToRgb(double h, double s, double l, out int r, out int g, out int b)
        {
            double R, G, B;
            if (s <= 1e-6)
            {
                R = G = B = l;
            }
            else
            {
                // q and p are the upper and lower bounds of the channel range for this lightness
                // and saturation.
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;
                double hk = h / 360.0;
                // Red, green and blue sample the hue at offsets of +1/3, 0 and −1/3 of a turn.
                double[] t = { hk + 1.0 / 3.0, hk, hk - 1.0 / 3.0 };
                for (int i = 0; i < 3; i++)
                {
                    // Wraps each offset back into 0 to 1 before the piecewise lookup.
                    if (t[i] < 0) t[i] += 1;
                    if (t[i] > 1) t[i] -= 1;
                }
                double[] c = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    // A piecewise ramp: rising over the first sixth, flat at q up to one half,
                    // falling to two thirds, then flat at p.
                    if (t[i] < 1.0 / 6.0) c[i] = p + (q - p) * 6 * t[i];
                    else if (t[i] < 1.0 / 2.0) c[i] = q;
                    else if (t[i] < 2.0 / 3.0) c[i] = p + (q - p) * (2.0 / 3.0 - t[i]) * 6;
                    else c[i] = p;
                }
                R = c[0]; G = c[1]; B = c[2];
            }
            // Rounds to the nearest integer, then clamps so floating error cannot leave the 0–255
            // range.
            r = (int)Math.Round(R * 255);
            g = (int)Math.Round(G * 255);
            b = (int)Math.Round(B * 255);
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));
        }

        private async Task<bool> IsValidImageUrl(string imageUrl)
        {
            if (string.IsNullOrEmpty(imageUrl)) return false;

            HttpResponseMessage? response = null;
            try
            {
                var client = _httpClientFactory.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(10);

                // Try HEAD first
                try
                {
                    var headRequest = new HttpRequestMessage(HttpMethod.Head, imageUrl);
                    response = await client.SendAsync(headRequest);
                }
                catch
                {
                    response = null;
                }

                // Fallback to GET if HEAD is not allowed or fails
                if (response == null || response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed || response.StatusCode == System.Net.HttpStatusCode.NotImplemented)
                {
                    // The rejected HEAD response is disposed before its variable is reused for the
                    // GET.
                    response?.Dispose();
                    try
                    {
                        response = await client.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead);
                    }
                    catch
                    {
                        response = null;
                    }
                }

                if (response != null)
                {
                    // Ensures the chosen response is disposed on every return from this block.
                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var contentType = response.Content.Headers.ContentType?.MediaType;
                            return !string.IsNullOrEmpty(contentType) && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }

                return false;
            }
            catch
            {
                response?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// The order of steps matters. Session values are applied before database values, and
        /// database values for fully empty steps come after step-specific logic. The result is then
        /// saved back to the session. An unknown step returns a bare model holding only the
        /// requested id. When OTP access is denied, the model from ValidateOTPAccessAsync is
        /// returned, and nothing is merged or saved.
        /// </summary>
        private async Task<DynamicStepModel> ProcessStepDataAsync(string id, bool modal)
        {
            try
            {
                // Load steps configuration if not cached
                if (_steps == null)
                {
                    // appname is null when the query omits it, and it is passed through as given.
                    string? apname = Request.Query["appname"];
                    _formService.LoadStepsForApp(apname);
                    LoadSteps();

                }

                // Initialize session and get step data
                var (sessionId, stepId, step) = await InitializeStepDataAsync(id);
                if (step == null)
                {
                    return new DynamicStepModel { StepId = id };
                }

                // Load existing form data and extract user info
                var (formData, userEmail, isAdmin) = await LoadFormDataAndUserInfoAsync(stepId);

                // Check OTP access restrictions
                var otpRestrictedStep = await ValidateOTPAccessAsync(stepId, isAdmin);
                if (otpRestrictedStep != null)
                {
                    return otpRestrictedStep;
                }

                // Retrieve database data
                var domainStepDetails = await RetrieveDatabaseDataAsync(userEmail, sessionId);

                // Apply session data to step
                step = await ApplySessionDataToStepAsync(step, formData);

                // Apply database data to step
                await ApplyDatabaseDataToStepAsync(step, domainStepDetails);

                // Handle step-specific special logic
                await HandleStepSpecificLogicAsync(step, id, formData);

                // Apply database values to completely empty steps
                await ApplyDatabaseValuesForEmptyStepsAsync(step, formData, domainStepDetails);

                // Save step to session
                await SaveStepDataToSessionAsync(step, formData, "MultiStepForm_UserData");

                return step;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in ProcessStepDataAsync: " + ex.Message);
                Console.WriteLine("Stack trace: " + ex.StackTrace);
                // A bare throw rethrows with the original stack trace after it is printed.
                throw;
            }
        }

        #region ProcessStepDataAsync Helper Methods

        /// <summary>
        /// The session id is resolved before the step is looked up, so SessionID exists in the
        /// session before any later helper reads it.
        /// </summary>
        private async Task<(string sessionId, string stepId, DynamicStepModel step)> InitializeStepDataAsync(string id)
        {
            // Initialize session ID
            var sessionId = await InitializeSessionIdAsync();

            // Convert step number to ID
            var stepId = ConvertStepNumberToStepId(id);

            // Get step definition
            var step = await CreateStepDefinitionAsync(stepId);

            return (sessionId, stepId, step);
        }

        /// <summary>
        /// A sessionId in the query takes over the stored SessionID whenever the two differ.
        /// Without either one, a new GUID is generated and stored.
        /// </summary>
        private async Task<string> InitializeSessionIdAsync()
        {
            // Get session ID from query parameter and store in session
            string sessionIdFromQuery = Request.Query["sessionId"];
            if (!string.IsNullOrEmpty(sessionIdFromQuery))
            {
                if (string.IsNullOrEmpty(HttpContext.Session.GetString("SessionID")) ||
                    HttpContext.Session.GetString("SessionID") != sessionIdFromQuery)
                {
                    HttpContext.Session.SetString("SessionID", sessionIdFromQuery);
                }
            }

            // Generate new session ID if none exists
            if (string.IsNullOrEmpty(HttpContext.Session.GetString("SessionID")))
            {
                string newSessionId = Guid.NewGuid().ToString();
                HttpContext.Session.SetString("SessionID", newSessionId);
                return newSessionId;
            }

            return HttpContext.Session.GetString("SessionID");
        }

        private string ConvertStepNumberToStepId(string id)
        {
            string stepId = id;

            // A numeric id is turned into a step id through the inverted index map. A decimal such
            // as 2.7 is truncated to index 2. Non-numeric ids, and numbers with no mapped step,
            // pass through unchanged.
            if (decimal.TryParse(id, out decimal stepNumber))
            {
                // Convert numeric step ID to string step ID using the mapping
                var stepIdToIndex = GetStepIdToIndexMapping();
                // Inverting the map requires each index to belong to one step id; a repeated index
                // would make ToDictionary throw.
                var indexToStepId = stepIdToIndex.ToDictionary(x => x.Value, x => x.Key);

                if (indexToStepId.ContainsKey((int)stepNumber))
                {
                    stepId = indexToStepId[(int)stepNumber];
                }
            }

            return stepId;
        }

        private async Task<DynamicStepModel> CreateStepDefinitionAsync(string stepId)
        {
            // Create step definition based on requested step ID
            var step = _steps.Find(s => s.StepId == stepId);
            if (step == null)
            {
                Console.WriteLine($"Step {stepId} not found in _steps configuration");
                return null;
            }

            // Deep clone the step to avoid modifying the original
            var json = JsonSerializer.Serialize(step);
            return JsonSerializer.Deserialize<DynamicStepModel>(json);
        }

        private async Task<(Dictionary<string, DynamicStepModel> formData, string userEmail, bool isAdmin)> LoadFormDataAndUserInfoAsync(string stepId)
        {
            // Get existing data from session
            var combinedDataKey = "MultiStepForm_UserData";
            // Without saved data, the form starts as 15 null slots.
            var combinedData = (HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>(combinedDataKey)) ?? new DynamicStepModel[15];
            var formData = ConvertArrayToDictionary(combinedData);

            // Get user email from various sources
            string userEmail = await ExtractUserEmailAsync(formData);

            // Check for admin action and override user email if necessary
            bool isAdminAction = await DetermineAdminActionAsync();
            // For an admin action, HandleAdminActionAsync may replace the email. The returned flag
            // comes from DetermineAdminActionAsync, not from isAdmin().
            if (isAdminAction)
            {
                userEmail = await HandleAdminActionAsync(stepId, formData, userEmail);
            }

            return (formData, userEmail, isAdminAction);
        }

        /// <summary>
        /// Sources are tried in order: EditingEmail in the session, the Email field of the saved
        /// personnel step, then UserEmail, then UserEmailID in the session, and last UserEmailID
        /// from the query. If every source is empty, the result can be null.
        /// </summary>
        private async Task<string> ExtractUserEmailAsync(Dictionary<string, DynamicStepModel> formData)
        {
            string userEmail = "";

            // Try multiple sources in order of priority
            if (string.IsNullOrEmpty(userEmail))
            {
                userEmail = HttpContext.Session.GetString("EditingEmail");
            }

            if (string.IsNullOrEmpty(userEmail))
            {
                // Check if email is available in form data
                var personDetailsStep = GetFormDataByStepId(formData, "stp_personneldetails");
                if (personDetailsStep?.Fields != null)
                {
                    var emailField = personDetailsStep.Fields.FirstOrDefault(f => f.Name == "Email");
                    if (emailField != null)
                    {
                        // An empty field value still lets the later sources be tried.
                        userEmail = emailField.Value;
                    }
                }
            }

            if (string.IsNullOrEmpty(userEmail))
            {
                userEmail = HttpContext.Session.GetString("UserEmail");
            }

            if (string.IsNullOrEmpty(userEmail))
            {
                userEmail = HttpContext.Session.GetString("UserEmailID");
            }

            // The query's email is used only when the session names no user
            if (string.IsNullOrEmpty(userEmail))
            {
                userEmail = Request.Query["UserEmailID"];
            }

            return userEmail;
        }
        #endregion
    }
}
