/*
 * Runs the signup-and-OTP part of the multi-step form controller, plus helpers for step
 * navigation, form-data mapping and notification data. Signup saves the user, copies name, mobile
 * and user ID into session, and mails a one-time code. ResendOTP rebuilds the user from session to
 * send a fresh code. HandleOTPValidationAsync checks the code against a session attempt counter
 * and lock flag, and starts background domain caching on success. The remaining helpers convert
 * form data between the session array and a step-ID dictionary, pick the next step, and gather AI
 * timings and contact details for emails.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.Json;
using SubdomainPlatform.Models.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Violet.API.DataAccessLayer.Communication;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.Utilities;
using SubdomainPlatform.Models.User;

using SubdomainPlatform.Controllers.Base;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>Signs up the user and sends the OTP once at signup.</summary>
        private async Task<IActionResult?> ProcessUserSignUpAsync(DynamicStepModel model)
        {
            try
            {
                // Fields are read by position, so the signup step must list first name, last name,
                // email and mobile in that order. A step with fewer fields throws
                // IndexOutOfRangeException, which the catch below turns into a validation error.
                var ObjUser = new UserProfile();
                // A blank domain ID becomes 0. A non-numeric one throws FormatException, which is
                // also caught below.
                ObjUser.Ref_Domain_ID = string.IsNullOrWhiteSpace(_Ref_Domain_ID) ? 0 : Convert.ToInt64(_Ref_Domain_ID);
                ObjUser.FirstName = model?.Fields?[0].Value;
                ObjUser.LastName = model?.Fields?[1].Value;
                ObjUser.Email = model?.Fields?[2].Value;
                ObjUser.MobileNumber = model?.Fields?[3].Value;
                ObjUser.IsOTPRequired = false;

                // Session values are written whatever the result string is, so a later resend can
                // rebuild the user from them.
                var (userId, result) = await _userService.UserSignUpAsync(ObjUser);
                HttpContext.Session.SetString("FirstName", ObjUser.FirstName ?? "");
                HttpContext.Session.SetString("LastName", ObjUser.LastName ?? "");
                HttpContext.Session.SetString("MobileNumber", ObjUser.MobileNumber ?? "");
                HttpContext.Session.SetString("UserId", userId.ToString());

                // An OTP is sent for both new and existing users. Any other result falls through
                // to return null, so the step continues without a code being sent.
                if (result == "UserAdded" || result == "UserExists")
                {
                    _logger?.LogInformation("User signup result: {Result}, UserId: {UserId}", result, userId);

                    // Send OTP only at signup (not on every step submit)
                    if (!await SendOTPAsync(ObjUser, userId))
                    {
                        return HandleValidationError("Failed to send OTP");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in user signup process");
                return HandleValidationError("Failed to process user signup");
            }
            // Null means no error response, and the caller goes on with its normal navigation.
            return null;
        }

        /// <summary>True once a new OTP is stored and mailed; only then are the OTP attempts reset.</summary>
        private async Task<bool> SendOTPAsync(UserProfile user, long userId)
        {
            try
            {
                var OTPRequest = new ClsOTPRequest();
                OTPRequest.Ref_Domain_ID = user.Ref_Domain_ID;
                // GetInt32's upper bound is exclusive, so the code is always six digits, from
                // 100000 to 999998.
                OTPRequest.PlainOTP = Convert.ToString(RandomNumberGenerator.GetInt32(100000, 999999));
                OTPRequest.EventIdentifier = "EVT_USER_LOGIN_WITH_OTP";
                OTPRequest.Flag = "LOGINWITHOTP";
                OTPRequest.UserEmail = user.Email;
                OTPRequest.Ref_User_ID = userId;

                // The service stores the plain code. The email is sent separately below through
                // the communication layer, keyed by the event identifier.
                string otpResponse = await _userService.UserOTPRequest(OTPRequest);
                string responseFlag = otpResponse?.Trim() ?? string.Empty;
                // Success is judged from the service's text reply. For example, "OTP generated"
                // passes, while "Error: otp expired" contains "otp" but is rejected by the prefix
                // check on the next line.
                bool otpGenerated =
                    responseFlag.IndexOf("otp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    responseFlag.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0;
                otpGenerated = otpGenerated && !responseFlag.StartsWith("Error:", StringComparison.OrdinalIgnoreCase);

                if (otpGenerated)
                {
                    // The data-access object is disposed right after the single send. Its boolean
                    // result replaces otpGenerated, so a failed mail makes the method return false
                    // even though a code was stored.
                    using (var commDAL = new CommunicationDataAccessLayer(_configuration))
                    {
                        // Ref_User_ID was set from a non-nullable long above, so .Value cannot
                        // throw here.
                        otpGenerated = commDAL.SendCommunicationToUser(
                            OTPRequest.EventIdentifier,
                            OTPRequest.Ref_User_ID.Value,
                            OTPRequest.Ref_Domain_ID,
                            OTPRequest.UserEmail);
                    }

                    // Reset OTP attempts when new OTP is sent
                    if (otpGenerated)
                    {
                        // Attempts are reset only after the mail succeeds. If sending fails, an
                        // earlier lock stays in place.
                        HttpContext.Session.SetInt32("OtpAttemptCount", 0);
                        HttpContext.Session.Remove("OtpLocked");
                    }
                }
                else
                {
                    _logger?.LogWarning("Unexpected OTP dispatch response: {Response}", otpResponse);
                }
                return otpGenerated;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the mail layer, becomes a false result, so
                // callers only see success or failure.
                _logger?.LogError(ex, "Error sending OTP to user: {Email}", user.Email);
                return false;
            }
        }

        [HttpPost]
        public async Task<IActionResult> ResendOTP()
        {
            try
            {
                _logger?.LogInformation("=== ResendOTP ACTION CALLED ===");

                // Two session keys are tried for the email, in order, and the first non-empty one
                // is used.
                var userEmail = HttpContext.Session.GetString("UserEmail");
                if (string.IsNullOrEmpty(userEmail))
                {
                    userEmail = HttpContext.Session.GetString("UserEmailID");
                }

                if (string.IsNullOrEmpty(userEmail))
                {
                    return Json(new { success = false, message = "User email not found in session" });
                }

                // Resend OTP - just call SendOTPAsync again
                var firstName = HttpContext.Session.GetString("FirstName");
                var lastName = HttpContext.Session.GetString("LastName");
                var mobileNumber = HttpContext.Session.GetString("MobileNumber");

                // The profile is rebuilt from session strings, using empty strings where signup
                // left nothing. Only Email, Ref_Domain_ID and the user ID matter to SendOTPAsync.
                var user = new UserProfile
                {
                    Email = userEmail,
                    FirstName = firstName ?? "",
                    LastName = lastName ?? "",
                    MobileNumber = mobileNumber ?? "",
                    Ref_Domain_ID = string.IsNullOrWhiteSpace(_Ref_Domain_ID) ? 0 : Convert.ToInt64(_Ref_Domain_ID)
                };

                var userIdStr = HttpContext.Session.GetString("UserId");
                long userId = 0;
                // If UserId is missing or cannot be parsed, signup runs again to get an ID. The ID
                // is then stored in session so later resends skip this step.
                if (string.IsNullOrEmpty(userIdStr) || !long.TryParse(userIdStr, out userId))
                {
                    // If no user ID in session, try to get it from signup
                    var (newUserId, _) = await _userService.UserSignUpAsync(user);
                    userId = newUserId;
                    HttpContext.Session.SetString("UserId", userId.ToString());
                }

                // SendOTPAsync has already cleared the counter and lock on success. The two lines
                // after this check repeat that reset for the resend path.
                if (!await SendOTPAsync(user, userId))
                {
                    return Json(new { success = false, message = "Failed to resend OTP. Please try again." });
                }

                // Reset OTP attempts when new OTP is sent
                HttpContext.Session.SetInt32("OtpAttemptCount", 0);
                HttpContext.Session.Remove("OtpLocked");

                return Json(new { success = true, message = "OTP has been resent successfully" });
            }
            catch (Exception ex)
            {
                // Every failure returns JSON with success=false rather than an error status, so
                // the client script always gets a body it can parse.
                _logger?.LogError(ex, "Error resending OTP: {Message}", ex.Message);
                return Json(new { success = false, message = "Failed to resend OTP. Please try again." });
            }
        }

        /// <summary>
        /// Returns null to let the caller move to the next step, or a redirect back to the OTP
        /// step. Attempts and the lock live in session, so they reset only when a new code is sent
        /// or a code is accepted.
        /// </summary>
        private async Task<IActionResult?> HandleOTPValidationAsync(DynamicStepModel model, string userEmail)
        {
            // Check if admin mode - skip OTP validation for admins
            var isAdminMode = !string.IsNullOrEmpty(HttpContext.Session.GetString("AdminEmail")) || 
                             !string.IsNullOrEmpty(HttpContext.Session.GetString("loggedInUserEmail"));
            
            // Either admin session key is enough. The flag set below records that this session
            // moved on without a code check.
            if (isAdminMode)
            {
                _logger?.LogInformation("Admin mode detected - skipping OTP validation");
                HttpContext.Session.SetString("AdminSkippedOTP", "true");
                return null; // Skip OTP validation for admins
            }

            // If OTP is locked, don't allow validation - redirect to OTP step
            if (string.Equals(HttpContext.Session.GetString("OtpLocked"), "true",
                StringComparison.OrdinalIgnoreCase))
            {
                // While locked, the entered code is never sent to the service. The message
                // switches to the locked text and the stale invalid-code message is removed, so
                // the view shows only one of them.
                TempData["OtpLockedError"] = "You have reached the maximum OTP attempts. Please click \"Resend OTP\" to generate a new code.";
                TempData.Remove("OtpError");
                // Always redirect to OTP step (stp_otpdetails), not current step
                object? routeValues = new { id = "stp_otpdetails" };
                // The appname query value is carried over so the OTP step reloads the same app's
                // step set.
                if (Request.Query.ContainsKey("appname"))
                {
                    routeValues = new { id = "stp_otpdetails", appname = Request.Query["appname"].ToString() };
                }
                return RedirectToAction("Step", routeValues);
            }

            var objOtpVerify = new ClsOTPRequest();
            objOtpVerify.Ref_Domain_ID = string.IsNullOrWhiteSpace(_Ref_Domain_ID) ? 0 : Convert.ToInt64(_Ref_Domain_ID);
            // The code is read from the first field of the OTP step. If there are no fields it is
            // null and is still sent to the service.
            objOtpVerify.OTP = model?.Fields?[0].Value;
            objOtpVerify.UserEmail = userEmail;

            // The service reply is lowercased and then matched on "success" or "true".
            // Convert.ToString turns null into an empty string, so a null reply counts as a
            // failure, not an exception.
            var otpValidationResult = Convert.ToString(await _userService.ValidateUserOTP(objOtpVerify)).ToLower();

            if (otpValidationResult.Contains("success") || otpValidationResult.Contains("true"))
            {
                HttpContext.Session.SetString("OTPValidated", "true");
                // Reset OTP attempts on successful validation
                HttpContext.Session.SetInt32("OtpAttemptCount", 0);
                HttpContext.Session.Remove("OtpLocked");

                // OTP validation successful - NOW trigger AI processing
                var sessionId = GetCacheSessionId();
                // The session ID, API key and form data are captured before Task.Run because the
                // request's HttpContext should not be used after the response is sent.
                var openAIKey = _openAI_API_KEY;

                var formData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");
                // A new DI scope is created inside the background task because scoped services
                // from the request scope may be disposed once the request ends.
                var serviceScopeFactory = HttpContext.RequestServices.GetRequiredService<IServiceScopeFactory>();
                // The task is not awaited, so navigation is not held up by caching. Its exceptions
                // are not observed here.
                _ = Task.Run(async () =>
                {
                    if (string.IsNullOrEmpty(sessionId))
                        return;
                    using var scope = serviceScopeFactory.CreateScope();
                    var domainService = scope.ServiceProvider.GetRequiredService<IDomainService>();
                    await domainService.CacheExistingDomainsAsync(sessionId, openAIKey, formData);
                });

                return null; // Allow navigation to next step
            }

            // OTP validation failed - increment attempts and redirect back
            int attemptCount = HttpContext.Session.GetInt32("OtpAttemptCount") ?? 0;
            attemptCount++;
            HttpContext.Session.SetInt32("OtpAttemptCount", attemptCount);

            // The failure that brings the count up to MaxOtpAttempts sets the lock. From then on
            // the locked branch above rejects every submission until a resend clears it.
            if (attemptCount >= MaxOtpAttempts)
            {
                HttpContext.Session.SetString("OtpLocked", "true");
                TempData["OtpLockedError"] = "Too many incorrect OTP attempts. Please click \"Resend OTP\" to get a new code.";
                TempData.Remove("OtpError");
            }
            else
            {
                // Shows progress as "count/max", for example "(1/N)" after the first wrong code.
                TempData["OtpError"] = $"Invalid OTP. Please try again. ({attemptCount}/{MaxOtpAttempts})";
                TempData.Remove("OtpLockedError");
            }

            // Always redirect to OTP step (stp_otpdetails), not current step
            object? routeValuesForReturn = new { id = "stp_otpdetails" };
            if (Request.Query.ContainsKey("appname"))
            {
                routeValuesForReturn = new { id = "stp_otpdetails", appname = Request.Query["appname"].ToString() };
            }
            return RedirectToAction("Step", routeValuesForReturn);
        }

        /// <summary>
        /// Serves modal requests by returning the next step as a partial view, or a small HTML
        /// block once no next step exists.
        /// </summary>
        private async Task<IActionResult> HandleModalResponseAsync(string nextStepId)
        {
            // Steps are loaded lazily for the appname in the query. If appname is missing, null is
            // passed to the form service.
            if (_steps == null)
            {
                // Load steps for the appname
                string appName = Request.Query["appname"];
                _formService.LoadStepsForApp(appName);
                LoadSteps();
            }

            var next = _steps.Find(s => s.StepId == nextStepId);
            // A nextStepId that matches no step is treated as the end of the form, and returns
            // inline HTML with a button that hides the modal.
            if (next == null)
            {
                // Form completed - return completion message
                return Content("<div class='text-center p-5'><h3>Form completed!</h3><button class='btn btn-primary' onclick=\"$('.modal').modal('hide');\">Close</button></div>", "text/html");
            }

            // Set AppName and TotalSteps from query parameter before returning PartialView
            string appNameForModal = Request.Query["appname"];
            ViewBag.AppName = appNameForModal;
            // Set TotalSteps based on appname: violet_compliance has 13 steps, otherwise 22
            ViewBag.TotalSteps = appNameForModal == "violet_compliance" ? 13 : 22;

            return PartialView("Step", next);
        }


        /// <summary>
        /// Same lookup as the modal handler, but answers with redirects. Finishing the form also
        /// marks it completed before redirecting.
        /// </summary>
        private async Task<IActionResult> HandleNavigationAsync(string nextStepId, string firstName, string lastName, string userEmail)
        {
            if (_steps == null)
            {
                // Load steps for the appname
                string appName = Request.Query["appname"];
                _formService.LoadStepsForApp(appName);
                LoadSteps();
            }

            var next = _steps.Find(s => s.StepId == nextStepId);
            // When no next step is found, the form is marked complete using the "SessionID"
            // session value. That value may be null, and it is also passed to the Complete action.
            if (next == null)
            {
                // If a name is null its place is an empty string, so the name may end up with a
                // leading or trailing space.
                string userName = firstName + " " + lastName;
                var sessionId = HttpContext.Session?.GetString("SessionID");
                await MarkFormCompletedAsync(userEmail, sessionId);
                // Form completed - redirect to completion
                return RedirectToAction("Complete", new { userName = userName, userEmail = userEmail, sessionId = sessionId });
            }

            object? routeValues = new { id = next.StepId };
            if (Request.Query.ContainsKey("appname"))
            {
                routeValues = new { id = next.StepId, appname = Request.Query["appname"].ToString() };
            }
            return RedirectToAction("Step", routeValues);
        }


        /// <summary>
        /// Turns the session array into a step-ID dictionary using the index mapping. Null slots
        /// and indexes with no step ID are skipped, and a null array gives an empty dictionary.
        /// </summary>
        private Dictionary<string, DynamicStepModel> ConvertArrayToDictionary(DynamicStepModel[] formDataArray)
        {
            var formData = new Dictionary<string, DynamicStepModel>();

            if (formDataArray != null)
            {
                // Map array indices to step IDs based on sequential navigation
                var stepIdToIndexMapping = GetStepIdToIndexMapping();
                // The mapping is inverted to index→step ID. ToDictionary throws if two step IDs
                // share the same index.
                var indexToStepIdMapping = stepIdToIndexMapping.ToDictionary(x => x.Value, x => x.Key);

                for (int i = 0; i < formDataArray.Length; i++)
                {
                    if (formDataArray[i] != null && indexToStepIdMapping.TryGetValue(i, out string stepId))
                    {
                        formData[stepId] = formDataArray[i];
                    }
                }
            }

            return formData;
        }

        /// <summary>
        /// Records an AI step timing for the sendCustomerMail email (e.g. theme, lead magnet, ICP, newsletter). Call from loading page success.
        /// </summary>
        private void RecordAIStepTimingForEmail(string label, long elapsedMs)
        {
            if (string.IsNullOrWhiteSpace(label) || HttpContext?.Session == null)
                return;
            try
            {
                var json = HttpContext.Session.GetString(SessionKeyAIStepTimingsForEmail);
                // A dictionary read back from JSON uses the default case-sensitive comparer, so
                // after the first save "Theme" and "theme" become separate keys.
                var dict = string.IsNullOrEmpty(json)
                    ? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
                    : (JsonSerializer.Deserialize<Dictionary<string, long>>(json) ?? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase));
                dict[label] = elapsedMs;
                HttpContext.Session.SetString(SessionKeyAIStepTimingsForEmail, JsonSerializer.Serialize(dict));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RecordAIStepTimingForEmail] Failed to record: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets AI step timings for sendCustomerMail and clears them from session. Call before sending the welcome email.
        /// </summary>
        private Dictionary<string, long> GetAndClearAIStepTimingsForEmail()
        {
            if (HttpContext?.Session == null)
                return null;
            try
            {
                var json = HttpContext.Session.GetString(SessionKeyAIStepTimingsForEmail);
                HttpContext.Session.Remove(SessionKeyAIStepTimingsForEmail);
                var dict = string.IsNullOrEmpty(json)
                    ? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
                    : (JsonSerializer.Deserialize<Dictionary<string, long>>(json) ?? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase));
                // Product recommendation time is kept under its own integer session key, and is
                // moved into the dictionary and cleared only when it is present.
                var productRecommendationsMs = HttpContext.Session.GetInt32(SessionKeyAIStepTimingProductRecommendations);
                if (productRecommendationsMs.HasValue)
                {
                    HttpContext.Session.Remove(SessionKeyAIStepTimingProductRecommendations);
                    dict["Product recommendations"] = productRecommendationsMs.Value;
                }
                // Platform names generation time, cached per session
                var sessionId = HttpContext.Session.GetString("SessionID") ?? GetCacheSessionId();
                if (!string.IsNullOrEmpty(sessionId))
                {
                    var platformNamesMs = PlatformNameCache.GetAndRemovePlatformNamesGenerationMs(sessionId);
                    if (platformNamesMs.HasValue)
                        dict["Platform names"] = platformNamesMs.Value;
                }
                // Null means no timings at all, so callers can leave the timing section out of the
                // email.
                return dict.Count > 0 ? dict : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns (userFullName, userEmail, userMobile, organizationName, organizationAddress,
        /// DomainName, SenderEmail, SupportEmail) for admin notification.
        /// </summary>
        private (string userFullName, string userEmail, string userMobile, string orgName,
                 string orgAddress, string DomainName, string SenderEmail, string SupportEmail)
            GetUserAndOrganizationInfoForNotification()
        {
            // Grab the step data from session
            var formDataArray = HttpContext?.Session?.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");

            // With no stored steps, only the fallback email is returned and every other field is
            // an empty string.
            if (formDataArray == null || formDataArray.Length == 0)
            {
                var emailFallback = HttpContext?.Session?.GetString("UserEmailID");
                return ("", emailFallback ?? "", "", "", "", "", "", "");
            }

            // Find the steps by StepId (not by index)
            var personnelStep = formDataArray
                .FirstOrDefault(s => s?.StepId == "stp_personneldetails");

            var orgStep = formDataArray
                .FirstOrDefault(s => s?.StepId == "stp_organizationdetails");

            var nameStep = formDataArray
                .FirstOrDefault(s => s?.StepId == "stp_nameforyourplatformdetails");

            // Helper to get any field value by field name (case-insensitive)
            static string GetFieldValue(DynamicStepModel? step, string fieldName)
            {
                // Returns the value of the first field whose name matches, ignoring case. It
                // returns null if the step, its fields or a match is missing.
                return step?.Fields?
                    .FirstOrDefault(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase))?
                    .Value;
            }

            // --- From stp_personneldetails (actual field names from stepdata.json) ---
            var firstName = GetFieldValue(personnelStep, "FirstName");
            var lastName = GetFieldValue(personnelStep, "LastName");
            var email = GetFieldValue(personnelStep, "Email");
            // Fallback to session if not in form
            if (string.IsNullOrEmpty(email))
            {
                email = HttpContext?.Session?.GetString("UserEmailID") ?? "";
            }
            var mobile = GetFieldValue(personnelStep, "MobileNumber");

            // --- From stp_organizationdetails (actual field names from stepdata.json) ---
            var orgName = GetFieldValue(orgStep, "Organization");
            var orgAddress = GetFieldValue(orgStep, "Organizationwebsiteurl");

            // --- DomainName, SenderEmail, SupportEmail from stp_nameforyourplatformdetails ---
            string domainName = "";
            string senderEmail = "";
            string supportEmail = "";

            if (nameStep?.Fields != null)
            {
                // Find the field that has any of these values
                var domainField = nameStep.Fields
                    .FirstOrDefault(f => !string.IsNullOrEmpty(f.DomainName) ||
                                        !string.IsNullOrEmpty(f.SenderEmail) ||
                                        !string.IsNullOrEmpty(f.SupportEmail));

                if (domainField != null)
                {
                    domainName = domainField.DomainName ?? "";
                    senderEmail = domainField.SenderEmail ?? "";
                    supportEmail = domainField.SupportEmail ?? "";
                }
            }

            // Combine names
            var fullName = string.Join(" ",
                new[] { firstName, lastName }.Where(s => !string.IsNullOrWhiteSpace(s)))
                .Trim();

            // mobile, orgName and orgAddress may be null here, unlike the fallback branch, which
            // returns empty strings.
            return (fullName, email, mobile, orgName, orgAddress, domainName, senderEmail, supportEmail);
        }

        /// <summary>
        /// Returns null for a null dictionary, an empty step ID or an unknown step ID, so callers
        /// only need one null check.
        /// </summary>
        private DynamicStepModel GetFormDataByStepId(Dictionary<string, DynamicStepModel> formData, string stepId)
        {
            if (formData == null || string.IsNullOrEmpty(stepId))
                return null;

            if (!formData.TryGetValue(stepId, out var model))
                return null;

            return model;
        }

        /// <summary>
        /// Adds or replaces the entry. A null dictionary or empty ID is silently ignored.
        /// </summary>
        private void SetFormDataByStepId(Dictionary<string, DynamicStepModel> formData, string stepId, DynamicStepModel model)
        {
            if (formData == null || string.IsNullOrEmpty(stepId))
                return;

            formData[stepId] = model;
        }

        /// <summary>
        /// Reverse of ConvertArrayToDictionary. The array is sized to the largest mapped index plus
        /// one, so mapped indexes {0, 2, 5} give a length-6 array with null slots 1, 3 and 4.
        /// </summary>
        private DynamicStepModel[] GetFormDataAsArray(Dictionary<string, DynamicStepModel> formData)
        {
            if (formData == null) return new DynamicStepModel[0];

            // Create array based on the maximum index we need
            var stepIdToIndexMapping = GetStepIdToIndexMapping();
            // With an empty mapping the array has length 1. Every dictionary entry is then dropped
            // because no step ID has an index.
            var maxIndex = stepIdToIndexMapping.Values.Count > 0 ? stepIdToIndexMapping.Values.Max() : 0;
            var formDataArray = new DynamicStepModel[maxIndex + 1];

            // Map step IDs to array indices
            foreach (var kvp in formData)
            {
                // Step IDs with no index are left out, so they are lost when the array is saved
                // back to session.
                if (stepIdToIndexMapping.TryGetValue(kvp.Key, out int index))
                {
                    formDataArray[index] = kvp.Value;
                }
            }

            return formDataArray;
        }

        /// <summary>
        /// Conditions are checked in list order and the first one that holds sets the next step. A
        /// condition that throws is logged and skipped, and if none holds the step's default
        /// NextStep is returned, which may be null.
        /// </summary>
        private string EvaluateNavigationConditions(DynamicStepModel currentStepDef, Dictionary<string, DynamicStepModel> formData)
        {
            // A null step definition returns null here. That value reaches the navigation
            // handlers, where it matches no step and so counts as the end of the form.
            if (currentStepDef?.NavigationConditions == null || currentStepDef.NavigationConditions.Count == 0)
                return currentStepDef?.NextStep;

            Console.WriteLine($"DEBUG - Evaluating {currentStepDef.NavigationConditions.Count} navigation conditions for step: {currentStepDef.StepId}");

            foreach (var condition in currentStepDef.NavigationConditions)
            {
                try
                {
                    bool conditionMet = EvaluateCondition(condition, currentStepDef, formData);

                    if (conditionMet)
                    {
                        Console.WriteLine($"DEBUG - Navigation condition met: {condition.Description} -> {condition.NextStep}");
                        return condition.NextStep;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"DEBUG - Error evaluating navigation condition: {ex.Message}");
                }
            }

            Console.WriteLine($"DEBUG - No navigation conditions met, using default NextStep: {currentStepDef?.NextStep}");
            return currentStepDef?.NextStep; // fallback to default
        }
    }
}
