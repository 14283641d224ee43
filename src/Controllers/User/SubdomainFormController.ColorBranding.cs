/*
 * Picks the three brand colors for the color-branding step of the subdomain form. It reads the
 * organization website URL and the platform logo URL from other steps in the form data, using the
 * AI logo URL when the logo field is blank. If any color field on the step already holds a value
 * other than blank, #000000, #ffffff or #cccccc, the fields are left as they are. Otherwise it
 * calls GetBranding_OpenAI, records how long the call took, turns the returned colors into a
 * palette and writes it by position into PrimaryColor, SecondaryColor and TertiaryColor. When the
 * AI result lacks a primary or secondary color, fixed defaults are written instead; all changes
 * are made in place on the step's field objects.
 */
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Models.User;
using System.Text.Json;
using Violet.API.DataHelper;
using Violet.API.DataAccessLayer;
using System.Diagnostics;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Services;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Handles step 13 branding logic by fetching colors from AI and applying them to the step's color fields.
        /// </summary>
        /// <param name="formData">The complete form data dictionary</param>
        /// <param name="step">The current step being processed</param>
        /// <returns>A task representing the asynchronous operation</returns>
        private async Task HandleStep13ColorBrandingAsync(Dictionary<string, DynamicStepModel> formData, DynamicStepModel step)
        {
            // A null step, field list, field or value at any point in the chain yields an empty
            // string, so later code never sees null here.
            var orgWebsiteUrl = GetFormDataByStepId(formData, "stp_organizationdetails")?.Fields?.FirstOrDefault(f => f.Name == "Organizationwebsiteurl")?.Value ?? "";

            // Also check for a logo URL from Step 5 (stp_logoforyourplatformdetails) or from AI-generated logos.
            var logoUrl = GetFormDataByStepId(formData, "stp_logoforyourplatformdetails")?.Fields?.FirstOrDefault(f => f.Name == "PlatformLogo")?.Value ?? "";
            
            // Check for AI-generated logo data if direct URL is empty
            if (string.IsNullOrWhiteSpace(logoUrl)) {
                // The same PlatformLogo field is looked up again only to read its AILogoURL, which
                // is used when the field's own Value is blank.
                var platformLogoField = GetFormDataByStepId(formData, "stp_logoforyourplatformdetails")?.Fields?.FirstOrDefault(f => f.Name == "PlatformLogo");
                if (!string.IsNullOrWhiteSpace(platformLogoField?.AILogoURL)) {
                    logoUrl = platformLogoField.AILogoURL;
                    Console.WriteLine($"[BRANDING] Step 13 - Using AI logo fallback for color extraction: '{logoUrl}'");
                }
            }
            
            Console.WriteLine($"[BRANDING] Step 13 - Organization URL: '{orgWebsiteUrl}'");
            Console.WriteLine($"[BRANDING] Step 13 - Logo URL: '{logoUrl}'");

            // Check if user has already selected colors (preserve them)
            bool hasUserSelectedColors = false;
            // When the step is null or has no fields, hasUserSelectedColors stays false, so the AI
            // call and its timing still run, but the write-back guards further down find no fields
            // to fill.
            if (step != null && step.Fields != null && step.Fields.Count > 0)
            {
                var primaryColorField = step.Fields.FirstOrDefault(f => f.Name == "PrimaryColor");
                var secondaryColorField = step.Fields.FirstOrDefault(f => f.Name == "SecondaryColor");
                var tertiaryColorField = step.Fields.FirstOrDefault(f => f.Name == "TertiaryColor");
                
                // User has selected colors if any field has a non-default, non-empty value
                var primaryValue = primaryColorField?.Value ?? "";
                var secondaryValue = secondaryColorField?.Value ?? "";
                var tertiaryValue = tertiaryColorField?.Value ?? "";
                
                // Check if values are likely user-selected (not defaults like #000000, #ffffff, #cccccc)
                Console.WriteLine($"[BRANDING] Current color values - Primary: '{primaryValue}', Secondary: '{secondaryValue}', Tertiary: '{tertiaryValue}'");
                // A color counts as chosen when it is non-empty and is not one of the three listed
                // defaults, and any one of the three is enough. For example, Primary "#000000",
                // Secondary "" and Tertiary "#3366cc" give true because of the tertiary value. The
                // comparison is exact and case-sensitive, so "#FFFFFF" counts as a chosen color.
                hasUserSelectedColors = (!string.IsNullOrEmpty(primaryValue) && primaryValue != "#000000" && primaryValue != "#ffffff" && primaryValue != "#cccccc") ||
                                      (!string.IsNullOrEmpty(secondaryValue) && secondaryValue != "#000000" && secondaryValue != "#ffffff" && secondaryValue != "#cccccc") ||
                                      (!string.IsNullOrEmpty(tertiaryValue) && tertiaryValue != "#000000" && tertiaryValue != "#ffffff" && tertiaryValue != "#cccccc");
                Console.WriteLine($"[BRANDING] Has user selected colors: {hasUserSelectedColors}");
                
                // This block only logs; the values are kept because the AI branch below is
                // skipped.
                if (hasUserSelectedColors)
                {
                    Console.WriteLine($"[BRANDING] User has already selected colors, preserving them:");
                    if (primaryColorField != null) Console.WriteLine($"[BRANDING] Primary: {primaryColorField.Value}");
                    if (secondaryColorField != null) Console.WriteLine($"[BRANDING] Secondary: {secondaryColorField.Value}");
                    if (tertiaryColorField != null) Console.WriteLine($"[BRANDING] Tertiary: {tertiaryColorField.Value}");
                }
            }

            // Only fetch AI colors if user hasn't already selected colors
            if (!hasUserSelectedColors)
            {
                Console.WriteLine("[BRANDING] No user colors found, generating AI colors...");
                // Prefer logo for color extraction, fallback to organization URL.
                var colorExtractionUrl = !string.IsNullOrWhiteSpace(logoUrl) ? logoUrl : orgWebsiteUrl;
                Console.WriteLine($"[BRANDING] Using URL for color extraction (logo preferred): '{colorExtractionUrl}'");

                Stopwatch colorExtractionAiStopwatch = Stopwatch.StartNew();
                // The organization URL is always passed as the second argument, even when the logo
                // URL is used as the first.
                var branding = await GetBranding_OpenAI(colorExtractionUrl, orgWebsiteUrl);
                colorExtractionAiStopwatch.Stop();
                Console.WriteLine($"[AI_TIMER] HandleStep13ColorBrandingAsync (GetBranding_OpenAI) {colorExtractionAiStopwatch.ElapsedMilliseconds} ms");
                // Three ViewBag entries hold the same elapsed time for the view; the step timer
                // value is cast to int, and RecordAIStepTimingForEmail is given the same label and
                // duration.
                ViewBag.AIColorExtractionMs = colorExtractionAiStopwatch.ElapsedMilliseconds;
                ViewBag.AIStepTimerMs = (int)colorExtractionAiStopwatch.ElapsedMilliseconds;
                ViewBag.AIStepTimerLabel = "Color extraction";
                RecordAIStepTimingForEmail("Color extraction", colorExtractionAiStopwatch.ElapsedMilliseconds);

                // Both primary and secondary must be non-null to use the AI result; a missing
                // tertiary is allowed, and a null result or missing color sends control to the
                // default-color branch.
                if (branding?.PrimaryColor != null && branding?.SecondaryColor != null)
                {
                    Console.WriteLine($"[BRANDING] AI colors used: Primary={branding.PrimaryColor}, Secondary={branding.SecondaryColor}");
                    
                    // Check if secondary color is white and regenerate a contrasting color
                    string finalSecondaryColor = branding.SecondaryColor;
                    // ToLower makes the check case-insensitive, so "#FFF", "#fff" and "#FFFFFF"
                    // all trigger a replacement secondary derived from the primary.
                    if (branding.SecondaryColor?.ToLower() == "#ffffff" || branding.SecondaryColor?.ToLower() == "#fff")
                    {
                        Console.WriteLine($"[BRANDING] Secondary color is white (#ffffff), generating contrasting color for primary: {branding.PrimaryColor}");
                        // Generate a contrasting color based on primary color
                        finalSecondaryColor = DeriveLessContrastSecondary(branding.PrimaryColor);
                        Console.WriteLine($"[BRANDING] Generated contrasting secondary color: {finalSecondaryColor}");
                    }
                    
                    // Populate color fields in step 13 with AI-generated colors
                    if (step != null && step.Fields != null && step.Fields.Count > 0)
                    {
                        // Build a palette from primary, normalized secondary, and tertiary (or CSS fallback)
                        var colorPalette = new List<string>
                        {
                            branding.PrimaryColor,
                            finalSecondaryColor
                        };

                        // The third palette entry comes from the AI tertiary color, or else from
                        // the first color ExtractColorsFromCSS finds in CustomCSS; if neither
                        // exists, the palette starts with only two entries.
                        if (!string.IsNullOrEmpty(branding.TertiaryColor))
                        {
                            colorPalette.Add(branding.TertiaryColor);
                        }
                        else if (!string.IsNullOrEmpty(branding.CustomCSS))
                        {
                            var cssColors = ExtractColorsFromCSS(branding.CustomCSS);
                            if (cssColors.Count > 0)
                            {
                                colorPalette.Add(cssColors.First());
                            }
                        }

                        // Clean and de-duplicate colors
                        var sanitizedPalette = colorPalette
                            .Where(c => !string.IsNullOrWhiteSpace(c))
                            .Select(c => c.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // Normalize to uppercase and filter invalid hex values
                        var normalizedPalette = sanitizedPalette
                            .Select(NormalizeHexColor)
                            .Where(c => !string.IsNullOrWhiteSpace(c))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // Fallback to ensure we always have a brandable color
                        if (normalizedPalette.Count == 0 && sanitizedPalette.Count > 0)
                        {
                            // Used only when every sanitized color normalized to blank: the first
                            // sanitized color is normalized again and added only if the result is
                            // non-blank.
                            var fallback = NormalizeHexColor(sanitizedPalette.First());
                            if (!string.IsNullOrWhiteSpace(fallback))
                            {
                                normalizedPalette.Add(fallback);
                            }
                        }

                        if (normalizedPalette.Count == 0)
                        {
                            // This guarantees at least one color before the whitish filter; with
                            // it, normalizedPalette.First() in the next fallback cannot throw.
                            normalizedPalette.Add("#1A1A1A");
                        }

                        // Remove white-ish colors
                        var nonWhiteColors = normalizedPalette
                            .Where(c => !IsWhiteishOrNearWhite(c))
                            .ToList();

                        // If every color is white or near white, the first normalized color is
                        // kept anyway, so BuildPaletteFromColors always gets at least one color.
                        if (nonWhiteColors.Count == 0)
                        {
                            nonWhiteColors.Add(normalizedPalette.First());
                        }

                        // The size of the palette BuildPaletteFromColors returns is not assumed,
                        // which is why each assignment below checks Count before indexing.
                        var finalPalette = BuildPaletteFromColors(nonWhiteColors);
                        Console.WriteLine($"DEBUG - Applying sanitized palette ({finalPalette.Count} colors): {string.Join(", ", finalPalette)}");

                        var primaryField = step.Fields.FirstOrDefault(f => f.Name == "PrimaryColor");
                        var secondaryField = step.Fields.FirstOrDefault(f => f.Name == "SecondaryColor");
                        var tertiaryField = step.Fields.FirstOrDefault(f => f.Name == "TertiaryColor");

                        // Colors are assigned by position: index 0 to primary, 1 to secondary and
                        // 2 to tertiary. A field that is missing is skipped, and a palette shorter
                        // than three leaves the remaining fields with their earlier values.
                        if (finalPalette.Count >= 1 && primaryField != null)
                        {
                            Console.WriteLine($"DEBUG - Setting PrimaryColor field to: {finalPalette[0]}");
                            primaryField.Value = finalPalette[0];
                            Console.WriteLine($"DEBUG - PrimaryColor field value after setting: {primaryField.Value}");
                        }
                        if (finalPalette.Count >= 2 && secondaryField != null)
                        {
                            Console.WriteLine($"DEBUG - Setting SecondaryColor field to: {finalPalette[1]}");
                            secondaryField.Value = finalPalette[1];
                            Console.WriteLine($"DEBUG - SecondaryColor field value after setting: {secondaryField.Value}");
                        }
                        if (finalPalette.Count >= 3 && tertiaryField != null)
                        {
                            Console.WriteLine($"DEBUG - Setting TertiaryColor field to: {finalPalette[2]}");
                            tertiaryField.Value = finalPalette[2];
                            Console.WriteLine($"DEBUG - TertiaryColor field value after setting: {tertiaryField.Value}");
                        }
                    }
                }
                else
                {
                    // This branch runs when the AI result is null or lacks a primary or secondary
                    // color.
                    Console.WriteLine("[BRANDING] AI failed to fetch colors - using default colors");
                    Console.WriteLine("ERROR - AI color extraction failed, using default colors: Primary=#007bff, Secondary=#6c757d, Tertiary=#28a745");
                    
                    // Use default colors when AI fails
                    if (step != null && step.Fields != null && step.Fields.Count > 0)
                    {
                        // None of these defaults is in the default list checked at the top of the
                        // method. On a later pass through this method they therefore count as
                        // user-selected colors and are kept, with no new AI call.
                        var primaryField = step.Fields.FirstOrDefault(f => f.Name == "PrimaryColor");
                        var secondaryField = step.Fields.FirstOrDefault(f => f.Name == "SecondaryColor");
                        var tertiaryField = step.Fields.FirstOrDefault(f => f.Name == "TertiaryColor");

                        if (primaryField != null)
                        {
                            // Each default is written only if its field exists on the step, and it
                            // replaces whatever value the field held before.
                            primaryField.Value = "#007bff"; // Default blue
                        }
                        if (secondaryField != null)
                        {
                            secondaryField.Value = "#6c757d"; // Default gray
                        }
                        if (tertiaryField != null)
                        {
                            tertiaryField.Value = "#28a745"; // Default green
                        }
                    }
                }
            }
        }
    }
}
