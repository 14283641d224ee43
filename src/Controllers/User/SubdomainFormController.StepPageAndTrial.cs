/*
 * Serves the entry points of a multi-step subdomain signup form, a domain availability check, a
 * trial waiting page, and helpers that save recommended content names and fetch website text. The
 * Step GET action fills view data from the query string and session, loads the step definitions
 * for the app, then has ProcessStepDataAsync build the model. If that model comes back on a step
 * other than the one requested, the action redirects back to the personnel details step.
 * TrialWaitingPage reads recommendations from session, fills defaults when they are empty, tries
 * to add thumbnails and renders the page. StoreTrialSelection writes the raw selection JSON to the
 * "TrialSelection" session key, which ContinueFromWaitingPage later reads to set the suite name
 * and purchase type before moving on to the product plan step.
 */
using Microsoft.AspNetCore.Mvc;
using Violet.API.DataAccessLayer;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.User;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Renders one step of the form as a full page, or as a partial view when modal is true.
        /// With no id it starts at the personnel details step. The body runs inside
        /// HandleExceptionAsync under the label "Step GET".
        /// </summary>
        [HttpGet]

        public async Task<IActionResult> Step(string id = "stp_personneldetails", bool modal = false)
        {

            return await HandleExceptionAsync(async () =>
            {
                // On the logo step, skipAILogo=1 only sets a session flag and then redirects to
                // the same step without that query parameter. The next request therefore skips
                // this branch and renders normally. If the redirect kept skipAILogo, the request
                // would loop back here every time. appname is carried over only when the query has
                // it.
                if (string.Equals(id, "stp_logoforyourplatformdetails", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Request.Query["skipAILogo"], "1", StringComparison.OrdinalIgnoreCase))
                {
                    HttpContext.Session.SetString("SkipAILogoFetch", "true");
                    _logger?.LogInformation("[Logo] skipAILogo=1: set SkipAILogoFetch and redirecting to logo step (placeholder flow).");
                    if (Request.Query.ContainsKey("appname"))
                    {
                        return RedirectToAction("Step", new { id = "stp_logoforyourplatformdetails", modal = modal, appname = Request.Query["appname"].ToString() });
                    }
                    return RedirectToAction("Step", new { id = "stp_logoforyourplatformdetails", modal = modal });
                }
                _logger?.LogInformation("Starting Step GET processing for StepId: {StepId}, Modal: {Modal}", id, modal);

                string appname = Request.Query["appname"];
                // Only the exact value "violet_compliance" gives 13 total steps. Any other
                // appname, including a missing one (null), gives 22.
                ViewBag.TotalSteps = appname == "violet_compliance" ? 13 : 22;
                ViewBag.AppName = appname;
                // The lock shows only when the session value is exactly the string "true". A
                // missing key counts as unlocked.
                ViewBag.OtpLocked = HttpContext.Session.GetString("OtpLocked") == "true";
                ViewBag.MaxOtpAttempts = MaxOtpAttempts;

                // Get environment and set appropriate suffix
                var env = _configuration["Env"] ?? "";
                // env is only logged. The suffix comes from _preferredDomainSuffix alone and falls
                // back to the literal default when that is null.
                var suffix = _preferredDomainSuffix ?? ".learnhub.example";

                ViewBag.DomainSuffix = suffix;
                Console.WriteLine($"[Environment] Environment from appsettings: {env}, using suffix: {suffix}");

                // The session cache is initialized and the app's steps are loaded before
                // ProcessStepDataAsync builds the model, so the model is built against the steps
                // for this appname.
                EnsureSessionCacheInitialized();

                _formService.LoadStepsForApp(appname);
                LoadSteps();

                var model = await ProcessStepDataAsync(id, modal);

                _logger?.LogInformation("ProcessStepDataAsync returned StepId: " + model?.StepId);
                _logger?.LogInformation("Requested id: " + id);

                // Detect and handle OTP validation failure
                if (model?.StepId == "stp_personneldetails" && id != "stp_personneldetails")
                {
                    // When the requested step is not personnel details but the built model is,
                    // this is read as a failed OTP check. For example, asking for
                    // stp_logoforyourplatformdetails and getting stp_personneldetails back
                    // redirects there with the error kept in TempData. A null model does not match
                    // this test and goes on to render.
                    _logger?.LogInformation("OTP validation failed - redirecting to personnel details with error message");
                    TempData["FormError"] = "OTP Authentication is required to access the further steps.";
                    object redirect = new { id = "stp_personneldetails", modal };
                    if (Request.Query.ContainsKey("appname"))
                    {
                        redirect = new { id = "stp_personneldetails", modal, appname = Request.Query["appname"].ToString() };
                    }
                    return RedirectToAction("Step", redirect);
                }

                // Modal requests get the "Step" partial view with the same model, so the page
                // layout is not rendered around it.
                if (modal)
                    return PartialView("Step", model);

                return View(model);
            }, "Step GET");
        }
        /// <summary>
        /// Checks whether a domain name is taken. The client sends the name as base64 of its UTF-8
        /// bytes. Every outcome is returned as JSON with an exists flag and a message. A decode
        /// failure or a lookup error also reports exists=false, so callers must read the message to
        /// tell "available" apart from an error.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ValidateDomain([FromBody] DomainValidationRequest request)
        {
            return await HandleExceptionAsync(async () =>
            {
                _logger?.LogInformation("Domain validation request received for domain: {Domain}", request.Domain);

                try
                {
                    // Decode base64 domain name
                    string decodedDomain = "";
                    try
                    {
                        // Bad base64 text, or a null Domain, throws here. The catch turns that
                        // into the "Invalid domain format" reply, so the lookup is never run on
                        // undecoded input.
                        byte[] data = Convert.FromBase64String(request.Domain);
                        decodedDomain = Encoding.UTF8.GetString(data);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to decode base64 domain name");
                        return Json(new { exists = false, message = "Invalid domain format" });
                    }

                    // The decoded name goes to the domain service exactly as decoded. Nothing is
                    // trimmed or lower-cased here.
                    bool exists = await _domainService.CheckDomainExistsAsync(decodedDomain);
                    
                    if (exists)
                    {
                        return Json(new { exists = true, message = "Domain already exists. Please choose another domain name." });
                    }
                    else
                    {
                        return Json(new { exists = false, message = "Domain is available." });
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error during domain validation");
                    return Json(new { exists = false, message = "Error checking domain availability. Please try again." });
                }
            }, "Domain Validation");
        }
        


        /// <summary>
        /// The form post routes through MultiStepForm, using the step id carried in the posted
        /// model rather than one from the route. A null model passes a null step id.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Step(DynamicStepModel model, string navigation, bool modal = false)
        {
            return await MultiStepForm(model, navigation, model?.StepId, modal);
        }


        /// <summary>
        /// Builds the trial waiting page from recommendations that earlier steps left in session.
        /// If anything in the main path throws, for example a session value that is not the
        /// expected JSON, the catch still renders the same view with empty lists.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> TrialWaitingPage()
        {
            try
            {
                // Get recommended products from session
                string productRecommendationsJson = HttpContext.Session.GetString("AIRecommendedProducts");
                string recommendedContentNamesJson = HttpContext.Session.GetString("RecommendedContentNames");
                string selectedContentLibrariesJson = HttpContext.Session.GetString("ContentLibraryDomains");

                List<string> productRecommendations = new List<string>();
                Dictionary<string, List<string>> contentRecommendations = new Dictionary<string, List<string>>();
                var fallbackContext = BuildFallbackContentContext();
                Dictionary<string, object> contentLibraryInfo = new Dictionary<string, object>();

                // Deserialize product recommendations
                if (!string.IsNullOrEmpty(productRecommendationsJson))
                {
                    productRecommendations = System.Text.Json.JsonSerializer.Deserialize<List<string>>(productRecommendationsJson) ?? new List<string>();
                }

                // Deserialize content recommendations
                if (!string.IsNullOrEmpty(recommendedContentNamesJson))
                {
                    // Each value is read as a raw JsonElement so that the five known keys can be
                    // pulled out as string lists. A missing key becomes an empty list. A key whose
                    // value is not a JSON array makes EnumerateArray throw, which sends the
                    // request to the outer catch.
                    var tempRecommendations = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(recommendedContentNamesJson);
                    if (tempRecommendations != null)
                    {
                        contentRecommendations["Library"] = tempRecommendations.ContainsKey("Library") ?
                            tempRecommendations["Library"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                        contentRecommendations["Course"] = tempRecommendations.ContainsKey("Course") ?
                            tempRecommendations["Course"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                        contentRecommendations["LP"] = tempRecommendations.ContainsKey("LP") ?
                            tempRecommendations["LP"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                        contentRecommendations["Assessment"] = tempRecommendations.ContainsKey("Assessment") ?
                            tempRecommendations["Assessment"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                        contentRecommendations["ClassroomTraining"] = tempRecommendations.ContainsKey("ClassroomTraining") ?
                            tempRecommendations["ClassroomTraining"].EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                    }
                }

                // Deserialize content library info
                if (!string.IsNullOrEmpty(selectedContentLibrariesJson))
                {
                    // Values in this dictionary stay as JsonElement objects, because they are
                    // deserialized as object, and are passed to the view without changes.
                    contentLibraryInfo = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(selectedContentLibrariesJson) ?? new Dictionary<string, object>();
                }

                // Add mock data if session data is empty - fallback
                if (contentRecommendations.Count == 0 || 
                    ((!contentRecommendations.ContainsKey("Library") || contentRecommendations["Library"].Count == 0) &&
                     (!contentRecommendations.ContainsKey("Course") || contentRecommendations["Course"].Count == 0) &&
                     (!contentRecommendations.ContainsKey("LP") || contentRecommendations["LP"].Count == 0) &&
                     (!contentRecommendations.ContainsKey("Assessment") || contentRecommendations["Assessment"].Count == 0) &&
                     (!contentRecommendations.ContainsKey("ClassroomTraining") || contentRecommendations["ClassroomTraining"].Count == 0)))
                {
                    // Defaults are used when all five lists are empty, or when no recommendations
                    // were in session. Each entry is one string of fields separated by " ~ ":
                    // title, name, category, image URL and description. Course and LP entries add
                    // a sixth field, a link from BuildFallbackContentUrl. ClassroomTraining uses a
                    // different shape, with a day-by-day schedule whose parts are separated by
                    // semicolons.
                    Console.WriteLine("No content recommendations found, generating default ones...");
                    
                    // Generate default content recommendations
                    contentRecommendations["Library"] = new List<string>
                    {
                        "Technical Documentation ~ Core Engineering Resources ~ Engineering ~ https://via.placeholder.com/300x300/007bff/ffffff?text=Library ~ Comprehensive technical documentation and engineering resources"
                    };
                    contentRecommendations["Course"] = new List<string>
                    {
                        $"Leadership Development ~ Executive Leadership Program ~ Management Skills ~ https://via.placeholder.com/300x300/007bff/ffffff?text=Leadership ~ Master advanced leadership techniques and strategic management ~ {BuildFallbackContentUrl("course", "Executive Leadership Program")}"
                    };
                    contentRecommendations["LP"] = new List<string>
                    {
                        $"New Employee Onboarding ~ Complete Onboarding Journey ~ Orientation ~ https://via.placeholder.com/300x300/007bff/ffffff?text=Onboarding ~ Comprehensive new employee onboarding and orientation program ~ {BuildFallbackContentUrl("learningpath", "Complete Onboarding Journey")}"
                    };
                    contentRecommendations["Assessment"] = new List<string>
                    {
                        "Technical Skills Assessment ~ Advanced Technical Competency Test ~ Engineering ~ https://via.placeholder.com/300x300/6f42c1/ffffff?text=Assessment ~ Comprehensive technical skills evaluation and certification program"
                    };
                    contentRecommendations["ClassroomTraining"] = new List<string>
                    {
                        "Leadership Workshop ~ Management Training ~ Executive Leadership Intensive ~ Day 1: Leadership Fundamentals; Day 2: Strategic Thinking; Day 3: Team Management"
                    };
                }



                // Generate AI thumbnails for all content recommendations
                Console.WriteLine("[Replicate] Starting thumbnail generation process...");

                try
                {
                    Console.WriteLine("[Replicate] Attempting to resolve IReplicateImageService...");
                    // The image service is looked up from request services for each request. If it
                    // is not registered the lookup gives null and the thumbnail step is skipped,
                    // so the page still renders.
                    var replicateService = HttpContext.RequestServices.GetService(typeof(Services.User.IReplicateImageService)) as Services.User.IReplicateImageService;
                    Console.WriteLine($"[Replicate] Service resolved: {replicateService != null}");

                    if (replicateService != null && contentRecommendations != null)
                    {
                        Console.WriteLine($"[Replicate] Generating limited thumbnail set for initial recommendations");

                        // Generate thumbnails for initial recommendations only
                        var (updatedRecommendations, _) = await GenerateFixedThumbnailsForContentTypesAsync(
                            contentRecommendations, replicateService, null);

                        // The recommendations are replaced only by a non-empty result. A null or
                        // empty result keeps the current lists, and any exception above is logged
                        // while the page goes on rendering without thumbnails.
                        if (updatedRecommendations != null && updatedRecommendations.Count > 0)
                        {
                            contentRecommendations = updatedRecommendations;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Replicate thumbnail generation error: {ex.Message}");
                }

                // The view gets an anonymous model with a fixed 30-second timer value.
                var model = new
                {
                    ProductRecommendations = productRecommendations,
                    ContentRecommendations = contentRecommendations,
                    ContentLibraryInfo = contentLibraryInfo,
                    TimerSeconds = 30
                };

                return View("TrialWaitingPage", model);
            }
            catch (Exception ex)
            {
                // This fallback model has no ContentLibraryInfo member, so the view must cope with
                // that property being absent.
                Console.WriteLine($"Error in TrialWaitingPage: {ex.Message}");
                // Return view with empty data if deserialization fails
                var model = new
                {
                    ProductRecommendations = new List<string>(),
                    ContentRecommendations = new Dictionary<string, List<string>>(),
                    TimerSeconds = 30
                };
                return View("TrialWaitingPage", model);
            }
        }

        /// <summary>
        /// Saves the client's trial choice in session, overwriting any earlier one. With [FromBody]
        /// string the request body has to be a JSON string literal, and its text is stored as it
        /// is. A null or empty value gets 400, and a session error gets 500.
        /// </summary>
        [HttpPost]
        public IActionResult StoreTrialSelection([FromBody] string trialSelectionJson)
        {
            try
            {
                if (!string.IsNullOrEmpty(trialSelectionJson))
                {
                    HttpContext.Session.SetString("TrialSelection", trialSelectionJson);
                    return Ok(new { success = true });
                }
                return BadRequest("No trial selection data provided");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error storing trial selection: {ex.Message}");
                return StatusCode(500, "Error storing trial selection");
            }
        }

        /// <summary>
        /// Every path redirects to the product plan step with navigation=next: no stored selection,
        /// a successful update, or an exception. Only the session values that get written differ
        /// between these paths.
        /// </summary>
        [HttpPost]
        public IActionResult ContinueFromWaitingPage()
        {
            try
            {
                // Get the trial selection from session and store it as the actual selection
                string trialSelectionJson = HttpContext.Session.GetString("TrialSelection");
                if (string.IsNullOrEmpty(trialSelectionJson))
                {
                    // If no selection in session, redirect to a default state
                    return RedirectToAction("Step", new { id = "stp_productplandetails", navigation = "next" });
                }

                // Deserialize the trial selection to update session properties
                var selectionData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(trialSelectionJson);

                // Update session properties with the trial selection
                if (selectionData.ContainsKey("suiteName"))
                {
                    // Values in a Dictionary<string, object> come back as JsonElement, whose
                    // ToString gives the plain text of a JSON string value and the raw text of any
                    // other kind. If the stored JSON is the literal null, selectionData is null
                    // and the ContainsKey call throws into the catch, which still redirects.
                    HttpContext.Session.SetString("SelectedSuiteName", selectionData["suiteName"].ToString());
                }
                if (selectionData.ContainsKey("purchaseType"))
                {
                    HttpContext.Session.SetString("PurchaseType", selectionData["purchaseType"].ToString());
                }

                // Redirect to the next step in the form
                return RedirectToAction("Step", new { id = "stp_productplandetails", navigation = "next" });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ContinueFromWaitingPage: {ex.Message}");
                // Fallback to redirect to the product plan details step
                return RedirectToAction("Step", new { id = "stp_productplandetails", navigation = "next" });
            }
        }

        /// <summary>
        /// Writes the Library, Course and LP recommendation lists to the database, one stored
        /// procedure call per key. Nothing is written in compliance mode or without an email. A
        /// failure on one key is logged and the loop moves on to the next key. Every exception is
        /// caught, so callers never see a failure.
        /// </summary>
        private async Task SaveRecommendedNamesToDatabase(Dictionary<string, JsonElement> recommendedNames, string userEmail)
        {
            try
            {
                // Compliance mode skips content database saving
                if (IsComplianceMode())
                {
                    Console.WriteLine("[SaveRecommendedNamesToDatabase] Compliance mode detected - skipping content database saving");
                    return;
                }

                // Check if we have a user email before proceeding
                if (string.IsNullOrEmpty(userEmail))
                {
                    Console.WriteLine("DEBUG - Cannot save recommended names: No UserEmailID provided");
                    return;
                }

                Console.WriteLine($"DEBUG - Attempting to save recommendations for email: {userEmail}");

                // Initialize stored procedure executor
                var spExecutor = new Violet.API.DataHelper.StoredProcedureExecutor(_context);

                // Define the exactly three expected keys
                string[] expectedKeys = new[] { "Library", "Course", "LP" };

                foreach (var contentType in recommendedNames)
                {
                    try
                    {
                        // Skip any unexpected keys
                        if (!expectedKeys.Contains(contentType.Key))
                        {
                            Console.WriteLine($"DEBUG - Skipping unexpected key: {contentType.Key}");
                            continue;
                        }

                        string labelName = contentType.Key;
                        var recommendedNamesList = new List<string>();

                        // For an array, contentType.Value.ToString() gives the raw JSON text,
                        // which is parsed here as a list of strings. If parsing throws, the
                        // assignment does not happen and the list stays empty until the fallback
                        // below fills it.
                        try
                        {
                            // Deserialize the list of recommended names
                            recommendedNamesList = JsonSerializer.Deserialize<List<string>>(contentType.Value.ToString());
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"DEBUG - Error deserializing {contentType.Key}: {ex.Message}");

                            // If we can't deserialize properly, try to handle string with ~ separator
                            var stringValue = contentType.Value.ToString();
                            // The fallback works only on text wrapped in brackets. It strips the
                            // brackets, splits on the quote-comma-quote sequence, and trims the
                            // outer quote from the first and last part. For example, ["a","b"]
                            // becomes "a","b", then splits into "a and b", and ends as a and b.
                            if (stringValue.StartsWith("[") && stringValue.EndsWith("]"))
                            {
                                // Handle malformed JSON by manually parsing
                                stringValue = stringValue.Substring(1, stringValue.Length - 2);
                                string[] parts = stringValue.Split("\",\"");

                                for (int i = 0; i < parts.Length; i++)
                                {
                                    string part = parts[i].Trim();
                                    if (i == 0) part = part.TrimStart('"');
                                    if (i == parts.Length - 1) part = part.TrimEnd('"');

                                    recommendedNamesList.Add(part);
                                }
                            }
                        }

                        // Skip empty lists
                        recommendedNamesList = recommendedNamesList.Where(item => !string.IsNullOrEmpty(item)).ToList();
                        // Null and empty names are removed first. A key left with no names is
                        // skipped, so no row is written for it.
                        if (recommendedNamesList.Count == 0)
                        {
                            Console.WriteLine($"DEBUG - No valid values found for {contentType.Key}, skipping");
                            continue;
                        }

                        // Join the recommended names with "~" as specified
                        string labelValues = string.Join("~", recommendedNamesList);

                        Console.WriteLine($"DEBUG - Prepared data for {labelName}: {labelValues}");

                        // The session id may be null if no earlier step stored one. It is passed
                        // to the procedure as it is.
                        var sessionId = HttpContext.Session.GetString("SessionID");

                        var parameters = new[]
                        {
                            new SqlParameter("@UserEmailID", userEmail),
                            new SqlParameter("@StepName", "GenerateRecommendedNames"),
                            new SqlParameter("@Sequence", 16),  // Keep 16 for all three entries per requirement
                            new SqlParameter("@LabelName", labelName),
                            new SqlParameter("@LabelValues", labelValues),
                            new SqlParameter("@UserSessionID", sessionId)
                        };

                        // Execute the stored procedure
                        await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", parameters);
                        Console.WriteLine($"DEBUG - Saved {labelName} recommended names to database for user: {userEmail}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"DEBUG - Error saving {contentType.Key} recommendations: {ex.Message}");
                    }
                }

                Console.WriteLine($"DEBUG - All recommended names saved to database for user: {userEmail}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DEBUG - Error in SaveRecommendedNamesToDatabase: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns HTML into plain text. Matches of HtmlTagRegex are replaced with a space rather
        /// than removed, so words on both sides of a tag do not run together. Entities are decoded
        /// only after the tags are gone, so an encoded "&lt;" in the text is kept and not treated
        /// as markup. Runs matched by WhitespaceRegex then become single spaces and the ends are
        /// trimmed. Null or blank input returns an empty string.
        /// </summary>
        private string StripHtmlTags(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            string withoutTags = HtmlTagRegex.Replace(html, " ");
            withoutTags = WebUtility.HtmlDecode(withoutTags);
            withoutTags = WhitespaceRegex.Replace(withoutTags, " ").Trim();
            return withoutTags;
        }

        /// <summary>
        /// Returns up to 1000 characters of visible text from a page, or an empty string when the
        /// URL is blank, not absolute, answers with a non-success status, or any exception occurs.
        /// For example, a page whose stripped text is 2500 characters returns only its first 1000.
        /// </summary>
        private async Task<string> FetchWebsiteTextAsync(string websiteUrl)
        {
            if (string.IsNullOrWhiteSpace(websiteUrl))
            {
                return string.Empty;
            }

            if (!Uri.TryCreate(websiteUrl, UriKind.Absolute, out var uri))
            {
                return string.Empty;
            }

            try
            {
                var client = _httpClientFactory.CreateClient();
                // Each call gets a new client from the factory, so this 5-second timeout is set
                // before that client sends any request and affects only this fetch.
                client.Timeout = TimeSpan.FromSeconds(5);

                using var response = await client.GetAsync(uri);
                if (!response.IsSuccessStatusCode)
                {
                    return string.Empty;
                }

                var html = await response.Content.ReadAsStringAsync();
                var text = StripHtmlTags(html);
                return text.Length > 1000 ? text.Substring(0, 1000) : text;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FetchWebsiteTextAsync] Unable to fetch website content: {ex.Message}");
                return string.Empty;
            }
        }
    }
}
