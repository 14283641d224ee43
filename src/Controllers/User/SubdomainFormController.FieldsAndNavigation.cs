/*
 * Reads posted team members, fixes up logo URLs and restores field options, then saves step data
 * and chooses which form step to show next for a multi-step signup controller. Forward moves
 * follow a step's navigation conditions or its NextStep link, then start extra recommendation work
 * tied to particular step-to-step moves. Backward moves first apply fixed rules for the LMS
 * branch, the feature step and the virtual classroom step, then walk PreviousStep links past
 * hidden or auto-submit-only steps. Choices that must outlive a request sit in session keys
 * (SelectedProduct, UsingLMSChoice, VirtualPrevStep), and step definitions in _steps are copied
 * through JSON before use.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;
using SubdomainPlatform.Models.User;
using System.Text.Json;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Base;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using SubdomainPlatform.Models;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Reads team members directly from Request.Form, not from the bound field, and always
        /// replaces field.TeamMembers, so a post carrying no team member keys clears any earlier
        /// list instead of keeping it.
        /// </summary>
        private async Task ProcessTeamMembersFieldAsync(FieldModel field)
        {
            _logger?.LogDebug("Processing team members for Step 23");
            
            var teamMembers = new List<TeamMember>();
            var requestForm = Request.Form;
            
            // First find all team member indices by looking for FirstName fields
            var teamMemberIndices = await ExtractTeamMemberIndicesAsync(requestForm);

            // An empty index set means every row was removed on the page; storing an empty list
            // rather than returning early keeps the deletion.
            if (!teamMemberIndices.Any())
            {
                _logger?.LogDebug("No team members found in form - all team members may have been deleted");
                field.TeamMembers = new List<TeamMember>();
                return;
            }

            await BuildTeamMembersListAsync(teamMemberIndices, requestForm, teamMembers);
            field.TeamMembers = teamMembers;
            _logger?.LogDebug("Total team members extracted: {Count}", teamMembers.Count);
        }

        /// <summary>
        /// Collects the distinct numeric indices of team member rows, using each FirstName key as
        /// the marker for a row. Indices need not be contiguous: after row 1 is deleted the set may
        /// be {0, 2}. The second pass accepts the pattern anywhere in a key, and the HashSet makes
        /// an index found by both passes count once.
        /// </summary>
        private async Task<HashSet<int>> ExtractTeamMemberIndicesAsync(IFormCollection requestForm)
        {
            var teamMemberIndices = new HashSet<int>();
            
            // Extract indices from form keys
            foreach (var key in requestForm.Keys)
            {
                // Pass one only counts keys under the exact Fields[0].TeamMembers[ prefix, e.g.
                // "Fields[0].TeamMembers[3].FirstName" gives index 3.
                if (key.StartsWith("Fields[0].TeamMembers[") && key.Contains("].FirstName"))
                {
                    // Only the first TeamMembers[n] in the key is read; \d+ excludes negative
                    // numbers, and a digit run too large for int fails TryParse, so that key is
                    // ignored.
                    var match = Regex.Match(key, @"TeamMembers\[(\d+)\]");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int index))
                    {
                        teamMemberIndices.Add(index);
                        _logger?.LogDebug("Found team member index: {Index}", index);
                    }
                }
            }

            // Alternative selector to ensure we capture all team members
            foreach (var key in requestForm.Keys)
            {
                // Values are later read only under the Fields[0] prefix, so an index found only
                // through some other prefix yields blank names and is dropped as empty.
                if (key.Contains("TeamMembers[") && key.Contains("].FirstName"))
                {
                    var match = Regex.Match(key, @"TeamMembers\[(\d+)\]");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int index))
                    {
                        teamMemberIndices.Add(index);
                        _logger?.LogDebug("Found team member index (alternative): {Index}", index);
                    }
                }
            }

            return teamMemberIndices;
        }

        /// <summary>
        /// Walks indices in ascending order so the list follows the form's row numbers rather than
        /// key order, and gaps disappear: indices {0, 2} become list positions 0 and 1.
        /// </summary>
        private async Task BuildTeamMembersListAsync(HashSet<int> teamMemberIndices, IFormCollection requestForm, List<TeamMember> teamMembers)
        {
            // Get team members from hidden fields
            foreach (var index in teamMemberIndices.OrderBy(x => x))
            {
                // A missing key gives an empty StringValues, and ToString on it yields an empty
                // string, so absent inputs read as blank rather than null.
                var firstName = requestForm[$"Fields[0].TeamMembers[{index}].FirstName"].ToString();
                var lastName = requestForm[$"Fields[0].TeamMembers[{index}].LastName"].ToString();
                var email = requestForm[$"Fields[0].TeamMembers[{index}].Email"].ToString();
                var mobile = requestForm[$"Fields[0].TeamMembers[{index}].Mobile"].ToString();

                _logger?.LogDebug("Team member {Index}: {FirstName} {LastName} - {Email} - {Mobile}", index, firstName, lastName, email, mobile);

                // Add team member if they have name data
                if (!string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName))
                {
                    var teamMember = new TeamMember
                    {
                        FirstName = firstName,
                        LastName = lastName,
                        Email = email,
                        Mobile = mobile
                    };

                    teamMembers.Add(teamMember);
                    _logger?.LogDebug("Added team member {Index} to list", index);
                }
                else
                {
                    _logger?.LogDebug("Skipped empty member at index: {Index}", index);
                }
            }
        }

        private async Task ProcessBrowseFieldAsync(FieldModel field, int fieldIndex, DynamicStepModel model)
        {
            if ((model.Fields[fieldIndex].Value != null))
            {
                // Any value containing "http" anywhere, not only as a prefix, is treated as
                // already absolute and left unchanged.
                if (!field.Value.Contains("http"))
                {
                    model.Fields[fieldIndex].Value = this.Request.Scheme + "://" + this.Request.Host.ToString() + field.Value;
                }
            }
            else
            {
                model.Fields[fieldIndex].Value = field.AILogoURL;
            }
        }

        /// <summary>
        /// For the selectedproduct field of stp_solutionwouldexploredetails the posted options are
        /// kept and the choice is stored in session; every other field gets its options reset from
        /// the step definition. That reset is by position, so it relies on the posted fields being
        /// in the same order as the definition's fields.
        /// </summary>
        private async Task ProcessStepSpecificFieldsAsync(DynamicStepModel model, FieldModel field, int fieldIndex)
        {
            // Preserve AI-reordered options for step 9
            if (model.StepId == "stp_solutionwouldexploredetails" && field.Name == "selectedproduct")
            {
                _logger?.LogDebug("Step 9 POST - Preserving AI-reordered options for {FieldName}", field.Name);

                // Store the selected product in session for other steps to know
                if (!string.IsNullOrEmpty(field.Value))
                {
                    HttpContext.Session.SetString("SelectedProduct", field.Value);
                    _logger?.LogDebug("Stored selected product in session: {SelectedProduct}", field.Value);
                }
            }
            else
            {
                // For other fields, restore original options from steps.json
                var originalStep = _steps.Find(s => s.Step == model?.Step);
                // Guards the positional copy: an index past the definition's field count leaves
                // the posted options as they are.
                if (originalStep != null && originalStep.Fields != null && fieldIndex < originalStep.Fields.Count)
                {
                    // Create a deep copy to avoid reference issues
                    var originalStepJson = JsonSerializer.Serialize(originalStep);
                    var originalStepCopy = JsonSerializer.Deserialize<DynamicStepModel>(originalStepJson);
                    model.Fields[fieldIndex].Options = originalStepCopy.Fields[fieldIndex].Options;
                }
            }
        }

        /// <summary>
        /// Wraps SaveStepDetails so that any exception is logged and swallowed; callers get no
        /// signal that saving failed and go on to navigate anyway.
        /// </summary>
        private async Task SaveStepDetailsAsync(DynamicStepModel model)
        {
            try
            {
                await SaveStepDetails(model);
                _logger?.LogDebug("Successfully saved step details for StepId: {StepId}", model.StepId);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error saving step details for StepId: {StepId}", model.StepId);
                // Continue with navigation even if save fails
            }
        }

        /// <summary>
        /// Returns the id of the step to show after this post. Any navigation value other than
        /// "back", null included, counts as forward. An unknown current StepId falls back to
        /// stp_personneldetails, and the definition is deep-copied first so the handlers cannot
        /// change the shared definitions.
        /// </summary>
        private async Task<string> DetermineNextStepAsync(DynamicStepModel model, string navigation, Dictionary<string, DynamicStepModel> formData)
        {
            string nextStepId = "stp_personneldetails";

            var currentStepDef = _steps.Find(s => s.StepId == model?.StepId);
            if (currentStepDef == null)
            {
                nextStepId = "stp_personneldetails";
            }
            else
            {
                // Create a deep copy to avoid reference issues
                var currentStepDefJson = JsonSerializer.Serialize(currentStepDef);
                var currentStepDefCopy = JsonSerializer.Deserialize<DynamicStepModel>(currentStepDefJson);

                if (navigation != "back")
                {
                    nextStepId = await HandleForwardNavigationAsync(currentStepDefCopy, formData, model);
                }
                else
                {
                    nextStepId = await HandleBackwardNavigationAsync(currentStepDefCopy, formData);
                }
            }

            _logger?.LogDebug("Determined next step: {NextStepId} for navigation: {Navigation}", nextStepId, navigation);
            return nextStepId;
        }

        /// <summary>
        /// Precedence is navigation conditions, then NextStep, then an empty string meaning the
        /// form has ended.
        /// </summary>
        private async Task<string> HandleForwardNavigationAsync(DynamicStepModel currentStepDef, Dictionary<string, DynamicStepModel> formData, DynamicStepModel model)
        {
            string nextStepId;

            // Check if step has navigation conditions
            if (currentStepDef.NavigationConditions != null && currentStepDef.NavigationConditions.Count > 0)
            {
                nextStepId = EvaluateNavigationConditions(currentStepDef, formData);
                _logger?.LogDebug("Condition-based navigation result: {NextStepId}", nextStepId);
            }
            else if (!string.IsNullOrEmpty(currentStepDef.NextStep))
            {
                nextStepId = currentStepDef.NextStep;
                _logger?.LogDebug("Using simple NextStep: {NextStepId}", nextStepId);
            }
            else
            {
                nextStepId = "";
                _logger?.LogDebug("No NextStep defined, end of form");
            }

            // Handle AI module transitions
            await HandleAITransitionsAsync(model, nextStepId, formData);
            
            return nextStepId;
        }

        /// <summary>
        /// Returns the resolved previous step when there is one, falls back to the raw PreviousStep
        /// only if resolution gives empty, and returns an empty string at the first step.
        /// </summary>
        private async Task<string> HandleBackwardNavigationAsync(DynamicStepModel currentStepDef, Dictionary<string, DynamicStepModel> formData)
        {
            string nextStepId;

            // Use dynamic previous-step resolution so MOOC flow can branch based on the user's earlier
            // selections (e.g., "MOOC Content Library" vs "Content Library").
            var resolvedPreviousStepId = ResolveEffectivePreviousStepId(currentStepDef, formData);
            if (!string.IsNullOrEmpty(resolvedPreviousStepId))
            {
                nextStepId = resolvedPreviousStepId;
                _logger?.LogDebug("Backward navigation using resolved PreviousStep: {NextStepId}", nextStepId);
            }
            else if (!string.IsNullOrEmpty(currentStepDef.PreviousStep))
            {
                nextStepId = currentStepDef.PreviousStep;
                _logger?.LogDebug("Backward navigation using PreviousStep: {NextStepId}", nextStepId);
            }
            else
            {
                nextStepId = "";
                _logger?.LogDebug("No PreviousStep defined, beginning of form");
            }

            return nextStepId;
        }

        /// <summary>
        /// Fixed rules from ResolveCustomPreviousStep win; otherwise walks the PreviousStep chain
        /// until a step that should not be skipped. Trace: A points back to B, which is hidden from
        /// the progress bar, and B points back to C, which is visible, so C is returned. If the
        /// walk stops on a repeated id or an id missing from _steps, that id itself is returned; if
        /// the chain runs out, the empty or null end value is returned.
        /// </summary>
        private string ResolveEffectivePreviousStepId(DynamicStepModel currentStep, Dictionary<string, DynamicStepModel> formData = null)
        {
            if (currentStep == null)
            {
                return null;
            }

            var customPrevStep = ResolveCustomPreviousStep(currentStep, formData);
            if (!string.IsNullOrEmpty(customPrevStep))
            {
                return customPrevStep;
            }

            // Case-insensitive set, so ids differing only in case count as the same step when
            // spotting a cycle; the _steps lookup below is case-sensitive.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidateStepId = currentStep.PreviousStep;

            while (!string.IsNullOrEmpty(candidateStepId))
            {
                if (!visited.Add(candidateStepId))
                {
                    _logger?.LogWarning("Detected loop while resolving previous step for {StepId}", currentStep.StepId);
                    break;
                }

                var candidate = _steps?.Find(s => s.StepId == candidateStepId);
                if (candidate == null)
                {
                    break;
                }

                if (!ShouldSkipStepForBackwardNavigation(candidate))
                {
                    return candidateStepId;
                }

                candidateStepId = candidate.PreviousStep;
            }

            return candidateStepId;
        }

        /// <summary>
        /// Returns a fixed back-target for certain steps, or null to let the PreviousStep walk
        /// decide. A null formData returns null for every step, even those whose rule does not read
        /// form data.
        /// </summary>
        private string ResolveCustomPreviousStep(DynamicStepModel currentStep, Dictionary<string, DynamicStepModel> formData)
        {
            if (formData == null)
            {
                return null;
            }

            // Check the UsingLMS choice from these sources:
            // 1. Session (most recent user selection)
            // 2. Form data "UsingLMS" field of the stp_currentlmsdetails step
            if (string.Equals(currentStep.StepId, "stp_expectedusercountdetails", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("[BackNav-LMS] ========== Resolving previous step for stp_expectedusercountdetails ==========");
                
                // Check session first
                var usingLMSChoice = HttpContext?.Session?.GetString("UsingLMSChoice") ?? string.Empty;
                _logger?.LogInformation("[BackNav-LMS] Session UsingLMSChoice: '{UsingLMSChoice}' (IsEmpty={IsEmpty})", usingLMSChoice, string.IsNullOrWhiteSpace(usingLMSChoice));
                
                // Check form data for lmsStep
                var lmsStep = GetFormDataByStepId(formData, "stp_currentlmsdetails");
                _logger?.LogInformation("[BackNav-LMS] lmsStep from formData: {IsNull}", lmsStep == null ? "NULL" : "FOUND");
                
                var usingLmsField = lmsStep?.Fields?.FirstOrDefault(f => f.Name == "UsingLMS");
                _logger?.LogInformation("[BackNav-LMS] usingLmsField: {IsNull}", usingLmsField == null ? "NULL" : "FOUND");
                
                // Uses the single Value first, then the first ValueList entry, then empty; both
                // sources fall back to empty, so the final choice is never null and Trim below
                // cannot fail on null.
                var usingLmsFromForm = usingLmsField?.Value ?? usingLmsField?.ValueList?.FirstOrDefault() ?? string.Empty;
                _logger?.LogInformation("[BackNav-LMS] Form UsingLMS value: '{UsingLmsFromForm}' (IsEmpty={IsEmpty})", usingLmsFromForm, string.IsNullOrWhiteSpace(usingLmsFromForm));
                
                // Consolidate: prefer session, fall back to form
                var finalUsingLMSChoice = !string.IsNullOrWhiteSpace(usingLMSChoice) ? usingLMSChoice : usingLmsFromForm;
                _logger?.LogInformation("[BackNav-LMS] Final consolidated UsingLMS value: '{UsingLmsValue}'", finalUsingLMSChoice);
                
                // Prefix match after trimming, case-insensitive: "No" and "no, not yet" both
                // match, and so does "None". Only a value starting with "Yes" leads to the
                // provider step; blank or anything else goes to stp_currentlmsdetails.
                if (finalUsingLMSChoice.Trim().StartsWith("No", StringComparison.OrdinalIgnoreCase))
                {
                    _logger?.LogWarning("[BackNav-LMS] ✅ DECISION: Navigating back to stp_currentlmsdetails (UsingLMS='No' - ignoring any old provider input)");
                    return "stp_currentlmsdetails";
                }
                else if (finalUsingLMSChoice.Trim().StartsWith("Yes", StringComparison.OrdinalIgnoreCase))
                {
                    _logger?.LogWarning("[BackNav-LMS] ✅ DECISION: Navigating back to stp_lmsproviderdetails (UsingLMS='Yes')");
                    return "stp_lmsproviderdetails";
                }
                else
                {
                    // Final fallback: if UsingLMS value is unclear, default to currentlmsdetails
                    _logger?.LogWarning("[BackNav-LMS] ⚠️ DECISION: Defaulting to stp_currentlmsdetails (UsingLMS value unclear: '{UsingLmsValue}')", finalUsingLMSChoice);
                    return "stp_currentlmsdetails";
                }
            }
            // Going back from lmsproviderdetails always returns to currentlmsdetails
            else if (string.Equals(currentStep.StepId, "stp_lmsproviderdetails", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("[BackNav-LMS] ========== Resolving previous step for stp_lmsproviderdetails ==========");
                _logger?.LogWarning("[BackNav-LMS] ✅ DECISION: Navigating back to stp_currentlmsdetails (fixed PreviousStep for provider)");
                return "stp_currentlmsdetails";
            }
            else if (string.Equals(currentStep.StepId, "stp_addfeaturedetails", StringComparison.OrdinalIgnoreCase))
            {
                return "stp_solutionwouldexploredetails";
            }
            else if (string.Equals(currentStep.StepId, "stp_virtualclassroomintegration", StringComparison.OrdinalIgnoreCase))
            {
                // A hint stored by UpdateVirtualClassroomPreviousStepHint takes priority; without
                // it, the MOOC provider step is the target only if the user entered something
                // there, else the method returns null and the chain walk decides.
                var virtualPrevStepHint = HttpContext?.Session?.GetString("VirtualPrevStep");
                if (!string.IsNullOrEmpty(virtualPrevStepHint))
                {
                    return virtualPrevStepHint;
                }

                // Fallback: if user previously entered MOOC provider (likely skipping content library details), go back there
                var moocProviderStep = GetFormDataByStepId(formData, "stp_mooccontentprovider");
                if (StepHasUserInput(moocProviderStep))
                {
                    return "stp_mooccontentprovider";
                }
            }

            return null;
        }

        /// <summary>
        /// True as soon as any field has a non-blank Value or a non-blank ValueList entry; a null
        /// step, null field list or null field entries all count as no input.
        /// </summary>
        private bool StepHasUserInput(DynamicStepModel step)
        {
            if (step?.Fields == null)
            {
                return false;
            }

            foreach (var field in step.Fields)
            {
                if (!string.IsNullOrWhiteSpace(field?.Value))
                {
                    return true;
                }

                if (field?.ValueList != null && field.ValueList.Any(v => !string.IsNullOrWhiteSpace(v)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records in session which step led into the virtual classroom step so that back
        /// navigation can return there. Moving from the MOOC provider into it stores that provider.
        /// Leaving the content library stores the library unless the choice was "MOOC Content
        /// Library", in which case the hint is left untouched. Any other move that neither enters
        /// nor leaves the virtual classroom step clears the hint.
        /// </summary>
        private void UpdateVirtualClassroomPreviousStepHint(DynamicStepModel currentStep, string nextStepId)
        {
            if (currentStep == null)
            {
                return;
            }

            var session = HttpContext?.Session;
            if (session == null)
            {
                return;
            }

            if (string.Equals(currentStep.StepId, "stp_mooccontentprovider", StringComparison.OrdinalIgnoreCase)
                && string.Equals(nextStepId, "stp_virtualclassroomintegration", StringComparison.OrdinalIgnoreCase))
            {
                session.SetString("VirtualPrevStep", "stp_mooccontentprovider");
                return;
            }

            // Returns before the clearing rule below, so leaving the content library never removes
            // an existing hint, whatever the next step is.
            if (string.Equals(currentStep.StepId, "stp_contentlibrarydetails", StringComparison.OrdinalIgnoreCase))
            {
                var contentLibrarySelection = currentStep.Fields?.FirstOrDefault(f => f.Name == "selectedcontentlibrary")?.Value ?? string.Empty;
                if (!string.Equals(contentLibrarySelection, "MOOC Content Library", StringComparison.OrdinalIgnoreCase))
                {
                    session.SetString("VirtualPrevStep", "stp_contentlibrarydetails");
                }
                return;
            }

            // Moving onward from the virtual classroom step keeps the hint, so a later back move
            // from it can still use it.
            if (!string.Equals(nextStepId, "stp_virtualclassroomintegration", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(currentStep.StepId, "stp_virtualclassroomintegration", StringComparison.OrdinalIgnoreCase))
            {
                session.Remove("VirtualPrevStep");
            }
        }

        /// <summary>
        /// Skips steps hidden from the progress bar and steps whose every field has AutoSubmit set
        /// to true. A step with no fields is not skipped, and a null field entry counts as a field
        /// without AutoSubmit, so it keeps the step.
        /// </summary>
        private bool ShouldSkipStepForBackwardNavigation(DynamicStepModel step)
        {
            if (step == null)
            {
                return false;
            }

            if (step.HideFromProgressBar)
            {
                return true;
            }

            if (step.Fields == null || step.Fields.Count == 0)
            {
                return false;
            }

            return !step.Fields.Any(field => field?.AutoSubmit != true);
        }



        /// <summary>
        /// Starts the work tied to particular forward moves, keyed on the exact (current step, next
        /// step) pair. The two LMS moves call the same recommendation handler, the provider move
        /// passing true and the current model, the other passing false. The platform-name job is
        /// started without await; the other handlers are awaited before navigation returns.
        /// </summary>
        private async Task HandleAITransitionsAsync(DynamicStepModel model, string nextStepId, Dictionary<string, DynamicStepModel> formData)
        {
            if (model?.StepId == "stp_currentlmsdetails" && nextStepId == "stp_expectedusercountdetails")
            {
                // Load the providerdetails step data from formData for recommendation
                await HandleProductRecommendationTransitionAsync(formData, false);
            }
            else if (model?.StepId == "stp_lmsproviderdetails" && nextStepId == "stp_expectedusercountdetails")
            {
                await HandleProductRecommendationTransitionAsync(formData, true, model);
            }
            else if (model?.StepId == "stp_expectedusercountdetails" && nextStepId == "stp_aisuggestproductdetails")
            {
                TryStartPlatformNameBackgroundJob();
            }
            else if (model?.StepId == "stp_addfeaturedetails" && nextStepId == "stp_nameforyourplatformdetails")
            {
                await HandlePlatformNameTransition();
            }
            else if (model?.StepId == "stp_virtualclassroomintegration" && nextStepId == "stp_communicationmediumintegration")
            {
                await GetCommunicationMediumRecommendationFromChatGPT(formData, model);
            }
        }

        /// <summary>
        /// Returns a redirect or result for a few special steps, or null to let normal step
        /// processing go on. The back check for stp_otpdetails comes before its forward check, and
        /// both redirects carry over the appname query value when present.
        /// </summary>
        private async Task<IActionResult> HandleStepValidationsAsync(DynamicStepModel model, string navigation, string userEmail)
        {
            if (model?.StepId == "stp_otpdetails" && navigation == "back")
            {
                // Requires a stp_personneldetails definition in _steps; its StepId is then read
                // without a null check.
                var previousStep = _steps.Find(s => s.StepId == "stp_personneldetails");
                object routeValues = new { id = previousStep.StepId };
                if (Request.Query.ContainsKey("appname"))
                {
                    routeValues = new { id = previousStep.StepId, appname = Request.Query["appname"].ToString() };
                }
                return RedirectToAction("Step", routeValues);
            }

            if (model?.StepId == "stp_personneldetails")
            {
                return await HandlePersonnelDetailsValidationAsync(model, userEmail);
            }
            
            if (model?.StepId == "stp_otpdetails" && navigation != "back")
            {
                return await HandleOTPValidationAsync(model, userEmail);
            }

            // Going back from organization details always lands on stp_personneldetails, whatever
            // PreviousStep the definition sets.
            if (model?.StepId == "stp_organizationdetails" && navigation == "back")
            {
                // Go back to personnel details step if user clicks back from organization details step
                object routeValues = new { id = "stp_personneldetails" };
                if (Request.Query.ContainsKey("appname"))
                {
                    routeValues = new { id = "stp_personneldetails", appname = Request.Query["appname"].ToString() };
                }
                return RedirectToAction("Step", routeValues);
            }

            return null;
        }

        /// <summary>
        /// Delegates to ProcessUserSignUpAsync and returns its result unchanged, so a null from it
        /// looks to the caller the same as no special handling.
        /// </summary>
        private async Task<IActionResult> HandlePersonnelDetailsValidationAsync(DynamicStepModel model, string userEmail)
        {
            // Use the centralized UserSignUp logic
            return await ProcessUserSignUpAsync(model);
        }
    }
}
