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
        [HttpGet]

        public async Task<IActionResult> Step(string id = "stp_personneldetails", bool modal = false)
        {

            var result = await HandleExceptionAsync(async () =>
            {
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
                ViewBag.TotalSteps = appname == "violet_compliance" ? 13 : 22;
                ViewBag.AppName = appname;
                ViewBag.OtpLocked = HttpContext.Session.GetString("OtpLocked") == "true";
                ViewBag.MaxOtpAttempts = MaxOtpAttempts;

                // Get environment and set appropriate suffix
                var env = _configuration["Env"] ?? "";
                var suffix = _preferredDomainSuffix ?? ".learnhub.example";

                ViewBag.DomainSuffix = suffix;
                Console.WriteLine($"[Environment] Environment from appsettings: {env}, using suffix: {suffix}");

                EnsureSessionCacheInitialized();

                _formService.LoadStepsForApp(appname);
                LoadSteps();

                var model = await ProcessStepDataAsync(id, modal);

                _logger?.LogInformation("ProcessStepDataAsync returned StepId: " + model?.StepId);
                _logger?.LogInformation("Requested id: " + id);

                // Detect and handle OTP validation failure
                if (model?.StepId == "stp_personneldetails" && id != "stp_personneldetails")
                {
                    _logger?.LogInformation("OTP validation failed - redirecting to personnel details with error message");
                    TempData["FormError"] = "OTP Authentication is required to access the further steps.";
                    object redirect = new { id = "stp_personneldetails", modal };
                    if (Request.Query.ContainsKey("appname"))
                    {
                        redirect = new { id = "stp_personneldetails", modal, appname = Request.Query["appname"].ToString() };
                    }
                    return RedirectToAction("Step", redirect);
                }

                if (modal)
                    return PartialView("Step", model);

                return View(model);
            }, "Step GET");

            return result;
        }
        [HttpPost]
        public async Task<IActionResult> ValidateDomain([FromBody] DomainValidationRequest request)
        {
            var result = await HandleExceptionAsync(async () =>
            {
                _logger?.LogInformation("Domain validation request received for domain: {Domain}", request.Domain);

                try
                {
                    // Decode base64 domain name
                    string decodedDomain = "";
                    try
                    {
                        byte[] data = Convert.FromBase64String(request.Domain);
                        decodedDomain = Encoding.UTF8.GetString(data);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to decode base64 domain name");
                        return Json(new { exists = false, message = "Invalid domain format" });
                    }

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

            return result;
        }
        


        [HttpPost]
        public async Task<IActionResult> Step(DynamicStepModel model, string navigation, bool modal = false)
        {

            var result = await HandleExceptionAsync(async () =>
            {

                if (string.IsNullOrEmpty(navigation) || !Enum.TryParse(navigation, out FormNavigation nav))
                {
                    return BadRequest("Invalid navigation");
                }

                _logger?.LogInformation("Step POST processing for StepId: {StepId}, Modal: {Modal}", model.StepId, modal);

                EnsureSessionCacheInitialized();

                currentStep = FormSteps.GetIndexByStepId(model.StepId);
                HttpContext.Session.SetInt32("CurrentStep", currentStep);

                // Mark VertexExitAuth step as skipped
                if (FormSteps.HasStep(FormSteps.VertexExitAuth))
                {
                    int vertexExitAuthIndex = FormSteps.GetIndexByStepId(FormSteps.VertexExitAuth);
                    HttpContext.Session.SetInt32($"Step{vertexExitAuthIndex}_Skipped", 1);
                    _logger?.LogInformation("StepPost: Set {Step} as skipped", FormSteps.VertexExitAuth);
                }
                var response = await HandleGetOTPRequest();
                if (response != null)
                    return response;

                // Handle SendVertexOtp request before validation
                var vertexOtpResponse = await HandleSendVertexOTPRequest();
                if (vertexOtpResponse != null)
                    return vertexOtpResponse;


                // Skip empty model properties for specific steps
                if (model.StepId != FormSteps.WelcomeOtp)
                {
                    if (model.Properties == null || model.Properties.Count == 0)
                    {
                        _logger?.LogInformation("POST: No properties binding, step fields are empty for step: {StepId}", model.StepId);
                    }
                    else
                    {
                        _logger?.LogInformation("POST: Properties bound successfully with {Count} properties", model.Properties.Count);
                    }
                }
                else
                {
                    _logger?.LogInformation("POST: Skipping properties validation for step: {StepId}", model.StepId);
                }

                if (nav == FormNavigation.Previous || nav == FormNavigation.Skip)
                    ClearModelStateForPrevious();

                SaveCurrentStepToSession(model);
                PopulateCurrentStepData(nav, model, model.StepId);
                // Validate the current step for business rules (OTP, password, etc.)
                // UI validation (required fields, email format) is handled by client-side JavaScript
                ValidateCurrentStep(nav, model);

                if (ModelState.IsValid)
                {


                    // Validate OTP timeout for verification page
                    if (currentStep == FormSteps.GetIndexByStepId(FormSteps.WelcomeOtp))
                    {
                        var otpGeneratedTime = HttpContext.Session.GetString("OTP_GeneratedTime");
                        if (!string.IsNullOrEmpty(otpGeneratedTime))
                        {
                            var generatedTime = DateTime.Parse(otpGeneratedTime);
                            var timeSinceGenerated = DateTime.UtcNow - generatedTime;
                            if (timeSinceGenerated.TotalMinutes > 10)
                            {
                                ModelState.AddModelError("WelcomeOtpInputValue", "OTP has expired. Please request a new OTP.");
                                HttpContext.Session.Remove("OTP_Verified");
                                HttpContext.Session.Remove("OTP_GeneratedTime");
                            }
                        }
                        else
                        {
                            ModelState.AddModelError("WelcomeOtpInputValue", "OTP has not been generated. Please request a new OTP.");
                        }
                    }
                    else if (currentStep == FormSteps.GetIndexByStepId(FormSteps.VertexExitAuth))
                    {
                        var otpGeneratedTime = HttpContext.Session.GetString("VertexOTP_GeneratedTime");
                        if (!string.IsNullOrEmpty(otpGeneratedTime))
                        {
                            var generatedTime = DateTime.Parse(otpGeneratedTime);
                            var timeSinceGenerated = DateTime.UtcNow - generatedTime;
                            if (timeSinceGenerated.TotalMinutes > 10)
                            {
                                ModelState.AddModelError("VertexOtpInputValue", "OTP has expired. Please request a new OTP.");
                                HttpContext.Session.Remove("VertexOTP_Verified");
                                HttpContext.Session.Remove("VertexOTP_GeneratedTime");
                            }
                        }
                        else
                        {
                            ModelState.AddModelError("VertexOtpInputValue", "OTP has not been generated. Please request a new OTP.");
                        }
                    }

                    // Re-validate user info after OTP timeout check
                    if (currentStep == FormSteps.GetIndexByStepId(FormSteps.WelcomeOtp))
                    {
                        ValidateUserInfo(model);
                    }
                    else if (currentStep == FormSteps.GetIndexByStepId(FormSteps.VertexExitAuth))
                    {
                        ValidateVertexUserInfo(model);
                    }
                }

                if (model.StepId == FormSteps.DomainSetup && nav == FormNavigation.Next && ModelState.IsValid)
                {
                    var (buttonGroups, recommendedNames) = await GenerateRecommendedNamesAsync(model);
                    model.ButtonGroups = buttonGroups;
                    foreach (var prop in model.Properties)
                    {
                        if (prop.PropertyId == "FieldRecomName")
                        {
                            prop.ButtonGroups = buttonGroups;
                        }
                    }
                    if (recommendedNames != null)
                    {
                        var userEmail = HttpContext.Session.GetString("UserSession_Email") ?? model.Properties?.FirstOrDefault(p => p.PropertyId == "FieldMail")?.Value;
                        await SaveRecommendedNamesToDatabase(recommendedNames, userEmail);
                    }

                    await CheckAndLogSiteStats(model.Properties?.FirstOrDefault(p => p.PropertyId == "FieldOrganizationName")?.Value, model);


                }

                if (model.StepId == FormSteps.DomainSetup && nav == FormNavigation.Next && ModelState.IsValid)
                {
                    // Save domain details first
                    await SaveClientDetails(model);

                    var property = model.Properties?.FirstOrDefault(p => p.PropertyId == "FieldDomainName");
                    bool isLoginClick = Request.Form["isLoginClick"].ToString().ToLower() == "true";

                    if (property != null && Request.Form.TryGetValue("FieldDomainName", out var submittedDomainValues))
                    {
                        string submittedName = submittedDomainValues.FirstOrDefault();
                        if (!string.IsNullOrEmpty(submittedName) && _domainService != null)
                        {
                            if (isLoginClick)
                            {
                                await _domainService.LogSubdomainChange(submittedName, false, isLoginClick);
                            }
                        }
                    }
                }

                if (ModelState.IsValid)
                {
                    SaveCurrentStepToSession(model);

                }
                else
                {
                    if (modal && Request.Form.ContainsKey("Properties[0].PropertyId"))
                    {
                        model.Properties = new List<DynamicStepProperty>();
                        int index = 0;
                        bool hasMoreProperties = true;

                        while (hasMoreProperties)
                        {
                            string propertyIdKey = $"Properties[{index}].PropertyId";
                            if (Request.Form.ContainsKey(propertyIdKey))
                            {
                                string propertyId = Request.Form[propertyIdKey];
                                var prop = new DynamicStepProperty { PropertyId = propertyId };

                                // Capture the value for this property
                                if (Request.Form.TryGetValue($"Properties[{index}].Value", out var values))
                                {
                                    prop.Value = values.FirstOrDefault()?.Trim();
                                }

                                model.Properties.Add(prop);
                                index++;
                            }
                            else
                            {
                                hasMoreProperties = false;
                            }
                        }

                        // Process properties to match step definition
                        var stepDefinition = FormSteps.GetStepById(model.StepId);
                        if (stepDefinition != null)
                        {
                            foreach (var prop in model.Properties)
                            {
                                var propDef = stepDefinition.Properties.FirstOrDefault(p => p.PropertyId == prop.PropertyId);
                                if (propDef != null)
                                {
                                    // Copy properties from step definition
                                    prop.DisplayName = propDef.DisplayName;
                                    prop.Placeholder = propDef.Placeholder;
                                    prop.Description = propDef.Description;
                                    prop.IsRequired = propDef.IsRequired;
                                    prop.ToolTip = propDef.ToolTip;

                                    // Handle special properties
                                    if (prop.PropertyId == "FieldOrganizationName")
                                    {
                                        prop.ButtonGroups = propDef.ButtonGroups;
                                    }
                                    else if (prop.PropertyId == "FieldRecomName")
                                    {
                                        prop.ButtonGroups = propDef.ButtonGroups;
                                    }
                                }
                            }
                        }
                    }
                }

                var navigationResult = ProcessFormNavigation(navigation, model);
                if (navigationResult != null)
                {
                    // Clear domain check flag when user navigates away from orgdetails step (including back navigation)
                    if (currentStep == FormSteps.GetIndexByStepId(FormSteps.OrgDetails))
                    {
                        HttpContext.Session.Remove("DomainAlreadyChecked");
                        _logger?.LogInformation("Cleared DomainAlreadyChecked flag after OrgDetails navigation");
                    }
                    
                    return navigationResult;
                }
                currentStep = HttpContext.Session.GetInt32("CurrentStep") ?? 0;
                UpdateViewDataForModal(model, modal);
                var currentStepSuccess = GetCurrentTempData<string>("SuccessMessage");
                if (!string.IsNullOrEmpty(currentStepSuccess))
                {
                    TempData["SuccessMessage"] = currentStepSuccess;
                }
                return await AssembleFinalModelAndReturnView(nav, model, modal);
            }, "Step POST");

            return result;
        }


        [HttpGet]
        public async Task<IActionResult> TrialWaitingPage()
        {
            try
            {
                // Get recommended products from session
                string productRecommendationsJson = HttpContext.Session.GetString("AIRecommendedProducts");
                string recommendedContentNamesJson = HttpContext.Session.GetString("RecommendedContentNames");
                string selectedContentLibrariesJson = HttpContext.Session.GetString("SelectedContentLibraries");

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
                    var replicateService = HttpContext.RequestServices.GetService(typeof(Services.User.IReplicateImageService)) as Services.User.IReplicateImageService;
                    Console.WriteLine($"[Replicate] Service resolved: {replicateService != null}");

                    if (replicateService != null && contentRecommendations != null)
                    {
                        Console.WriteLine($"[Replicate] Generating limited thumbnail set for initial recommendations");

                        // Generate thumbnails for initial recommendations only
                        var (updatedRecommendations, _) = await GenerateFixedThumbnailsForContentTypesAsync(
                            contentRecommendations, replicateService, null);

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

        [HttpPost]
        public async Task<IActionResult> GenerateRecommendedNames([FromBody] Dictionary<string, string> formData)
        {
            var result = await HandleExceptionAsync(async () =>
            {
                string appName = formData[FormFields.AppName];
                string companyName = formData["FieldOrganizationName"];
                string keywords = formData["FieldKeywords"];
                string mailId = formData[FormFields.Email];
                string industry = formData["FieldIndustry"];
                string suiteName = formData["SelectedSuiteName"];
                string region = formData[FormFields.Region];
                string audienceType = formData[FormFields.AudienceType];
                string currentAppName = appName.ToLower().Replace(" ", "").Trim();

                var replicateService = HttpContext.RequestServices.GetService(typeof(IReplicateImageService)) as IReplicateImageService;

                // Get environment
                var env = _configuration["Env"] ?? "";

                var response = await _domainService.CheckDomainExistsAsync(currentAppName);
                var suggestedNames = new List<string>();
                if (response)
                {
                    var alternatives = GenerateAlternativeAppNames(currentAppName);
                    var domainChecks = await _domainService.CheckMultipleDomainsExistAsync(alternatives);
                    suggestedNames = domainChecks
                        .Where(kv => !(bool)kv.Value.Exists)
                        .Select(kv => kv.Key)
                        .Take(3)
                        .ToList();
                }

                List<ButtonGroup> buttonGroups;
                Dictionary<string, JsonElement> recommendedNames;
                var cachedSuggestions = suggestedNames;
                Dictionary<string, string> cachedRecommendedForLogo = null;

                // Check for multiple selection
                bool isMultipleSelection = string.Equals(HttpContext.Session.GetString(FormFields.IsMultipleSelection), "true", StringComparison.OrdinalIgnoreCase);

                // Process AI response
                var (id, unifiedResponse, recommendedForLogo) = await _aiContentService.GeneratePlatformRecommendationsAsync(
                    companyName,
                    keywords,
                    suiteName,
                    industry,
                    HttpContext,
                    mailId,
                    appName,
                    null,  // Pass null for site contents, let service fetch them
                    region,
                    audienceType,
                    isMultipleSelection
                );

                // Even with fallback, we should have a unified response
                if (!unifiedResponse.HasContent)
                {
                    return Json(new { success = false, Message = "No Data Found!", suggestedNames = cachedSuggestions });
                }

                cachedRecommendedForLogo = recommendedForLogo;

                // Convert UnifiedAIResponse to ButtonGroup
                buttonGroups = _recommendationService.ConvertFromUnifiedResponse(unifiedResponse);
                recommendedNames = _recommendationService.ConvertToRecommendedNames(unifiedResponse);

                // Save recommended names to database
                string userEmailID = HttpContext.Session.GetString("UserSession_Email") ?? mailId;


                // Replicate image generation using prompts from Web API - use all ButtonGroup items for proper thumbnail consistency
                Dictionary<string, List<string>> images = new Dictionary<string, List<string>>();

                // Generate images using actual ButtonGroup items instead of RecommendedContentNames
                if (buttonGroups != null && replicateService != null)
                {
                    images = await GenerateImagesFromButtonGroupsAsync(buttonGroups, replicateService);
                }

                // Fallback to RecommendedContentNames if ButtonGroup approach fails
                if ((images == null || images.Count == 0) && recommendedNames != null && replicateService != null)
                {
                    images = await GenerateImagesForContentTypeAsync(recommendedNames, replicateService);
                }

                try
                {
                    await SaveRecommendedNamesToDatabase(recommendedNames, userEmailID);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DEBUG] SaveRecommendedNamesToDatabase error: {ex.Message}");
                }


                // Site stats check (self-healing)
                await CheckAndLogSiteStats(companyName, new DynamicStepModel());

                return Json(new
                {
                    success = true,
                    source = isMultipleSelection ? " AI " : (env == "Dev" ? "Custom" : "Custom"),
                    buttonGroups = buttonGroups,
                    recommendedNames = recommendedNames,
                    images = images,
                    recommendedForLogo = cachedRecommendedForLogo
                });
            }, "Generate Recommended Names");

            return result;
        }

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
                        if (recommendedNamesList.Count == 0)
                        {
                            Console.WriteLine($"DEBUG - No valid values found for {contentType.Key}, skipping");
                            continue;
                        }

                        // Join the recommended names with "~" as specified
                        string labelValues = string.Join("~", recommendedNamesList);

                        Console.WriteLine($"DEBUG - Prepared data for {labelName}: {labelValues}");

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
