/*
 * Prepares onboarding state for a multi-step domain setup form and its completion page. Step rows
 * come from a stored procedure, and a separate normaliser reduces them to the latest row per setup
 * slot, renumbers them by label and rewrites their statuses per session. Client-reported step
 * timings are logged once per session key through the shared `_stepTimingsReportedSessions` set,
 * and a file is also written when eight or more steps are reported. The form helpers keep all step
 * answers in session under one key as a JSON array sized to the step count. Before a step is
 * saved, they fill in missing step and field properties from the cached `_steps` definitions,
 * which are loaded lazily from the `appname` query value.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Html;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Violet.API.DataAccessLayer;
using Violet.API.DataHelper;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Data;
using Microsoft.AspNetCore.StaticFiles;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using SubdomainPlatform.Services.Utilities;
using System.Security.Principal;
using SubdomainPlatform.Controllers.Base;


namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Keeps the latest row per setup step (sequences 1–8), remaps label names to the canonical onboarding order
        /// and normalizes the step statuses shown on the completion page.
        /// </summary>
        private static void NormalizeDomainStepDetailsForCompletePage(List<Models.DomainStepDetail> result)
        {
            // A null or empty list is left as it is. Every later pass assumes at least one row.
            if (result == null || result.Count == 0)
                return;

            // Keep only the latest row for each setup sequence 1–8; all other rows follow after them.
            var eightStepRows = result.Where(r => r != null && r.Sequence >= 1 && r.Sequence <= 8).ToList();
            // The newest row is chosen by `UpdatedDateTime`, falling back to `CreateDateTime`.
            // Example: two rows with sequence 3, one updated at 10:00 and one created at 11:00 and
            // never updated. The 11:00 row is kept. On equal times, the row earlier in the input
            // wins because the ordering is stable.
            var latestPerSequence = eightStepRows
                .GroupBy(r => r.Sequence)
                .Select(g => g.OrderByDescending(r => r.UpdatedDateTime ?? r.CreateDateTime).First())
                .OrderBy(r => r.Sequence)
                .ToList();
            var otherRows = result.Where(r => r == null || r.Sequence < 1 || r.Sequence > 8).ToList();

            // The caller's list is rewritten in place, so the caller sees the deduplicated rows
            // without a return value.
            result.Clear();
            result.AddRange(latestPerSequence);
            result.AddRange(otherRows);

            // A label's position in this array plus one becomes its new `Sequence`. This replaces
            // the database sequence used for deduplication above.
            var canonical = new[]
            {
                "AI_Content",
                "Registering Your Domain",
                "Configuring AWS Hosting",
                "Applying Default Domain Settings",
                "Importing Preloaded Content",
                "Uploading & Customizing Branding",
                "Adding the First User",
                "Finalizing Setup",
            };
            // Lookup ignores case, and names are trimmed below. So " finalizing setup " maps to
            // slot 8.
            var nameToSlot = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < canonical.Length; i++)
                nameToSlot[canonical[i]] = i + 1;

            foreach (var r in result)
            {
                // Rows with a blank label keep their original sequence and skip the timestamp
                // check.
                var name = r.LabelName?.Trim();
                if (string.IsNullOrEmpty(name))
                    continue;
                // Unknown labels get 99 so they sort after all eight known steps. For example,
                // "Adding the First User" becomes 7 and "Custom Step" becomes 99.
                r.Sequence = nameToSlot.TryGetValue(name, out var seq) ? seq : 99;

                // A label value that parses as a date and time is treated as a completion marker.
                // Its time only fills `UpdatedDateTime` when that is missing or default, so a real
                // update time is never overwritten.
                if (LooksLikeCompletionTimestamp(r.LabelValues, out var parsedTime))
                {
                    r.LabelValues = "Completed";
                    r.Status = "Completed";
                    if (parsedTime.HasValue)
                    {
                        if (!r.UpdatedDateTime.HasValue || r.UpdatedDateTime.Value == default)
                        {
                            r.UpdatedDateTime = parsedTime.Value;
                        }
                    }
                }
            }

            // Per session only the first started step stays started; later steps that did not fail are shown as pending.
            var sessionGroups = result.GroupBy(r => r.UserSessionID ?? "").ToList();
            foreach (var group in sessionGroups)
            {
                // Rows are ordered by the remapped sequence. Rows whose session ID is null share
                // one group under the empty key.
                var rows = group.OrderBy(r => r.Sequence).ToList();
                bool hasStarted = false;
                int? startedSeq = null;

                foreach (var row in rows)
                {
                    // Example session with values 1 "Completed", 2 "Started", 3 "Started", 4
                    // "Failed" and 5 "Queued". Row 2 stays Started and row 3 becomes Pending. Row
                    // 4 keeps Failed through `SetStatusFromLabelValues`, and row 5 becomes Pending
                    // because it comes after the started step.
                    if (IsStepValueStarted(row.LabelValues))
                    {
                        if (!hasStarted)
                        {
                            hasStarted = true;
                            startedSeq = row.Sequence;
                            row.Status = "Started";
                        }
                        else
                        {
                            // Override subsequent "Started" to "Pending"
                            row.LabelValues = "Pending";
                            row.Status = "Pending";
                        }
                    }
                    else if (startedSeq.HasValue && row.Sequence > startedSeq.Value && !IsStepValueFailed(row.LabelValues))
                    {
                        // Steps after the active one that did not fail go back to "Pending"
                        row.LabelValues = "Pending";
                        row.Status = "Pending";
                    }
                    else
                    {
                        // Rows before the first started step, and failed rows after it, keep a
                        // status derived from their own value.
                        SetStatusFromLabelValues(row);
                    }
                }

                // If there is no "Started" step, mark the first step that is neither completed nor failed as "Started"
                if (!startedSeq.HasValue)
                {
                    // Values that are blank or unrecognised count as active here. Example: steps
                    // 1–3 "Completed" and step 4 "Pending", with none started, means step 4
                    // becomes Started. If every row is completed or failed, nothing changes.
                    var firstActive = rows.FirstOrDefault(r => !IsStepValueCompleted(r.LabelValues) && !IsStepValueFailed(r.LabelValues));
                    if (firstActive != null)
                    {
                        firstActive.LabelValues = "Started";
                        firstActive.Status = "Started";
                    }
                }
            }
        }

        /// <summary>
        /// Only the four recognised values set `Status`. Any other value leaves the row's existing
        /// `Status` untouched.
        /// </summary>
        private static void SetStatusFromLabelValues(DomainStepDetail row)
        {
            var lv = (row.LabelValues ?? "").Trim();
            if (lv.Equals("completed", StringComparison.OrdinalIgnoreCase))
            {
                row.Status = "Completed";
            }
            else if (lv.Equals("pending", StringComparison.OrdinalIgnoreCase))
            {
                row.Status = "Pending";
            }
            else if (IsStepValueStarted(row.LabelValues))
            {
                row.Status = "Started";
            }
            else if (IsStepValueFailed(row.LabelValues))
            {
                row.Status = "Failed";
            }
        }

        /// <summary>
        /// A null value is compared as an empty string. The comparison trims whitespace and ignores
        /// case, so " FAILED " matches.
        /// </summary>
        private static bool IsStepValueFailed(string labelValues)
        {
            var lv = (labelValues ?? "").Trim();
            return lv.Equals("failed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts "started" and one alternate spelling, both trimmed and compared without regard
        /// to case.
        /// </summary>
        private static bool IsStepValueStarted(string labelValues)
        {
            var lv = (labelValues ?? "").Trim();
            return lv.Equals("started", StringComparison.OrdinalIgnoreCase)
                   || lv.Equals("strated", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same trimming and case rules as the failed and started checks, so " Completed "
        /// counts as completed.
        /// </summary>
        private static bool IsStepValueCompleted(string labelValues)
        {
            var lv = (labelValues ?? "").Trim();
            return lv.Equals("completed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Values shorter than ten characters are rejected before parsing, so short numbers such as
        /// "12345" never count as timestamps. The three status words are excluded explicitly.
        /// </summary>
        private static bool LooksLikeCompletionTimestamp(string labelValues, out DateTime? parsedTime)
        {
            parsedTime = null;
            var lv = (labelValues ?? "").Trim();
            if (string.IsNullOrEmpty(lv)
                || lv.Length < 10
                || lv.Equals("completed", StringComparison.OrdinalIgnoreCase)
                || lv.Equals("started", StringComparison.OrdinalIgnoreCase)
                || lv.Equals("pending", StringComparison.OrdinalIgnoreCase))
                return false;
            
            // Parsing with the invariant culture makes the result independent of the server's
            // regional settings.
            if (DateTime.TryParse(lv, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
            {
                parsedTime = dt;
                return true;
            }
            
            return false;
        }

        [HttpGet]
        public async Task<IActionResult> GetDomainStepDetails(string email, string sessionId = null)
        {
            var result = new List<Models.DomainStepDetail>();

            // An explicit `sessionId` argument takes priority over the value stored in the HTTP
            // session.
            string SessionID =
                    !string.IsNullOrEmpty(sessionId)
                        ? sessionId
                        : HttpContext.Session.GetString("SessionID");

            try
            {
                // The connection comes from the EF Core context and is opened by hand because the
                // stored procedure is read with a raw data reader.
                using (var connection = _context.Database.GetDbConnection())
                {
                    await connection.OpenAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "API.GetDomainStepDetails";
                        command.CommandType = CommandType.StoredProcedure;

                        var paramEmail = command.CreateParameter();
                        paramEmail.ParameterName = "@UserEmailID";
                        paramEmail.Value = email;
                        command.Parameters.Add(paramEmail);

                        // When no session ID is available from either source, `@UserSessionID` is
                        // not sent at all, and only the email filters the call.
                        if (!string.IsNullOrEmpty(SessionID))
                        {
                            var paramSession = command.CreateParameter();
                            paramSession.ParameterName = "@UserSessionID";
                            paramSession.Value = SessionID;
                            command.Parameters.Add(paramSession);
                        }

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Null numeric columns become 0, a null `CreateDateTime` becomes
                                // `DateTime.MinValue`, and a null `UpdatedDateTime` becomes null.
                                // Null string columns become empty strings, because
                                // `DBNull.Value.ToString()` returns an empty string.
                                result.Add(new Models.DomainStepDetail
                                {
                                    Ref_Step_ID = reader["Ref_Step_ID"] != DBNull.Value ? Convert.ToInt32(reader["Ref_Step_ID"]) : 0,
                                    LabelName = reader["LabelName"]?.ToString(),
                                    LabelValues = reader["LabelValues"]?.ToString(),
                                    CreateDateTime = reader["CreateDateTime"] != DBNull.Value ? Convert.ToDateTime(reader["CreateDateTime"]) : DateTime.MinValue,
                                    UpdatedDateTime = reader["UpdatedDateTime"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(reader["UpdatedDateTime"]),
                                    Sequence = reader["Sequence"] != DBNull.Value ? Convert.ToInt32(reader["Sequence"]) : 0,
                                    DomainUrl = reader["DomainUrl"]?.ToString(),
                                    StepName = reader["StepName"]?.ToString(),
                                    UserEmailID = reader["UserEmailID"]?.ToString(),
                                    UserSessionID = reader["UserSessionID"]?.ToString()
                                });
                            }
                        }
                    }
                }

                // Rows are returned as read, in procedure order. The completion-page normalisation
                // is not applied here.
                return Json(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error getting domain step details: {ex.Message}");
                // On failure the client still receives a `data` array, empty, alongside `success`
                // false and the exception message.
                return Json(new { success = false, message = ex.Message, data = new List<Models.DomainStepDetail>() });
            }
        }

        [HttpPost]
        public IActionResult ReportStepTimings([FromBody] ReportStepTimingsRequest request)
        {
            // An email is required. A session ID is optional.
            if (request == null || string.IsNullOrWhiteSpace(request.Email))
                return Json(new { success = false, message = "Email is required." });

            var sessionKey = request.SessionId?.Trim() ?? string.Empty;

            // An empty timing list succeeds without marking the session, so a later call with
            // timings can still be logged.
            if (request.StepTimings == null || request.StepTimings.Count == 0)
                return Json(new { success = true, message = "No step timings to log." });

            // Only log and write once per onboarding session
            if (sessionKey.Length > 0 && !_stepTimingsReportedSessions.TryAdd(sessionKey, 0))
                return Json(new { success = true, message = "Already reported." });

            // Negative durations are clamped to zero both here and per step, so the total always
            // matches the listed steps.
            var total = request.StepTimings.Sum(s => Math.Max(0, s.DurationSeconds));
            var sb = new StringBuilder();
            sb.AppendLine("=== Setup Step Timings (completed, client-reported) ===");
            sb.AppendLine($"Email: {request.Email}");
            sb.AppendLine($"SessionId: {sessionKey}");
            sb.AppendLine($"Logged at (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            for (var i = 0; i < request.StepTimings.Count; i++)
            {
                var s = request.StepTimings[i];
                var sec = Math.Max(0, s.DurationSeconds);
                // Durations are formatted by size: 45 gives "45s", 120 gives "2m" and 125 gives
                // "2m 5s".
                var durationStr = sec < 60 ? $"{sec}s" : (sec % 60 == 0 ? $"{sec / 60}m" : $"{sec / 60}m {sec % 60}s");
                sb.AppendLine($"Step {i + 1}: {s.Title ?? $"Step {i + 1}"} — {durationStr}");
            }

            sb.AppendLine();
            // Example: a total of 485 prints as "485s (8m 5s)".
            sb.AppendLine($"Total: {total}s ({total / 60}m {total % 60}s)");

            try
            {
                // If the log append fails, the error only goes to the console, and the file write
                // below still runs.
                CalmemexLogger.Append("[Step Timings - Setup Completed (client-reported)]" + System.Environment.NewLine + sb.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ReportStepTimings] Append failed: " + ex.Message);
            }

            // A per-session file is written only when at least eight step timings were sent,
            // matching the eight setup slots.
            if (request.StepTimings.Count >= 8)
            {
                try
                {
                    var dir = Path.Combine(_env.ContentRootPath, "logfiles");
                    Directory.CreateDirectory(dir);
                    // Splitting on invalid file-name characters and joining with "_" replaces each
                    // such character with an underscore. An empty key yields a name starting with
                    // "step_timings__". The name carries a UTC timestamp to the second.
                    var safeSessionKey = string.Join("_", sessionKey.Split(Path.GetInvalidFileNameChars()));
                    var fileName = $"step_timings_{safeSessionKey}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt";
                    var path = Path.Combine(dir, fileName);
                    System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
                    Console.WriteLine("[ReportStepTimings] Wrote " + path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[ReportStepTimings] File write failed: " + ex.Message);
                }
            }

            // Success is returned even if the log append or the file write failed.
            return Json(new { success = true });
        }

        // AJAX endpoint for frontend to check if email is already registered
        [HttpGet]
        public async Task<IActionResult> CheckEmailRegistration(string email)
        {
            // The caller receives only a generic error message. The exception detail goes to the
            // console.
            if (string.IsNullOrEmpty(email))
                return Json(new { success = false, message = "Email is required." });
            try
            {
                bool alreadyRegistered = await CheckIfUserAlreadyRegistered(email);
                return Json(new { success = true, alreadyRegistered = alreadyRegistered, message = alreadyRegistered ? "You have already registered with us. Please check your email for the domain login details." : "" });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking email registration: {ex.Message}");
                return Json(new { success = false, message = "An error occurred while checking the email." });
            }
        }

        private async Task<(Dictionary<string, DynamicStepModel> formData, string sessionKey)> InitializeFormDataAsync()
        {
            // Load steps by app name on first access if not loaded
            if (_steps == null)
            {
                // Step definitions load only on first use. Both `_formService.LoadStepsForApp` and
                // `LoadSteps` run with the `appname` query value.
                var appName = Request.Query["appname"];
                _formService.LoadStepsForApp(appName);
                LoadSteps();
            }

            // If no definitions could be loaded, 25 slots are reserved.
            int capacity = _steps?.Count ?? 25;

            var sessionKey = "MultiStepForm_UserData";
            var dataArray = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>(sessionKey);
            // The stored array only ever grows, and existing entries keep their index. Example: a
            // stored array of length 10 with 12 steps becomes a new array of 12, with entries 0–9
            // copied and 10–11 null, saved straight back to session.
            if (dataArray == null || dataArray.Length < capacity)
            {
                var resized = new DynamicStepModel[capacity];
                if (dataArray != null)
                    Array.Copy(dataArray, resized, Math.Min(dataArray.Length, capacity));
                dataArray = resized;
                HttpContext.Session.SetObjectAsJson(sessionKey, dataArray);
            }

            var formData = ConvertArrayToDictionary(dataArray);
            _logger?.LogDebug("Initialized form data with {Count} steps (capacity {Capacity})", formData.Count, capacity);

            // The returned key is the one `SaveStepDataToSessionAsync` must use to write the data
            // back.
            return (formData, sessionKey);

        }
        private async Task<(string userEmail, string userName, string userPassword)> ExtractUserInformationAsync(DynamicStepModel model, Dictionary<string, DynamicStepModel> formData)
        {
            // The email comes from the fallback chain in `GetEmailFromMultipleSourcesAsync`, which
            // also stores it on `model.EmailID`.
            string userEmail = await GetEmailFromMultipleSourcesAsync(model, null);

            string userName = null;
            string userPassword = null;

            // Extract user name and password from contact information step if available
            if (!string.IsNullOrEmpty(model.ContactName))
            {
                // Parse contact name to split into first and last name
                var nameParts = model.ContactName.Split(' ');
                // Only the text before the first space is kept. "First Middle Last" gives "First",
                // and a leading space gives an empty string.
                userName = nameParts.Length > 0 ? nameParts[0] : null;
                // Name and password are both set only when a contact name is present. Otherwise
                // both stay null.
                userPassword = "prebuild";
            }


            return (userEmail, userName, userPassword);
        }

        private async Task<string> GetEmailFromMultipleSourcesAsync(DynamicStepModel model, string userEmail)
        {
            // Priority 1: Session EmailID (most reliable for state preservation)
            if (string.IsNullOrEmpty(model.EmailID))
            {
                // Each source is tried only while `model.EmailID` is still empty, so the first
                // non-empty source wins. Because the model is updated, later calls return at once.
                model.EmailID = HttpContext.Session.GetString("UserEmail");
                _logger?.LogDebug("Got EmailID from session: {EmailID}", model.EmailID);
            }

            // Priority 2: Form data Fields[2].Value (more robust than "EmailID" key which can get overwritten)
            if (string.IsNullOrEmpty(model.EmailID))
            {
                // Reading `Request.Form` requires a form content type. This and the next source
                // are reached only when session and model hold no email.
                string emailFromForm = Request.Form["Fields[2].Value"].ToString();
                if (!string.IsNullOrEmpty(emailFromForm))
                {
                    model.EmailID = emailFromForm;
                    _logger?.LogDebug("Got EmailID from form data: {EmailID}", emailFromForm);
                }
            }

            // Priority 3: Hidden field
            if (string.IsNullOrEmpty(model.EmailID))
            {
                string emailFromHidden = Request.Form["EmailID"].ToString();
                if (!string.IsNullOrEmpty(emailFromHidden))
                {
                    model.EmailID = emailFromHidden;
                    _logger?.LogDebug("Got EmailID from hidden field: {EmailID}", emailFromHidden);
                }
            }

            // Priority 4: Session again (same source as priority 1)
            if (string.IsNullOrEmpty(model.EmailID))
            {
                string emailFromSession = HttpContext.Session.GetString("UserEmail");
                if (!string.IsNullOrEmpty(emailFromSession))
                {
                    model.EmailID = emailFromSession;
                    _logger?.LogDebug("Got EmailID from session directly: {EmailID}", emailFromSession);
                }
            }


            // Priority 5: none found; the step is attributed to no one rather than to a fixed address
            if (string.IsNullOrEmpty(model.EmailID))
            {
                _logger?.LogWarning("No EmailID found in session or form");
            }

            // May return null or empty when every source was empty. Callers must handle that case.
            return model.EmailID;
        }
        private async Task EnsureModelPropertiesAsync(DynamicStepModel model, Dictionary<string, DynamicStepModel> formData = null)
        {
            // Ensure StepId is populated
            if (_steps == null)
            {
                // Loads definitions lazily, in the same way as `InitializeFormDataAsync`, so
                // either method can be called first.
                var appName = Request.Query["appname"];
                _formService.LoadStepsForApp(appName);
                LoadSteps();
            }

            // The definition is matched by `StepId`. If there is no match, or the model is null,
            // the model is left unchanged.
            var stepDefinition = _steps.Find(s => s.StepId == model?.StepId);

            if (stepDefinition != null && model != null)
            {
                // The JSON round trip gives an independent copy. Lists such as field options
                // copied into the model then never alias the cached `_steps` definitions.
                var json = System.Text.Json.JsonSerializer.Serialize(stepDefinition);
                var modelFresh = System.Text.Json.JsonSerializer.Deserialize<DynamicStepModel>(json);

                // Posted values win, and the definition only fills properties the posted model
                // left null.
                model.Title = model.Title ?? modelFresh.Title;
                model.ParentClassName = model.ParentClassName ?? modelFresh.ParentClassName;
                model.StepId = model.StepId ?? modelFresh.StepId;
                model.NextStep = model.NextStep ?? modelFresh.NextStep;
                // `PreviousStep` is always replaced, unlike the other properties. It takes the
                // resolved value, or the definition's own `PreviousStep` when resolution returns
                // null.
                var resolvedPreviousStep = ResolveEffectivePreviousStepId(modelFresh, formData) ?? modelFresh.PreviousStep;
                model.PreviousStep = resolvedPreviousStep;
                model.NavigationConditions = model.NavigationConditions ?? modelFresh.NavigationConditions;
                model.EnableOtherToText = model.EnableOtherToText ?? modelFresh.EnableOtherToText;

                // Ensure Fields are properly loaded from master data
                await EnsureFieldPropertiesAsync(model, modelFresh);
            }
        }

        private async Task EnsureFieldPropertiesAsync(DynamicStepModel model, DynamicStepModel stepDefinition)
        {
            if (model.Fields != null && stepDefinition.Fields != null)
            {
                // Fields are matched by position, not by name. Model fields beyond the
                // definition's field count are left untouched.
                for (int fieldIndex = 0; fieldIndex < model.Fields.Count; fieldIndex++)
                {
                    if (fieldIndex < stepDefinition.Fields.Count)
                    {
                        var field = model.Fields[fieldIndex];
                        var stepField = stepDefinition.Fields[fieldIndex];

                        // Copy missing field properties from master data
                        field.Name = field.Name ?? stepField.Name;
                        field.Label = field.Label ?? stepField.Label;
                        field.Type = field.Type ?? stepField.Type;
                        field.Placeholder = field.Placeholder ?? stepField.Placeholder;
                        // `Required` is combined with OR, so a posted model can make a field
                        // required but can never clear a requirement from the definition.
                        field.Required = field.Required || stepField.Required;
                        field.HelpText = field.HelpText ?? stepField.HelpText;
                        field.ButtonText = field.ButtonText ?? stepField.ButtonText;

                        // Copy options if available
                        if (field.Options == null && stepField.Options != null)
                        {
                            // Options are taken whole from the definition copy only when the
                            // posted field has none.
                            field.Options = stepField.Options;
                        }
                    }
                }
            }
        }
        private async Task SaveStepDataToSessionAsync(DynamicStepModel model, Dictionary<string, DynamicStepModel> formData, string sessionKey)
        {
            // Save the current step's data to form data using StepId for proper positioning
            SetFormDataByStepId(formData, model.StepId, model);

            // Convert dictionary back to array using StepId-based indexing
            var dataArray = GetFormDataAsArray(formData);

            // Save the array to session
            HttpContext.Session.SetObjectAsJson(sessionKey, dataArray);
            _logger?.LogDebug("Saved step data to session for StepId: {StepId}", model.StepId);
        }

        // ========================================
        // MODEL FIELD PROCESSING METHODS
        // ========================================

        private async Task ProcessModelFieldsAsync(DynamicStepModel model)
        {
            // A null model or a null field list is skipped silently.
            if (model?.Fields != null)
            {
                int fieldIndex = 0;
                foreach (var field in model.Fields)
                {
                    _logger?.LogDebug("Processing field: {FieldName}, Type: {FieldType}, Step: {Step}", field.Name, field.Type, model.Step);

                    // Handle team member fields
                    if (field.Type == "teammembers" || field.Type == "teamMembers")
                    {
                        // Team member fields are processed only on this one step. The type check
                        // matches exactly two casings.
                        if (model.StepId == "stp_addteammemberforsetupandtesting")
                        {
                            await ProcessTeamMembersFieldAsync(field);
                        }
                    }

                    // Process individual browse field
                    if (field.Type == "browse")
                    {
                        // The field's position is passed along so browse handling can address the
                        // field by index.
                        await ProcessBrowseFieldAsync(field, fieldIndex, model);
                    }

                    // Handle specific step types and their field processing
                    await ProcessStepSpecificFieldsAsync(model, field, fieldIndex);
                    
                    // The index advances for every field, whether or not it was handled, so it
                    // always equals the field's list position.
                    fieldIndex++;
                }
            }
        }

    } 
}
