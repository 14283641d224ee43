/*
 * Keeps AI product recommendations and MOOC provider choices for a multi-step subdomain form in
 * session state. The step 8 handler builds a recommendation request from earlier steps' answers,
 * times the AI call, and stores the product names as a JSON list under "AIRecommendedProducts".
 * The step 9 handler reads that list back and falls back to a single default product without
 * calling the AI, so step 8 must run first for real recommendations to appear. The provider
 * handler merges provider names from the posted model, the raw form and earlier session state,
 * then stores the list and its first entry. All three log exceptions to the console instead of
 * rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Models.User;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Diagnostics;
using SubdomainPlatform.Controllers.Base;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Generates recommendations at most once per session: once "AIRecommendedProducts" holds
        /// any text, later calls only log it. Changing earlier answers therefore does not refresh
        /// the list. Any exception inside the try stores the default list instead.
        /// </summary>
        private async Task HandleStep8Async(Dictionary<string, DynamicStepModel> formData)
        {
            try
            {
                // Check if AI recommendations are already stored in session
                string existingRecommendations = HttpContext.Session.GetString("AIRecommendedProducts");
                
                // An empty string counts as missing, just like a key that was never set.
                if (string.IsNullOrEmpty(existingRecommendations))
                {
                    Console.WriteLine("Step 8 - No AI recommendations found, generating now");
                    
                    // Extract data for AI recommendation
                    var currentLmsData = GetFormDataByStepId(formData, "stp_currentlmsdetails");
                    var usingLmsField = currentLmsData?.Fields?.FirstOrDefault(f => f.Name == "UsingLMS");
                    // A missing LMS step or field counts as "No". Only the exact, case-sensitive
                    // "Yes" makes the provider step's answer get read.
                    var currentLms = usingLmsField?.Value ?? "No";
                    
                    string lmsProvider = "";
                    if (currentLms == "Yes")
                    {
                        lmsProvider = GetFormDataByStepId(formData, "stp_lmsproviderdetails")?.Fields?.FirstOrDefault(f => f.Name == "LMSProvider")?.Value ?? "";
                    }

                    // Missing steps or fields become empty strings, not null. ExpectedCourses and
                    // NoOfUser are fixed at 200 and 1000 whatever the form holds.
                    var recommendationRequest = new ProductRecommendationRequest
                    {
                        OrganizationName = GetFormDataByStepId(formData, "stp_organizationdetails")?.Fields?.FirstOrDefault(f => f.Name == "Organization")?.Value ?? "",
                        Industry = GetFormDataByStepId(formData, "stp_industrydetails")?.Fields?.FirstOrDefault(f => f.Name == "Industry")?.Value ?? "",
                        UseCases = GetUseCasesFromFormData(GetFormDataByStepId(formData, "stp_usecasesdetails")),
                        OrgURL = GetFormDataByStepId(formData, "stp_organizationdetails")?.Fields?.FirstOrDefault(f => f.Name == "Organizationwebsiteurl")?.Value ?? "",
                        CurrentLMS = currentLms,
                        LMSProvider = lmsProvider,
                        ExpectedCourses = 200,
                        NoOfUser = 1000
                    };

                    Console.WriteLine("DEBUG - Step 8 GET - Calling OpenAI API for product recommendations");
                    Console.WriteLine($"DEBUG - Use Cases: {recommendationRequest.UseCases}");
                    Console.WriteLine($"DEBUG - Industry: {recommendationRequest.Industry}");
                    Console.WriteLine($"DEBUG - Current LMS: {recommendationRequest.CurrentLMS}");
                    Console.WriteLine($"DEBUG - LMS Provider: {recommendationRequest.LMSProvider}");

                    // The stopwatch covers only the AI call, not the request building above it.
                    var aiTimer = Stopwatch.StartNew();
                    var recommendations = await GetDirectAIProductRecommendations(recommendationRequest);
                    aiTimer.Stop();

                    Console.WriteLine($"[AI_TIMER] HandleStep8 (product recommendations) {aiTimer.ElapsedMilliseconds} ms");
                    // The same elapsed time goes to this render's ViewBag, the email timing
                    // record, the session constant key, and the two step-specific keys below.
                    // HandleStep9Async reads those two keys back.
                    ViewBag.AIStepTimerMs = (int)aiTimer.ElapsedMilliseconds;
                    ViewBag.AIStepTimerLabel = "Product recommendations";
                    RecordAIStepTimingForEmail("Product recommendations", aiTimer.ElapsedMilliseconds);
                    HttpContext.Session.SetInt32(SessionKeyAIStepTimingProductRecommendations, (int)aiTimer.ElapsedMilliseconds);

                    // Separate session keys for Step 8 display
                    HttpContext.Session.SetInt32("AIStepTimerMs_ProductRecommendations", (int)aiTimer.ElapsedMilliseconds);
                    HttpContext.Session.SetString("AIStepTimerLabel_ProductRecommendations", "Product recommendations");

                    // Store product names in session for Step 9
                    var productNames = recommendations.Select(r => r.ProductName).ToList();
                    // An empty result serializes to "[]", which is not empty, so later calls still
                    // treat recommendations as already generated.
                    HttpContext.Session.SetString("AIRecommendedProducts", JsonSerializer.Serialize(productNames));
                    Console.WriteLine($"Step 8 - AI Recommendations generated: {string.Join(", ", productNames)}");
                }
                else
                {
                    Console.WriteLine($"Step 8 - Using existing AI recommendations: {existingRecommendations}");
                }
            }
            catch (Exception ex)
            {
                // The default list is written into the same key, so a failed generation is not
                // retried by later step 8 calls in this session.
                Console.WriteLine($"Error in step 8 AI recommendation processing: {ex.Message}");
                
                // Store default values in session
                var defaultProducts = new List<string> { "VioletLMS" };
                HttpContext.Session.SetString("AIRecommendedProducts", JsonSerializer.Serialize(defaultProducts));
            }
        }

        /// <summary>
        /// Only reads session state for display and never calls the AI. If step 8 has not run, the
        /// fallback default is stored and step 8 will then skip generation.
        /// </summary>
        private async Task HandleStep9Async(DynamicStepModel? step)
        {
            try
            {
                // Restore Step 8 timer values for display
                var storedTimerMs = HttpContext.Session.GetInt32("AIStepTimerMs_ProductRecommendations");
                // Without this, step 9 would show no timer, because step 8's ViewBag values are
                // lost after its own request.
                if (storedTimerMs.HasValue)
                {
                    ViewBag.AIStepTimerMs = storedTimerMs.Value;
                    ViewBag.AIStepTimerLabel = HttpContext.Session.GetString("AIStepTimerLabel_ProductRecommendations") ?? "Product recommendations";
                }

                // Check if recommendations are already stored in session (from step 8)
                string existingRecommendations = HttpContext.Session.GetString("AIRecommendedProducts");
                List<string> productNames = new();

                // Three outcomes: a valid JSON list is used as is, JSON "null" gives the default,
                // and malformed text falls into the catch and also gives the default.
                if (!string.IsNullOrEmpty(existingRecommendations))
                {
                    try
                    {
                        productNames = JsonSerializer.Deserialize<List<string>>(existingRecommendations) ?? new List<string> { "VioletLMS" };
                    }
                    catch
                    {
                        // If deserialization fails, use the default
                        productNames = new List<string> { "VioletLMS" };
                    }
                }
                else
                {
                    // If no recommendations exist, set default only (no AI calls on step navigation)
                    productNames = new List<string> { "VioletLMS" };
                    // Persisting the default makes the key non-empty. Any later HandleStep8Async
                    // call then takes its "existing" branch and never generates recommendations.
                    HttpContext.Session.SetString("AIRecommendedProducts", JsonSerializer.Serialize(productNames));
                }

                Console.WriteLine($"Step 9 - AI Recommendations: '{string.Join(", ", productNames)}'");

                // Store in session for view to access
                if (step?.Fields != null)
                {
                    // Each field with at least one option writes the same serialized list to the
                    // same key. The result does not depend on how many such fields exist, and with
                    // none the session keeps what it already held.
                    foreach (var field in step.Fields)
                    {
                        if (field?.Options != null && field.Options.Count > 0)
                        {
                            // Store the recommendations in session for the view
                            HttpContext.Session.SetString("AIRecommendedProducts", JsonSerializer.Serialize(productNames));
                            Console.WriteLine($"Step 9 - Stored AI recommendations '{string.Join(", ", productNames)}' in session for view");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in step 9 AI recommendation processing: {ex.Message}");
                // Don't throw - allow form to continue rendering
            }
        }

        /// <summary>
        /// Gathers providers from four sources in turn (model fields, form keys, form values,
        /// and the session's only when the others give none) and merges them, keeping first-seen order.
        /// </summary>
        private async Task ProcessMOOCProviderSelectionAsync(DynamicStepModel model)
        {
            try
            {
                Console.WriteLine("[ProcessMOOCProviderSelectionAsync] Processing MOOC provider selection");

                // A list rather than a set keeps first-seen order, which decides the single
                // provider stored at the end. Later passes use Contains to skip duplicates.
                var selectedProviders = new List<string>();

                // Check for checkbox values in model fields
                if (model?.Fields != null)
                {
                    foreach (var field in model.Fields)
                    {
                        // The name match is exact and case-sensitive. ValueList wins over Value.
                        // Values from this pass are added without a duplicate check, so the same
                        // name can appear twice.
                        if (field.Name == "mooccontentprovider")
                        {
                            // Check ValueList first (multi-select)
                            if (field.ValueList != null && field.ValueList.Count > 0)
                            {
                                selectedProviders.AddRange(field.ValueList);
                                Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Found providers in ValueList: {string.Join(", ", field.ValueList)}");
                            }
                            // Also check single Value (for backward compatibility)
                            else if (!string.IsNullOrEmpty(field.Value))
                            {
                                selectedProviders.Add(field.Value);
                                Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Found provider in Value: {field.Value}");
                            }
                        }
                        // Also check for any field containing MOOC or Provider in the name
                        else if (field.Name != null && (field.Name.Contains("MOOC") || field.Name.Contains("Provider")))
                        {
                            if (!string.IsNullOrEmpty(field.Value))
                            {
                                selectedProviders.Add(field.Value);
                                Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Found provider in field {field.Name}: {field.Value}");
                            }
                        }
                    }
                }

                // Also check form directly for any additional data
                var form = HttpContext.Request.Form;
                
                // Check for any keys that contain MOOC or Provider
                foreach (var key in form.Keys)
                {
                    // Keys are matched by case-sensitive substring. A key such as "CourseraToken"
                    // qualifies, because it contains "Coursera".
                    if (key != null && (key.Contains("MOOC") || key.Contains("Provider") || 
                        key.Contains("Learning") || key.Contains("Udemy") || key.Contains("Coursera")))
                    {
                        // StringValues.ToString joins multiple values with commas. A key posted
                        // twice with Udemy and Coursera yields the single entry "Udemy,Coursera".
                        var value = form[key].ToString();
                        if (!string.IsNullOrEmpty(value) && !selectedProviders.Contains(value))
                        {
                            selectedProviders.Add(value);
                            Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Found provider in form data key {key}: {value}");
                        }
                    }
                }
                
                // Also check form values directly for provider names
                foreach (var key in form.Keys)
                {
                    // Scans every form key, not only provider keys; a value is taken only when it
                    // is a provider's name.
                    var values = form[key];
                    // Continuing the example, this pass then adds "Udemy" and "Coursera"
                    // separately, because the combined string from the key pass does not equal
                    // either name. The list becomes "Udemy,Coursera", "Udemy", "Coursera".
                    foreach (var value in values)
                    {
                        var strValue = value.ToString();
                        // Check if this value looks like a provider name
                        if (!string.IsNullOrEmpty(strValue) && 
                            (strValue == "LinkedIn Learning" || strValue == "Udemy" || 
                             strValue == "Coursera" || strValue == "Go1" ||
                             strValue == "Pluralsight" || strValue == "Zobble" ||
                             strValue == "HBR" || strValue == "Percipio"))
                        {
                            // Exact, case-sensitive comparison against the fixed names, so "udemy"
                            // is not picked up.
                            if (!selectedProviders.Contains(strValue))
                            {
                                selectedProviders.Add(strValue);
                                Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Found provider in form values: {strValue}");
                            }
                        }
                    }
                }
                
                // Previously selected providers are kept only when this request selects none
                var sessionProviders = HttpContext.Session.GetString("SelectedMOOCProviders");
                // The session list is merged only when all three passes found nothing. It then
                // simply restores the earlier selection unchanged.
                if (!string.IsNullOrEmpty(sessionProviders) && selectedProviders.Count == 0)
                {
                    try
                    {
                        // JSON "null" makes the loop below throw. The inner catch logs that, and
                        // the list stays empty.
                        var sessionList = JsonSerializer.Deserialize<List<string>>(sessionProviders);
                        foreach (var provider in sessionList)
                        {
                            if (!selectedProviders.Contains(provider))
                            {
                                selectedProviders.Add(provider);
                                Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Found provider in session: {provider}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Error parsing session providers: {ex.Message}");
                    }
                }
                
                // Store updated list in session
                if (selectedProviders.Count > 0)
                {
                    // Both the whole list and its first entry are rewritten together, so the two
                    // keys stay consistent.
                    var providersJson = JsonSerializer.Serialize(selectedProviders);
                    HttpContext.Session.SetString("SelectedMOOCProviders", providersJson);
                    HttpContext.Session.SetString("SelectedMOOCProvider", selectedProviders.First());
                    Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Stored {selectedProviders.Count} providers: {string.Join(", ", selectedProviders)}");
                }
                else
                {
                    // The session keys are left as they were, so an earlier selection survives a
                    // request that posts no providers.
                    Console.WriteLine("[ProcessMOOCProviderSelectionAsync] No MOOC providers found in any method");
                }
            }
            catch (Exception ex)
            {
                // Reading Request.Form on a request without a form content type throws. That lands
                // here, and nothing is stored.
                Console.WriteLine($"[ProcessMOOCProviderSelectionAsync] Error: {ex.Message}");
            }
        }
    }
}
