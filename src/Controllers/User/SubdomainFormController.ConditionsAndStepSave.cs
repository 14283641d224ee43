using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Services.Utilities;
using SubdomainPlatform.Services.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Text;
using Microsoft.AspNetCore.Mvc.Razor;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Decides whether a navigation condition holds for the submitted answers. It returns false
        /// rather than throwing whenever the field name, operator, looked-up value or comparison
        /// value is missing, cannot be parsed or is unknown. The value is taken first from the
        /// current step, then from the first step in formData that has a field of that name, then
        /// from the current field's multi-select list. Only then is the lowercased operator
        /// applied, so "Equals" and "equals" behave the same.
        /// </summary>
        private bool EvaluateCondition(NavigationCondition condition, DynamicStepModel currentStep, Dictionary<string, DynamicStepModel> formData)
        {
            // A condition without a field name can never match anything, so it is treated as not
            // met instead of being searched for.
            if (string.IsNullOrEmpty(condition.FieldName))
            {
                Console.WriteLine($"DEBUG - Condition field name is null or empty");
                return false;
            }
            // The operator is checked before any value lookup, so a condition without one is
            // rejected without scanning formData.
            if (string.IsNullOrEmpty(condition.Operator))
            {
                Console.WriteLine($"DEBUG - Condition operator is null or empty for field: {condition.FieldName}");
                return false;
            }

            // Get field value from current step
            var currentStepField = currentStep.Fields?.FirstOrDefault(f => f.Name == condition.FieldName);
            // A field with an empty Value is treated the same as a missing field, which sends
            // checkbox or multi-select fields into the wider search below.
            var fieldValue = currentStepField?.Value;

            // If not found in current step, search all steps
            if (string.IsNullOrEmpty(fieldValue))
            {
                // Steps are scanned in the dictionary's enumeration order, and the loop stops at
                // the first step that has a field with this name, even if that field's value is
                // itself empty. Later steps with a filled value are then not consulted.
                foreach (var step in formData)
                {
                    if (step.Value?.Fields != null)
                    {
                        var matchingField = step.Value.Fields.FirstOrDefault(f => f.Name == condition.FieldName);
                        if (matchingField != null)
                        {
                            fieldValue = matchingField.Value;
                            break;
                        }
                    }
                }
            }

            // Fallback: If still not found and this is a multi-select field, use ValueList
            if (string.IsNullOrEmpty(fieldValue))
            {
                // Only the current step's field is used here, so a multi-select answer stored in
                // another step is never joined. For example, ValueList ["A","B"] becomes "A,B",
                // which fails equals "A" but passes contains "A".
                if (currentStepField?.ValueList != null && currentStepField.ValueList.Count > 0)
                {
                    fieldValue = string.Join(",", currentStepField.ValueList);
                }
            }

            Console.WriteLine($"DEBUG - Evaluating condition: {condition.FieldName} {condition.Operator} {condition.Value}");
            Console.WriteLine($"DEBUG - Field value: '{fieldValue}'");

            // Every operator, including not_equals and not_in, reports false for an empty value,
            // so a blank answer never satisfies a negative condition.
            if (string.IsNullOrEmpty(fieldValue))
            {
                Console.WriteLine($"DEBUG - Field value is null or empty, condition not met");
                return false;
            }

            switch (condition.Operator?.ToLower())
            {
                case "equals":
                    if (string.IsNullOrEmpty(condition.Value))
                    {
                        Console.WriteLine($"DEBUG - Condition value is null or empty for equals operator");
                        return false;
                    }
                    // The comparison ignores case, so a field value "Yes" equals a condition value
                    // "yes".
                    return fieldValue.Equals(condition.Value, StringComparison.OrdinalIgnoreCase);
                case "not_equals":
                    if (string.IsNullOrEmpty(condition.Value))
                    {
                        Console.WriteLine($"DEBUG - Condition value is null or empty for not_equals operator");
                        return false;
                    }
                    return !fieldValue.Equals(condition.Value, StringComparison.OrdinalIgnoreCase);
                case "contains":
                    if (string.IsNullOrEmpty(condition.Value))
                    {
                        Console.WriteLine($"DEBUG - Condition value is null or empty for contains operator");
                        return false;
                    }
                    // This is a substring test on the whole value, so contains "Sales" also
                    // matches "Presales" and any joined multi-select string that includes it.
                    return fieldValue.Contains(condition.Value, StringComparison.OrdinalIgnoreCase);
                case "greater_than":
                    if (string.IsNullOrEmpty(condition.Value))
                    {
                        Console.WriteLine($"DEBUG - Condition value is null or empty for greater_than operator");
                        return false;
                    }
                    // Both sides must parse as decimal under the current culture. For example,
                    // field "10" against condition "9.5" gives true, while field "ten" falls
                    // through to false instead of being compared as text.
                    if (decimal.TryParse(fieldValue, out var fieldNumGreat) && decimal.TryParse(condition.Value, out var conditionNumGreat))
                    {
                        return fieldNumGreat > conditionNumGreat;
                    }
                    Console.WriteLine($"DEBUG - Could not parse numeric values for greater_than comparison");
                    return false;
                case "less_than":
                    if (string.IsNullOrEmpty(condition.Value))
                    {
                        Console.WriteLine($"DEBUG - Condition value is null or empty for less_than operator");
                        return false;
                    }
                    // The same parsing rule as greater_than applies, and equal numbers such as "5"
                    // and "5" give false for both operators.
                    if (decimal.TryParse(fieldValue, out var fieldNumLess) && decimal.TryParse(condition.Value, out var conditionNumLess))
                    {
                        return fieldNumLess < conditionNumLess;
                    }
                    Console.WriteLine($"DEBUG - Could not parse numeric values for less_than comparison");
                    return false;
                case "in":
                    // The in and not_in operators read the Values list and ignore the single Value
                    // property, so a condition that only sets Value is never met by them.
                    if (condition.Values == null || condition.Values.Count == 0)
                    {
                        Console.WriteLine($"DEBUG - Condition values list is null or empty for in operator");
                        return false;
                    }
                    // This matches when the whole field value equals any listed entry, ignoring
                    // case. A joined multi-select value like "A,B" matches only an entry that is
                    // literally "A,B".
                    return condition.Values.Any(v => fieldValue.Equals(v, StringComparison.OrdinalIgnoreCase));
                case "not_in":
                    if (condition.Values == null || condition.Values.Count == 0)
                    {
                        Console.WriteLine($"DEBUG - Condition values list is null or empty for not_in operator");
                        return false;
                    }
                    return !condition.Values.Any(v => fieldValue.Equals(v, StringComparison.OrdinalIgnoreCase));
                // Any operator other than the seven handled names, after lowercasing, is treated
                // as not met rather than raising an error.
                default:
                    Console.WriteLine($"DEBUG - Unknown operator: {condition.Operator}");
                    return false;
            }
        }

        /// <summary>
        /// Produces a comparison key for platform names, so names that differ only in case, spacing
        /// or punctuation collide; null or whitespace input yields an empty key.
        /// </summary>
        private static string NormalizeNameForUniqueness(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // Normalize: lowercase and remove non-alphanumeric characters to catch variations like "SyvaNex LMS" vs "SyvaNexLMS"
            var lower = name.ToLowerInvariant();
            // For example "SyvaNex LMS" and "syvanex-lms" both become "syvanexlms".
            // char.IsLetterOrDigit accepts non-ASCII letters too, so accented letters are kept.
            var normalized = new string(lower.Where(ch => char.IsLetterOrDigit(ch)).ToArray());
            return normalized;
        }

        /// <summary>
        /// Unlike the uniqueness key, this keeps case and punctuation and strips only whitespace,
        /// so "Bright Path" becomes "BrightPath". Null or whitespace input is returned unchanged.
        /// </summary>
        private static string FormatPlatformName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;
            // Always remove spaces from platform names
            return new string(name.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        /// <summary>
        /// Supplies a fixed list of twenty suggestions, and the recommended name is the first entry
        /// of that list.
        /// </summary>
        private PlatformNameResponse GetDefaultPlatformNames()
        {
            return new PlatformNameResponse
            {
                PlatformNames = new List<string>
                {
                    // Single-word, professional names
                    "ThriveLearn", "IgnitusLMS", "BrightPath", "LearnQuest", "EduFlow", "SkillForge",
                    "GrowthHub", "LearnVault", "EduSphere", "TalentBridge", "KnowledgeBase", "LearnMatrix",
                    "EduConnect", "SkillVault", "LearnHub", "EduForge", "TalentFlow", "KnowledgeFlow",
                    "LearnSphere", "EduMatrix"
                },
                RecommendedName = "ThriveLearn"
            };
        }

        /// <summary>
        /// The array index is translated to a step ID through the same step mapping used elsewhere,
        /// so an index that no step occupies yields null without any form data lookup.
        /// </summary>
        private DynamicStepModel? GetFormDataByArrayIndex(Dictionary<string, DynamicStepModel> formData, int index)
        {
            var stepId = GetStepIdFromArrayIndex(index);
            if (stepId == null) return null;
            
            return GetFormDataByStepId(formData, stepId);
        }

        /// <summary>
        /// Inverts the step-to-index mapping on each call. With the fallback mapping, index 14
        /// gives "stp_contentlibrarydetails" and index 23 gives null. Because the mapping is
        /// rebuilt every time, each call reads the steps file again.
        /// </summary>
        private string? GetStepIdFromArrayIndex(int arrayIndex)
        {
            // Get dynamic mapping from step IDs to indices
            var stepIdToIndex = GetStepIdToIndexMapping();
            var indexToStepId = stepIdToIndex.ToDictionary(x => x.Value, x => x.Key);
            return indexToStepId.TryGetValue(arrayIndex, out var stepId) ? stepId : null;
        }

        /// <summary>
        /// Builds a comma-separated summary of the checked use-case boxes of one step, returning an
        /// empty string when the step or its fields are missing.
        /// </summary>
        private string GetUseCasesFromFormData(DynamicStepModel? stepData)
        {
            if (stepData?.Fields == null) return "";
            
            var useCases = new List<string>();
            
            foreach (var field in stepData.Fields)
            {
                // Only fields whose value is exactly the lowercase string "true" count as checked,
                // so "True" or "on" are skipped.
                if (field.Value == "true" && !string.IsNullOrEmpty(field.Name))
                {
                    // Map field names to user-friendly use case names
                    var useCase = field.Name switch
                    {
                        "SalesTraning" => "Sales Training",
                        "EmployeeTraning" => "Employee Training",
                        "AgentTraning" => "Agent Training",
                        "InvestorTraning" => "Investors Training",
                        "DistributorTraning" => "Distributors Training",
                        _ => field.Label
                    };
                    
                    // Names that are empty or already collected are skipped, so two boxes mapping
                    // to the same name appear once. For example, checked SalesTraning and
                    // EmployeeTraning give "Sales Training, Employee Training".
                    if (!string.IsNullOrEmpty(useCase) && !useCases.Contains(useCase))
                    {
                        useCases.Add(useCase);
                        Console.WriteLine($"DEBUG - Added use case: {useCase}");
                    }
                }
                
                // Handle Others field
                if (field.Name == "Others" && !string.IsNullOrEmpty(field.Value) && field.Value != "true")
                {
                    // Free text from the Others field is added with an "Other: " prefix and,
                    // unlike the checkbox names, without a duplicate check. An Others value of
                    // "true" is instead handled as a checkbox above, using its label.
                    useCases.Add($"Other: {field.Value}");
                    Console.WriteLine($"DEBUG - Added other use case: {field.Value}");
                }
            }
            
            // Entries are joined with a comma and a space in the order they were found, and
            // finding no use cases gives an empty string.
            var result = string.Join(", ", useCases);
            Console.WriteLine($"DEBUG - Final use cases string: {result}");
            return result;
        }

        private List<string> GetSelectedFeaturesFromFormData(DynamicStepModel? stepData)
        {
            // Collects the labels of every field whose value is exactly "true", in field order and
            // keeping duplicates. Checked fields without a label are left out.
            if (stepData?.Fields == null) return new List<string>();
            
            var features = new List<string>();
            
            foreach (var field in stepData.Fields)
            {
                if (field.Value == "true" && !string.IsNullOrEmpty(field.Label))
                {
                    features.Add(field.Label);
                }
            }
            
            return features;
        }

        /// <summary>
        /// Writes one multi-line entry describing a content-library submission to CalmemexLogger.
        /// Any failure while building or writing it is caught and logged, so the caller continues.
        /// </summary>
        private void LogContentLibrarySubmission(DynamicStepModel? model)
        {
            try
            {
                var builder = new StringBuilder();
                builder.AppendLine("[stp_contentlibrarydetails] Next clicked");
                builder.AppendLine($"SessionID: {GetCacheSessionId()}");
                builder.AppendLine($"UserEmailID: {model?.EmailID ?? "N/A"}");
                builder.AppendLine($"StepId: {model?.StepId ?? "N/A"}");
                var selectedLibraryField = model?.Fields?.FirstOrDefault(f => f.Name == "selectedcontentlibrary");
                // A missing selection field is logged as an empty value rather than as N/A.
                var selectedLibraryValue = selectedLibraryField?.Value ?? string.Empty;
                builder.AppendLine($"SelectedContentLibrary: {selectedLibraryValue}");

                if (model?.Fields != null && model.Fields.Count > 0)
                {
                    builder.AppendLine("Fields:");

                    foreach (var field in model.Fields)
                    {
                        if (field == null)
                        {
                            continue;
                        }

                        var rawValue = field.Value ?? string.Empty;
                        // Truncate very large values (e.g., file contents) to keep the log readable.
                        if (rawValue.Length > 512)
                        {
                            // For example, a value of 600 characters is logged as its first 512
                            // characters followed by "...".
                            rawValue = rawValue.Substring(0, 512) + "...";
                        }

                        builder.AppendLine($"  - {field.Label ?? "(no label)"} ({field.Name ?? "(no name)"}) = {rawValue}");
                    }
                }
                else
                {
                    builder.AppendLine("Fields: (none submitted)");
                }

                // The whole entry is built first and appended in one call, so a failure midway
                // writes only the failure message.
                CalmemexLogger.Append(builder.ToString());
            }
            catch (System.Exception ex)
            {
                CalmemexLogger.Append("[stp_contentlibrarydetails] Failed to log submission details.", ex);
            }
        }

        // Helper method to save step details to session
        private async Task SaveStepDetails(DynamicStepModel model)
        {
            // Initialize session data for new user identified by email
            if (!string.IsNullOrEmpty(model.EmailID))
            {
                // Check if this is an existing user
                var existingUser = await _formService.GetUserByEmailAsync(model.EmailID);
                // Stores in the session what one submitted step contributes: the user email and
                // initial activity log, use cases from the personal steps, MOOC provider choices,
                // the generic per-step storage and content-library domains. The branches are keyed
                // on StepId, and HandleDynamicSessionStorage runs for every step, after the MOOC
                // handling.
                var isNewUser = existingUser == null;
                Console.WriteLine($"DEBUG - SaveStepDetails - Email: {model.EmailID}, Existing User: {existingUser != null}, Session ID: {existingUser?.SessionID ?? GetCacheSessionId()}");
                // Every save that carries an email overwrites UserEmail, so later steps read the
                // most recently submitted email.
                HttpContext.Session.SetString("UserEmail", model.EmailID);
                
                // Initialize activity tracking with ResumeLog if it's a new user
                if (isNewUser || string.IsNullOrEmpty(HttpContext.Session.GetString("UserActivity")))
                {
                    // A known user keeps their stored SessionID for the activity log, while a new
                    // one falls back to the cache session ID. The ResumeLog entry is also written
                    // for a returning user whose session has no UserActivity yet.
                    var sessionId = existingUser?.SessionID ?? GetCacheSessionId();
                    await SaveSessionActivityAsync("ResumeLog", "ResumeLog", sessionId);
                }
                
                // Set session tracking flag to prevent SessionTracking middleware from saving again
                HttpContext.Items["SessionTrackingSaved"] = true;
            }

            // Extract use cases from the form data if this is the personnel step
            if ((model.StepId == "stp_personneldetails" || model.StepId == "stp_otpdetails" || model.StepId == "stp_personaldetails") && model.Fields != null)
            {
                // Use cases are stored only when at least one was found, so a later submission
                // with nothing checked leaves the earlier UseCases value in place.
                var useCases = GetUseCasesFromFormData(model);
                if (!string.IsNullOrEmpty(useCases))
                {
                    HttpContext.Session.SetString("UseCases", useCases);
                    Console.WriteLine($"DEBUG - Saved use cases to session: {useCases}");
                }
            }
            
            // Capture all MOOC provider selections from the form
            if (model.StepId == "stp_mooccontentprovider" && model.Fields != null)
            {
                // Process the MOOC provider selection directly
                await ProcessMOOCProviderSelectionAsync(model);
                
                // Also capture any other MOOC provider checkboxes that were checked in this form submission
                await CaptureAllMOOCProvidersFromForm();
            }
            
            // Handle dynamic session storage for user database integration
            await HandleDynamicSessionStorage(model);
            
            // If this is the Content Library step, capture the selected libraries and their domains
            if (model.StepId == "stp_contentlibrarydetails" && model.Fields != null)
            {
                // The selection comes from ValueList, so a field that carries no list yields an
                // empty selection and clears the stored domains below.
                var selectedLibrariesField = model.Fields.FirstOrDefault(f => f.Name == "selectedcontentlibrary");
                var selectedLibraries = selectedLibrariesField?.ValueList ?? new List<string>();

                // Handle custom content library name if "Other" is selected
                if (selectedLibraries.Contains("Other"))
                {
                    // The custom name is saved only when "Other" is among the selections and a
                    // non-empty name was given. This code does not remove it when "Other" is
                    // deselected later.
                    var otherNameField = model.Fields.FirstOrDefault(f => f.Name == "otherlibraryname");
                    if (otherNameField != null && !string.IsNullOrEmpty(otherNameField.Value))
                    {
                        // Save custom name to session for later use
                        HttpContext.Session.SetString("CustomContentLibraryName", otherNameField.Value);
                        Console.WriteLine($"DEBUG - Saved custom content library name: {otherNameField.Value}");
                    }
                }

                // Create a JSON object with library names as keys and their domains as values
                var libraryDomains = new Dictionary<string, string>();

                // Each selection is paired with a URL field looked up by name. For a value not in
                // the table, "My Lib" would look for a field named "myliblibrary".
                foreach (var library in selectedLibraries)
                {
                    // Skip "Other" as it doesn't have a domain
                    if (library != "Other")
                    {
                        // Map content library values to their corresponding domain fields
                        var domainFieldName = library switch
                        {
                            "LinkedInLearning" => "linkedinlearninglibraryurl",
                            "Coursera" => "courserallibraryurl",
                            "Udemy" => "udemylibraryurl",
                            "OpenEdx" => "openedxlibraryurl",
                            "Moodle" => "moodlelibraryurl",
                            "ICEPHalo" => "icephalolibraryurl",
                            "TalentLMS" => "talentlmslibraryurl",
                            "Docebo" => "doceborlibraryurl",
                            _ => $"{library.ToLower().Replace(" ", "")}library"
                        };

                        // Libraries whose URL field is missing or empty are left out of the stored
                        // JSON.
                        var domainField = model.Fields.FirstOrDefault(f => f.Name == domainFieldName);

                        if (domainField != null && !string.IsNullOrEmpty(domainField.Value))
                        {
                            // Format the library name for the display value
                            var libraryDisplay = library switch
                            {
                                "LinkedInLearning" => "LinkedinLearning",
                                "Coursera" => "Coursera",
                                "Udemy" => "Udemy",
                                "OpenEdx" => "OpenEdx",
                                "Moodle" => "Moodle",
                                "ICEPHalo" => "ICEPHalo",
                                "TalentLMS" => "TalentLMS",
                                "Docebo" => "Docebo",
                                _ => library.Replace(" ", "")
                            };
                            // The key is a display form of the name: known values map to fixed
                            // spellings that can differ in case from the selection, and an
                            // unmapped "My Lib" becomes "MyLib". Two selections with the same
                            // display form keep the last URL.
                            libraryDomains[libraryDisplay] = domainField.Value;
                        }
                    }
                }

                // Store the library domains as JSON in session
                if (libraryDomains.Count > 0)
                {
                    // The session value is a JSON object with display names as keys and URLs as
                    // values, and it replaces any earlier value under this key.
                    HttpContext.Session.SetString("ContentLibraryDomains", System.Text.Json.JsonSerializer.Serialize(libraryDomains));
                }
                else
                {
                    // Clear the session variable if no domains are provided
                    HttpContext.Session.Remove("ContentLibraryDomains");
                }
            }
        }

        // Helper method to get master domain JSON based on selected product (legacy support)
        private string GetMasterDomainJson(string selectedProduct)
        {
            // Mapping of products to their corresponding master domains
            var productDomainMapping = new Dictionary<string, Dictionary<string, string>>
            {
                ["VioletLMS"] = new Dictionary<string, string>
                {
                    ["Ultra"] = "lmsmasterultra.learnhost.example",
                    ["Lite"] = "lmsmasterlite.learnhost.example",
                    ["Pro"] = "lmsmasterpro.learnhost.example"
                },
                ["VioletLXP"] = new Dictionary<string, string>
                {
                    ["Ultra"] = "lxpmaster.learnhost.example"
                },
                ["Compliance"] = new Dictionary<string, string>
                {
                    ["Ultra"] = "lmsmaster.policyhub.example"
                }
            };

            // Create a new dictionary with only the selected product's mapping
            // SelectedProduct should be like "VioletLMS", "VioletLXP", "Compliance", or "BusinessBytes"
            if (!string.IsNullOrEmpty(selectedProduct) && productDomainMapping.ContainsKey(selectedProduct))
            {
                // Returns the plan-to-domain table of the selected product, wrapped under that
                // product's name. For example, a product with only an Ultra plan gives a one-key
                // object whose value maps "Ultra" to its domain. The product lookup here is
                // case-sensitive, unlike GetMasterDomainForPlan, and an unknown or empty product
                // gives "{}".
                var selectedMapping = new Dictionary<string, Dictionary<string, string>>
                {
                    [selectedProduct] = productDomainMapping[selectedProduct]
                };
                
                var json = System.Text.Json.JsonSerializer.Serialize(selectedMapping);
                Console.WriteLine($"[GetMasterDomainJson] SelectedProduct='{selectedProduct}', JSON={json}");
                return json;
            }
            else
            {
                Console.WriteLine($"[GetMasterDomainJson] No mapping found for SelectedProduct='{selectedProduct}', returning empty JSON");
                // Return empty JSON if no selection or selection not found
                return "{}";
            }
        }

        // Helper method to get master domain based on selected product and plan
        private string GetMasterDomainForPlan(string selectedProduct, string selectedPlan)
        {
            // Mapping of products and plans to their corresponding master domains
            var productPlanDomainMapping = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["VioletLMS"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Ultra"] = "lmsmasterultra.learnhost.example",
                    ["Lite"] = "lmsmasterlite.learnhost.example",
                    ["Pro"] = "lmsmasterpro.learnhost.example"
                },
                ["VioletLXP"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Ultra"] = "lxpmaster.learnhost.example",
                    ["LXP"] = "lxpmaster.learnhost.example" // LXP plan within VioletLXP product maps to LXP URL
                },
                ["Compliance"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Ultra"] = "lmsmaster.policyhub.example"
                }
            };

            // Get the master domain for the selected product and plan
            if (!string.IsNullOrEmpty(selectedProduct) && productPlanDomainMapping.ContainsKey(selectedProduct))
            {
                // Product and plan names both match regardless of case. An unknown product, or a
                // product without the requested plan, gives an empty string after the available
                // choices are logged.
                var planMapping = productPlanDomainMapping[selectedProduct];
                if (!string.IsNullOrEmpty(selectedPlan) && planMapping.ContainsKey(selectedPlan))
                {
                    var domain = planMapping[selectedPlan];
                    Console.WriteLine($"[GetMasterDomainForPlan] SelectedProduct='{selectedProduct}', SelectedPlan='{selectedPlan}', Domain='{domain}'");
                    return domain;
                }
                else
                {
                    Console.WriteLine($"[GetMasterDomainForPlan] Plan '{selectedPlan}' not found for product '{selectedProduct}'. Available plans: {string.Join(", ", planMapping.Keys)}");
                }
            }
            else
            {
                Console.WriteLine($"[GetMasterDomainForPlan] Product '{selectedProduct}' not found in mapping");
            }

            return "";
        }

        /// <summary>
        /// Returns true when the query string's appname is exactly the compliance value, compared
        /// case-sensitively, or when the form service reports compliance mode. The service is
        /// consulted even when the query already matched.
        /// </summary>
        private bool IsComplianceMode()
        {
            // Check if URL contains appname=violet_compliance
            var urlAppname = Request.Query["appname"].ToString();
            var isComplianceFromUrl = urlAppname == "violet_compliance";
            
            // Also check the service method as backup
            var isComplianceFromService = _formService.IsComplianceMode();
            
            // Return true if either check succeeds
            var result = isComplianceFromUrl || isComplianceFromService;
            Console.WriteLine($"[IsComplianceMode] URL appname: '{urlAppname}', isComplianceFromUrl: {isComplianceFromUrl}, isComplianceFromService: {isComplianceFromService}, final result: {result}");
            
            return result;
        }



        /// <summary>
        /// Persists MOOC recommendations only when both the recommendations JSON and the selected
        /// provider are in the session. A deserialization or database error is written to the
        /// console and does not reach the caller.
        /// </summary>
        private async Task SaveMOOCCourseRecommendationsIfAvailable(string userEmail)
        {
            try
            {
                // Check if we have MOOC course recommendations in session
                var recommendationsJson = HttpContext.Session.GetString("MOOCCourseRecommendations");
                var selectedProvider = HttpContext.Session.GetString("SelectedMOOCProvider");
                
                if (!string.IsNullOrEmpty(recommendationsJson) && !string.IsNullOrEmpty(selectedProvider))
                {
                    var recommendations = System.Text.Json.JsonSerializer.Deserialize<List<MOOCCourseRecommendation>>(recommendationsJson);
                    
                    // A null or empty list is skipped without logging, because the else branch
                    // logs only when a session value is missing.
                    if (recommendations != null && recommendations.Count > 0)
                    {
                        Console.WriteLine($"[SaveMOOCCourseRecommendationsIfAvailable] Saving {recommendations.Count} MOOC recommendations for provider: {selectedProvider}");

                        // Pass the session's email so the DB row is keyed to the actual user
                        await SaveMOOCCourseRecommendationsToDatabase(recommendations, selectedProvider, userEmail);
                    }
                }
                else
                {
                    Console.WriteLine("[SaveMOOCCourseRecommendationsIfAvailable] No MOOC recommendations or provider found in session");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SaveMOOCCourseRecommendationsIfAvailable] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the mapping from step IDs to array indices dynamically from form-steps.json
        /// </summary>
        private Dictionary<string, int> GetStepIdToIndexMapping()
        {
            // Reads the configured form-steps JSON file under the web root and maps each StepId to
            // its position in the array, so a step's index is its order in the file.
            var mapping = new Dictionary<string, int>();
            
            try
            {
                var fileName = GetFormStepsFileName();
                var filePath = Path.Combine(_env.WebRootPath, fileName);
                
                if (System.IO.File.Exists(filePath))
                {
                    var jsonContent = System.IO.File.ReadAllText(filePath);
                    var steps = System.Text.Json.JsonSerializer.Deserialize<List<object>>(jsonContent);
                    
                    if (steps != null)
                    {
                        for (int i = 0; i < steps.Count; i++)
                        {
                            dynamic step = steps[i];
                            // Each element is a JsonElement behind dynamic. A step without a
                            // StepId property throws, which discards the partly built mapping in
                            // favour of the fixed fallback.
                            var stepId = step.GetProperty("StepId").GetString();
                            
                            if (!string.IsNullOrEmpty(stepId))
                            {
                                // A StepId that appears twice keeps the index of its last
                                // occurrence.
                                mapping[stepId] = i;
                            }
                        }
                    }
                }
                else
                {
                    // Throwing here sends a missing file into the same fallback as a parse
                    // failure. An existing file that holds an empty array, however, gives an empty
                    // mapping with no fallback.
                    throw new FileNotFoundException("Form steps file not found.", filePath);
                }
            }
            catch (Exception)
            {
                // Fallback to static mapping if the file is missing or dynamic loading fails
                mapping = new Dictionary<string, int>
                {
                    { "stp_personneldetails", 0 },
                    { "stp_otpdetails", 1 },
                    { "stp_organizationdetails", 2 },
                    { "stp_industrydetails", 3 },
                    { "stp_usecasesdetails", 4 },
                    { "stp_currentlmsdetails", 5 },
                    { "stp_lmsproviderdetails", 6 },
                    { "stp_expectedusercountdetails", 7 },
                    { "stp_aisuggestproductdetails", 8 },
                    { "stp_solutionwouldexploredetails", 9 },
                    { "stp_addfeaturedetails", 10 },
                    { "stp_nameforyourplatformdetails", 11 },
                    { "stp_logoforyourplatformdetails", 12 },
                    { "stp_colorforyourplatformdetails", 13 },
                    { "stp_contentlibrarydetails", 14 },
                    { "stp_mooccontentprovider", 15 },
                    { "stp_virtualclassroomintegration", 16 },
                    { "stp_communicationmediumintegration", 17 },
                    { "stp_hrmsplatformintegration", 18 },
                    { "stp_singlesignonintegration", 19 },
                    { "stp_videostreamingintegrations", 20 },
                    { "stp_addteammemberforsetupandtesting", 21 },
                    { "stp_productplandetails", 22 }
                };
            }

            return mapping;
        }
        
        /// <summary>
        /// Gets the array index from a step ID using dynamic mapping
        /// </summary>
        private int GetArrayIndexFromStepId(string stepId)
        {
            // An unknown step ID maps to index 0, the same index as the first step, so callers
            // cannot tell a missing ID from the first step.
            var mapping = GetStepIdToIndexMapping();
            return mapping.TryGetValue(stepId, out var index) ? index : 0;
        }

}
}
