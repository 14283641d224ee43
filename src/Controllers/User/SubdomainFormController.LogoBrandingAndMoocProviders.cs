/*
 * Collects per-request branding and learning-provider data for the subdomain form and pushes the
 * results into the field model, ViewBag and session. The branding method calls the branding API
 * and falls back through each failure case. When allowed, it asks a resolved branding service for
 * a preferred logo and for colours from a WEBP logo. It ends with a placeholder URL and a JSON
 * decision log. The provider method sweeps the posted form in four passes into one de-duplicated
 * list, which it stores in session both as a JSON array and as its first entry.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.User;
namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Fills the logo field with a logo URL and records each decision in a log that ends up in
        /// ViewBag as JSON. The optional reason is appended to that log only when an organization
        /// URL is present. No exception from the API or the preferred-logo service escapes this
        /// method.
        /// </summary>
        private async Task ApplyBrandingToFieldAsync(FieldModel logoField, string orgUrl, CancellationToken cancellationToken, string? reason = null)
        {
            // A null field makes the method return before any ViewBag keys are written.
            if (logoField == null) return;

            // Every branch below assigns this response, so the code after the if/else can read it
            // without a null check.
            BrandingResponse apiLogoResponse;
            // Validate orgUrl is not null or empty
            if (string.IsNullOrWhiteSpace(orgUrl))
            {
                // With no organization URL, the API call, the reason, the processed entry and
                // preferred selection are all skipped. Control goes straight to the placeholder
                // fallback, so the log holds just this entry plus the placeholder entry.
                Console.WriteLine("[BRANDING] Warning: Organization URL is empty or null");
                var emptyResponse = new BrandingResponse { LogoUrl = null };
                emptyResponse.LogoDecisionLog = new List<string> { "[Step12] Organization URL missing. Unable to fetch logo." };
                apiLogoResponse = emptyResponse;
            }
            else
            {
                // Get AI-based logo from API
                Console.WriteLine($"[BRANDING] Step 12 - Calling branding API to get AI-based logo");
                // Respect already-requested cancellation to avoid immediate "A task was canceled" errors in Production.
                if (cancellationToken.IsCancellationRequested && string.Equals(_env.EnvironmentName, "Production", StringComparison.OrdinalIgnoreCase))
                {
                    // This early exit applies only when the environment name is Production,
                    // ignoring case. In other environments the call is still made and a cancelled
                    // token surfaces as the OperationCanceledException caught below.
                    Console.WriteLine("[BRANDING] Step 12 - Cancellation already requested before GetBranding; skipping branding API call in Production.");
                    var skip = new BrandingResponse { LogoUrl = null };
                    skip.LogoDecisionLog = new List<string> { "[Step12] Branding API call skipped due to timeout/cancellation in Production." };
                    apiLogoResponse = skip;
                }
                else
                {
                    try
                    {
                        // Use cancellationToken from form submission
                        apiLogoResponse = await GetBranding(orgUrl, cancellationToken);
                        // A null result is swapped for an empty response so the log and URL checks
                        // below can dereference it.
                        apiLogoResponse ??= new BrandingResponse();
                    }
                    catch (OperationCanceledException)
                    {
                        // This catch must stay above the general one, since
                        // OperationCanceledException derives from Exception and would otherwise be
                        // logged as a failure.
                        Console.WriteLine("[BRANDING] Step 12 - GetBranding timed out");
                        var timeout = new BrandingResponse { LogoUrl = null };
                        timeout.LogoDecisionLog = new List<string> { "[Step12] Branding API call timed out." };
                        apiLogoResponse = timeout;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[BRANDING] Step 12 - GetBranding failed: {ex.Message}");
                        var failure = new BrandingResponse { LogoUrl = null };
                        failure.LogoDecisionLog = new List<string> { $"[Step12] Branding API call failed: {ex.Message}." };
                        apiLogoResponse = failure;
                    }
                }

                // The API may return a response without a log, so the list is created here before
                // any Add.
                apiLogoResponse.LogoDecisionLog ??= new List<string>();
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    apiLogoResponse.LogoDecisionLog.Add(reason!);
                }
                // A URL counts as usable only if it is non-blank and contains neither
                // "placeholder" nor "default" in any case. For example, ".../Default_Logo.png" is
                // treated as unusable.
                apiLogoResponse.LogoDecisionLog.Add("[Step12] Branding API response processed.");
                // Case is ignored here as in the Production skip check below.
                if (!string.IsNullOrWhiteSpace(apiLogoResponse.LogoUrl) &&
                    !apiLogoResponse.LogoUrl.Contains("placeholder", StringComparison.OrdinalIgnoreCase) &&
                    !apiLogoResponse.LogoUrl.Contains("default", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[BRANDING] API logo fetched: {apiLogoResponse.LogoUrl}");
                    apiLogoResponse.LogoDecisionLog.Add($"[Step12] API returned logo: {apiLogoResponse.LogoUrl}");
                }
                else
                {
                    Console.WriteLine($"[BRANDING] API did not provide a usable logo, will attempt alternate sources.");
                }

                // Skip expensive preferred-logo selection and scraping when cancellation is already requested
                if (cancellationToken.IsCancellationRequested)
                {
                    // When the token is already cancelled, no ViewBag logo keys are set here, and
                    // the original URL later falls back to the final field value.
                    Console.WriteLine("[BRANDING] Step 12 - Cancellation requested; skipping preferred logo selection to avoid timeout.");
                }
                else
                {
                    // Preferred selection is skipped only in Production with a usable API logo, or
                    // on cancellation. For example, in Development a usable API logo still goes
                    // through selection and may be replaced.
                    var isProduction = string.Equals(_env.EnvironmentName, "Production", StringComparison.OrdinalIgnoreCase);

                    // In Production, only scrape when API failed; in Development always scrape
                    var skipPreferredSelection = (isProduction &&
                        !string.IsNullOrWhiteSpace(apiLogoResponse.LogoUrl) &&
                        !apiLogoResponse.LogoUrl.Contains("placeholder", StringComparison.OrdinalIgnoreCase) &&
                        !apiLogoResponse.LogoUrl.Contains("default", StringComparison.OrdinalIgnoreCase)) ||
                        cancellationToken.IsCancellationRequested;

                    if (!skipPreferredSelection)
                    {
                        try
                        {
                            // The service is resolved from the request's container. If it is not
                            // registered, the cast yields null and the whole selection and colour
                            // step is skipped silently.
                            var brandingService = HttpContext.RequestServices.GetService(typeof(BrandingService)) as BrandingService;
                            if (brandingService != null)
                            {
                                // The API's URL is kept before any replacement so ViewBag can
                                // expose both the original and the selected logo.
                                var originalLogoUrl = apiLogoResponse.LogoUrl;
                                string? preferredLogoUrl = null;

                                // This inner try means a failing selection keeps the API's URL
                                // instead of abandoning the WEBP colour step.
                                try
                                {
                                    // The same decision-log list that is serialized into ViewBag
                                    // at the end is passed in here.
                                    preferredLogoUrl = await brandingService.SelectPreferredLogoAsync(
                                        orgUrl,
                                        originalLogoUrl,
                                        apiLogoResponse.LogoDecisionLog);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"[BRANDING] Error selecting preferred logo: {ex.Message}");
                                }

                                // An empty or null preferred URL leaves the API's URL in place.
                                if (!string.IsNullOrEmpty(preferredLogoUrl))
                                {
                                    apiLogoResponse.LogoUrl = preferredLogoUrl;
                                    apiLogoResponse.LogoDecisionLog?.Add($"[Step12] Preferred logo selected: {preferredLogoUrl}");
                                    Console.WriteLine($"[BRANDING] Preferred logo selected: {preferredLogoUrl} (original: {(originalLogoUrl ?? "null")})");
                                }

                                // Check if WEBP logo is available for color extraction
                                var logoUrlToCheck = apiLogoResponse.LogoUrl;
                                // Only URLs ending in ".webp", in any case, trigger colour
                                // extraction. For example, "logo.WEBP" qualifies and "logo.png"
                                // does not.
                                if (!string.IsNullOrEmpty(logoUrlToCheck) && logoUrlToCheck.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        // Colours are joined with ", ", so a result of two entries
                                        // a and b becomes "a, b". A null or empty result stores an
                                        // empty string.
                                        var webpColors = await brandingService.FetchColorsFromLogoAsync(logoUrlToCheck, null, true);

                                        // Ensure colors from WEBP are bound for the form so the Branding panel shows them
                                        ViewBag.Branding_WebpColors = (webpColors != null && webpColors.Count > 0)
                                            ? string.Join(", ", webpColors)
                                            : string.Empty;

                                        Console.WriteLine($"[BRANDING] Colors extracted from WEBP: {ViewBag.Branding_WebpColors}");
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine($"[BRANDING] Error extracting colors from WEBP: {ex.Message}");
                                    }
                                }

                                // Final logo URL selection (prefer selected over API's original)
                                ViewBag.Branding_OriginalLogoUrl = originalLogoUrl ?? preferredLogoUrl;
                                // This value is overwritten by the final field value after the
                                // placeholder fallback.
                                ViewBag.Branding_SelectedLogoUrl = apiLogoResponse.LogoUrl ?? preferredLogoUrl ?? originalLogoUrl;
                                if (!string.IsNullOrEmpty(apiLogoResponse.LogoDevUrl))
                                {
                                    ViewBag.Branding_LogoDevUrl = apiLogoResponse.LogoDevUrl;
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches failures outside the inner try blocks, such as resolving the
                            // service or writing ViewBag, so the fallback below still runs.
                            Console.WriteLine($"[BRANDING] Error selecting preferred logo: {ex.Message}");
                        }
                    }
                }
            }

            // This fallback is reached on every path, including a missing organization URL,
            // cancellation and API failure.
            if (string.IsNullOrWhiteSpace(apiLogoResponse.LogoUrl))
            {
                apiLogoResponse.LogoUrl = "/images/logo_placeholder.png";
                apiLogoResponse.LogoDecisionLog?.Add("[Step12] All logo fetch attempts failed. Using placeholder logo.");
            }
            // The field's value and its AI logo URL always hold the same final URL.
            logoField.Value = apiLogoResponse.LogoUrl;
            logoField.AILogoURL = logoField.Value;
            ViewBag.Branding_SelectedLogoUrl = logoField.Value;
            // Fills the original URL when it was never set or was set to null. For example, with
            // no API logo and no preferred logo, both are null and the placeholder becomes the
            // original.
            if (ViewBag.Branding_OriginalLogoUrl == null)
            {
                ViewBag.Branding_OriginalLogoUrl = logoField.Value;
            }

            try
            {
                var decisionLog = apiLogoResponse.LogoDecisionLog ?? new List<string>();
                // The log becomes a JSON array of strings. If serialization throws, an empty JSON
                // array string is used.
                ViewBag.Branding_LogoDecisionLog = JsonSerializer.Serialize(decisionLog);
            }
            catch
            {
                ViewBag.Branding_LogoDecisionLog = "[]";
            }
        }

        // Method to capture MOOC providers from form submission
        private async Task CaptureAllMOOCProvidersFromForm()
        {
            // Any exception, including reading Form on a request without form content, is only
            // logged, and the session is left untouched.
            try
            {
                Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Capturing all MOOC providers from form submission");
                // List order is discovery order across the passes, and the first entry becomes the
                // single-provider session value.
                var capturedProviders = new List<string>();

                // Get form data
                var form = HttpContext.Request.Form;
                Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Form has {form.Keys.Count} keys");

                // Log all form keys and values for debugging
                foreach (var key in form.Keys)
                {
                    // StringValues.ToString joins multiple values for one key with commas.
                    var value = form[key].ToString();
                    Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Form key: {key}, value: {value}");
                }

                // First try standard form value handling
                foreach (var key in form.Keys.Where(k => k != "moocproviders_all"))
                {
                    // Each value of a multi-valued key is checked separately against a fixed set
                    // of names. The comparison is exact and case-sensitive, so "udemy" or " Udemy"
                    // does not match.
                    foreach (var value in form[key])
                    {
                        var valueStr = value.ToString();
                        if (!string.IsNullOrEmpty(valueStr))
                        {
                            // Check for provider names directly (a value that is a provider's name, not one that mentions it)
                            if (valueStr == "LinkedIn Learning" || valueStr == "LinkedIn" ||
                                valueStr == "Udemy" || valueStr == "Coursera" ||
                                valueStr == "Go1" || valueStr == "Pluralsight" ||
                                valueStr == "Zobble" || valueStr == "HBR" ||
                                valueStr == "Percipio")
                            {
                                // De-duplication uses case-sensitive list equality across all
                                // passes.
                                if (!capturedProviders.Contains(valueStr))
                                {
                                    capturedProviders.Add(valueStr);
                                    Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Found provider: {valueStr}");
                                }
                            }
                        }
                    }
                }

                // Special field name pattern check to catch hidden form fields
                foreach (var key in form.Keys)
                {
                    // Check for special field names that might contain MOOC providers
                    if (key != null && key != "moocproviders_all" && (key.Contains("mooc") || key.Contains("provider")))
                    {
                        // Any key whose name contains "mooc" or "provider", case-sensitively,
                        // contributes its whole value without checking it against the names.
                        // Multiple values are added as one comma-joined entry, for example "A,B".
                        var value = form[key].ToString();
                        if (!string.IsNullOrEmpty(value) && !capturedProviders.Contains(value))
                        {
                            capturedProviders.Add(value);
                            Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Found provider in key {key}: {value}");
                        }
                    }
                }

                // Final attempt - check for hidden inputs with specific naming pattern
                for (int i = 0; i < 10; i++)
                {
                    // Only suffixes 0 through 9 are probed, so a field like moocprovider_10 is
                    // never read by this pass.
                    var fieldName = $"moocprovider_{i}";
                    if (form.ContainsKey(fieldName))
                    {
                        var providerValue = form[fieldName].ToString();
                        if (!string.IsNullOrEmpty(providerValue) && !capturedProviders.Contains(providerValue))
                        {
                            capturedProviders.Add(providerValue);
                            Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Found provider in hidden field {fieldName}: {providerValue}");
                        }
                    }
                }

                // Check for all providers field (set by our UI JavaScript)
                if (form.ContainsKey("moocproviders_all"))
                {
                    var allProviders = form["moocproviders_all"].ToString();
                    if (!string.IsNullOrEmpty(allProviders))
                    {
                        // Split by comma in case we have multiple providers
                        var providers = allProviders.Split(',');
                        foreach (var provider in providers)
                        {
                            // Each comma-separated piece is trimmed and blanks are dropped. For
                            // example, "A, B,,C" yields A, B and C in that order.
                            var trimmedProvider = provider.Trim();
                            if (!string.IsNullOrEmpty(trimmedProvider) && !capturedProviders.Contains(trimmedProvider))
                            {
                                capturedProviders.Add(trimmedProvider);
                                Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Found provider in all providers field: {trimmedProvider}");
                            }
                        }
                    }
                }

                // Save providers to session for preview
                if (capturedProviders.Count > 0)
                {
                    // Add all providers to session storage
                    var providersJson = JsonSerializer.Serialize(capturedProviders);
                    // For example, captured A and B are stored as ["A","B"] here and as A under
                    // the single-provider key.
                    HttpContext.Session.SetString("SelectedMOOCProviders", providersJson);

                    // Also set the single provider for backward compatibility
                    HttpContext.Session.SetString("SelectedMOOCProvider", capturedProviders.First());

                    Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Successfully captured {capturedProviders.Count} providers: {string.Join(", ", capturedProviders)}");
                }
                else
                {
                    // When nothing is found, existing session values from an earlier submission
                    // stay as they were.
                    Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] No MOOC providers found in form data");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CaptureAllMOOCProvidersFromForm] Error: {ex.Message}");
            }
        }
    }
}
