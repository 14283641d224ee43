/*
 * Decides whether a request is an admin working on another user's form, blocks steps until OTP
 * validation, and fills a step's fields from saved session and database values. The session's copy
 * of a step is laid onto the step definition first (ApplySessionDataToStepAsync). Database rows
 * from the [API].[GetDomainStepDetails] procedure are then matched to the step and applied field
 * by field (ApplyDatabaseDataToStepAsync). Team member lists and the PlatformName field follow
 * their own rules, and PlatformName handling also writes a normalized domain URL to session under
 * "PlatformDomainUrl". GetPlatformDomainUrlForSessionAsync reruns the same procedure to resolve
 * only that domain URL when the session lacks it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using SubdomainPlatform.Models.User;
using System.Text.Json;
using System.Net.Mail;
using SubdomainPlatform.Data;
using Microsoft.Data.SqlClient;
using System.Data;
using Microsoft.EntityFrameworkCore;
using SubdomainPlatform.Models;
using System;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Session;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SubdomainPlatform.Services;
namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : Base.BaseController
    {
        /// <summary>
        /// Returns true when any of the session keys loggedInUserEmail, AdminEmail or EditingEmail
        /// holds a non-empty value. UserEmailID is read and logged but does not count toward the
        /// result.
        /// </summary>
        private async Task<bool> DetermineAdminActionAsync()
    { 
        // Check for user email from session
        var sessionUserEmailID = HttpContext.Session.GetString("UserEmailID");
        var adminEmail = HttpContext.Session.GetString("loggedInUserEmail");
        var addAdminEmail = HttpContext.Session.GetString("AdminEmail");
        var editingEmail = HttpContext.Session.GetString("EditingEmail");
        
        // These console lines only echo session values to standard output and do not affect the
        // returned flag.
        Console.WriteLine($"SessionUserEmail: {sessionUserEmailID}");
        Console.WriteLine($"AdminEmail: {adminEmail}");
        Console.WriteLine($"AddAdminEmail: {addAdminEmail}");
        Console.WriteLine($"EditingEmail: {editingEmail}");
        Console.WriteLine($"Session UserEmail: {HttpContext.Session.GetString("UserEmail")}");
        Console.WriteLine($"Session UserEmailID: {HttpContext.Session.GetString("UserEmailID")}");
        
        return !string.IsNullOrEmpty(adminEmail) || !string.IsNullOrEmpty(addAdminEmail) || !string.IsNullOrEmpty(editingEmail);
    }
    
    /// <summary>
    /// Picks the email whose form is being worked on and returns it. EditingEmail wins, then the
    /// session's UserEmailID, then the UserEmailID query string value. When all three are empty,
    /// the incoming userEmail is returned unchanged.
    /// </summary>
    private async Task<string> HandleAdminActionAsync(string stepId, Dictionary<string, DynamicStepModel> formData, string userEmail)
    {
        var urlUserEmailID = Request.Query["UserEmailID"].ToString();
        var sessionUserEmailID = !string.IsNullOrEmpty(HttpContext.Session.GetString("UserEmailID")) ? HttpContext.Session.GetString("UserEmailID") : urlUserEmailID;
        var editingEmail = HttpContext.Session.GetString("EditingEmail");
        
        // Priority: EditingEmail > UserEmailID > URL parameter
        string emailToUse = sessionUserEmailID;
        if (!string.IsNullOrEmpty(editingEmail))
        {
            emailToUse = editingEmail;
        }
        
        if (!string.IsNullOrEmpty(emailToUse))
        {
            // userEmail is a by-value parameter, so callers see the new email only through the
            // return value.
            userEmail = emailToUse;
            // Only on the personnel details step, the Email field held in formData is overwritten
            // in place, so the form shows the email of the user being edited.
            if (stepId == "stp_personneldetails")
            {
                var personnelStep = GetFormDataByStepId(formData, "stp_personneldetails");
                if (personnelStep?.Fields != null)
                {
                    var emailField = personnelStep.Fields.FirstOrDefault(f => f.Name == "Email");
                    if (emailField != null)
                    {
                        emailField.Value = emailToUse;
                    }
                }
            }
        }
        return userEmail;
    }
    
    /// <summary>
    /// Returns null when the step may be shown. Otherwise it returns a bare step model whose StepId
    /// is "stp_personneldetails", which the caller can treat as a redirect. Admin actions and steps
    /// that IsStepAllowedWithoutOTP accepts skip the session checks entirely.
    /// </summary>
    private async Task<DynamicStepModel> ValidateOTPAccessAsync(string stepId, bool isAdminAction)
    {
        _logger?.LogInformation("=== ValidateOTPAccessAsync ===");
        _logger?.LogInformation($"StepId: {stepId}");
        _logger?.LogInformation($"IsAdminAction: {isAdminAction}");
        
        // If trying to access a step that's not allowed without verification, and verification not done, redirect to personnel details
        if (!isAdminAction && !IsStepAllowedWithoutOTP(stepId))
        {
            // The flags count only when the stored string is exactly "true"; a missing key or any
            // other value counts as not validated.
            bool isOTPValidated = HttpContext.Session.GetString("OTPValidated") == "true";
            bool isAdminSkipped = HttpContext.Session.GetString("AdminSkippedOTP") == "true";
            
            _logger?.LogInformation($"IsOTPValidated: {isOTPValidated}");
            _logger?.LogInformation($"IsAdminSkipped: {isAdminSkipped}");
            
            if (!isOTPValidated && !isAdminSkipped)
            {
                _logger?.LogInformation("OTP validation failed - redirecting to personnel details");
                return new DynamicStepModel { StepId = "stp_personneldetails" };
            }
        }
        
        _logger?.LogInformation("OTP validation passed");
        return null;
    }
    
    /// <summary>
    /// Runs the stored procedure for this email and session ID and maps every returned row to a
    /// DomainStepDetail. An empty email returns an empty list without touching the database, and
    /// any database error is logged and rethrown to the caller.
    /// </summary>
    private async Task<List<DomainStepDetail>> RetrieveDatabaseDataAsync(string userEmail, string sessionId)
    {
        List<DomainStepDetail> domainStepDetails = new List<DomainStepDetail>();
        
        Console.WriteLine($"Attempting database retrieval with userEmail: {userEmail}");
        
        if (!string.IsNullOrEmpty(userEmail))
        {
            try
            {
                // Uses the EF context's underlying connection. shouldClose records whether this
                // method opened it, so the finally block closes only a connection opened here and
                // leaves one that was already open as it found it.
                var connection = _context.Database.GetDbConnection();
                bool shouldClose = false;
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync();
                    shouldClose = true;
                }
                
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "[API].[GetDomainStepDetails]";
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@UserEmailID", userEmail));
                        command.Parameters.Add(new SqlParameter("@UserSessionID", sessionId));
                        
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Database nulls become 0 for Ref_Step_ID and Sequence,
                                // DateTime.MinValue for CreateDateTime and null for
                                // UpdatedDateTime. The string columns go through ToString, and
                                // DBNull.ToString() yields an empty string, so null text columns
                                // arrive as "" rather than null.
                                domainStepDetails.Add(new DomainStepDetail
                                {
                                    Ref_Step_ID = reader["Ref_Step_ID"] != DBNull.Value ? Convert.ToInt32(reader["Ref_Step_ID"]) : 0,
                                    LabelName = reader["LabelName"]?.ToString(),
                                    LabelValues = reader["LabelValues"]?.ToString(),
                                    CreateDateTime = reader["CreateDateTime"] != DBNull.Value ? Convert.ToDateTime(reader["CreateDateTime"]) : DateTime.MinValue,
                                    UpdatedDateTime = reader["UpdatedDateTime"] != DBNull.Value ? Convert.ToDateTime(reader["UpdatedDateTime"]) : null,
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
                finally
                {
                    if (shouldClose && connection.State == ConnectionState.Open)
                    {
                        await connection.CloseAsync();
                    }
                }
                
                Console.WriteLine($"Retrieved {domainStepDetails.Count} domain step details for user: {userEmail}");
                Console.WriteLine($"SessionID used for retrieval: {sessionId}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving domain step details: {ex.Message}");
                throw;
            }
        }
        
        return domainStepDetails;
    }
    
    /// <summary>
    /// If formData holds a step with the same StepId, its values replace the definition's. When
    /// both sides have fields and the session has at least one, the serialize/deserialize round
    /// trip yields a copy of the definition, and values are copied onto it by position, not by
    /// field name. Otherwise the session step object itself replaces the definition.
    /// </summary>
    private async Task<DynamicStepModel> ApplySessionDataToStepAsync(DynamicStepModel step, Dictionary<string, DynamicStepModel> formData)
    {
        var sessionStep = GetFormDataByStepId(formData, step.StepId);
        if (sessionStep != null)
        {
            // Store the current step definition before overriding
            var currentStepDefinition = JsonSerializer.Serialize(step);
            
            // If the session step has fields, merge them with existing step fields
            if (sessionStep.Fields != null && step.Fields != null && sessionStep.Fields.Count > 0)
            {
                // Start with the original step definition
                step = JsonSerializer.Deserialize<DynamicStepModel>(currentStepDefinition);
                
                // Update with session values for matching field indices
                for (int i = 0; i < Math.Min(step.Fields.Count, sessionStep.Fields.Count); i++)
                {
                    // Example: definition with 5 fields and session with 3 gives the first 3
                    // fields the session Value and ValueList, while the last 2 keep their
                    // definition values; a null session field leaves its slot unchanged.
                    if (i < sessionStep.Fields.Count && sessionStep.Fields[i] != null)
                    {
                        step.Fields[i].Value = sessionStep.Fields[i].Value;
                        step.Fields[i].ValueList = sessionStep.Fields[i].ValueList;
                    }
                }
            }
            else
            {
                // If no fields in session, use the entire session step
                step = sessionStep;
            }
        }
        // This may be the original step, a copy of it, or the object stored in formData, so
        // callers should use the returned reference.
        return step;
    }
    
    /// <summary>
    /// Finds the database rows for this step. It first looks for rows whose StepName equals the
    /// step Title. If none match and step.Step is set, it tries a looser test: StepName contains
    /// step.Step, or Title contains StepName.
    /// </summary>
    private async Task ApplyDatabaseDataToStepAsync(DynamicStepModel step, List<DomainStepDetail> domainStepDetails)
    {
        var matchingStepDetails = new List<DomainStepDetail>();
        
        // First try to match by step title if available
        if (domainStepDetails.Count > 0)
        {
            matchingStepDetails = domainStepDetails
                .Where(d => d.StepName == step.Title)
                .ToList();
            
            // If no match by title, try by step ID
            if (!matchingStepDetails.Any() && !string.IsNullOrEmpty(step.Step))
            {
                // In this looser test, a row whose StepName is an empty string matches, since
                // every string contains the empty string.
                matchingStepDetails = domainStepDetails
                    .Where(d => d.StepName.Contains(step.Step) || step.Title.Contains(d.StepName))
                    .ToList();
            }
        }
        
        // Runs even when nothing matched, so each field still reaches the default-value logic.
        await ApplyDatabaseDataToFieldsAsync(step, matchingStepDetails, domainStepDetails);
    }
    
    /// <summary>
    /// Walks every field of the step; null fields and fields without a name are skipped.
    /// </summary>
    private async Task ApplyDatabaseDataToFieldsAsync(DynamicStepModel step, List<DomainStepDetail> matchingStepDetails, List<DomainStepDetail> domainStepDetails)
    {
        // Apply database values to step fields
        foreach (var field in step.Fields)
        {
            if (field == null || string.IsNullOrEmpty(field.Name)) continue;
            
            // Special handling for TeamMembers field
            if (field.Name == "TeamMembers" && step.StepId == "stp_addteammemberforsetupandtesting")
            {
                // The team member path applies only to a TeamMembers field on the
                // stp_addteammemberforsetupandtesting step; a field with that name on any other
                // step goes through the regular path.
                await ProcessTeamMembersFieldAsync(field, matchingStepDetails);
            }
            else
            {
                await ProcessRegularFieldAsync(field, matchingStepDetails, domainStepDetails);
            }
        }
    }
    
    /// <summary>
    /// Uses only matched rows whose LabelName begins with "TeamMember_". When there are none,
    /// field.TeamMembers keeps whatever the session or definition gave it.
    /// </summary>
    private async Task ProcessTeamMembersFieldAsync(FieldModel field, List<DomainStepDetail> matchingStepDetails)
    {
        // Prioritize TeamMember_X_Field records for dynamic team members
        var teamMemberRecords = matchingStepDetails.Where(d => d.LabelName.StartsWith("TeamMember_"))
            .ToList();
        
        if (teamMemberRecords.Any())
        {
            field.TeamMembers = await BuildTeamMembersListAsync(teamMemberRecords);
        }
    }
    
    /// <summary>
    /// Groups rows by member index taken from LabelName. In a three-part name with a numeric
    /// middle, the index is the middle part and the field is the last part: TeamMember_1_FirstName
    /// gives index "1" and field FirstName. Otherwise the parts are swapped: TeamMember_FirstName_1
    /// gives index "1" and field FirstName. With four or more parts, part 1 is the index and part 3
    /// is the field: TeamMember_1_0_FirstName gives "1" and FirstName. Rows with a blank value are
    /// dropped, and each group is sorted newest CreateDateTime first.
    /// </summary>
    private async Task<List<TeamMember>> BuildTeamMembersListAsync(List<DomainStepDetail> teamMemberRecords)
    {
        var teamMembers = new List<TeamMember>();
        var memberGroups = teamMemberRecords
            .Where(d => d.LabelName?.Split('_').Length >= 3 && !string.IsNullOrWhiteSpace(d.LabelValues))
            .GroupBy(d => {
                var parts = d.LabelName.Split('_');
                if (parts.Length == 3)
                {
                    // TeamMember_1_FirstName => index = 1
                    if (int.TryParse(parts[1], out _))
                        return parts[1];
                    else
                        return parts[2];
                }
                else if (parts.Length >= 4)
                {
                    // TeamMember_1_0_FirstName => index = 1
                    return parts[1];
                }
                else
                    return "0";
            })
            .Select(g => new {
                MemberIndex = g.Key,
                Records = g.OrderByDescending(r => r.CreateDateTime).ToList()
            })
            .ToList();
        
        // Groups are ordered by numeric index, so "2" comes before "10"; keys that do not parse
        // sort as 0.
        foreach (var memberGroup in memberGroups.OrderBy(g => int.TryParse(g.MemberIndex, out var memberIndex) ? memberIndex : 0))
        {
            var member = new TeamMember();
            bool hasValue = false;
            // Get only the latest record for each field (by CreateDateTime)
            var latestRecords = memberGroup.Records
                .Where(r => r.LabelName?.Split('_').Length >= 3 && !string.IsNullOrWhiteSpace(r.LabelValues))
                .GroupBy(r => {
                    var parts = r.LabelName.Split('_');
                    if (parts.Length == 3)
                    {
                        if (int.TryParse(parts[1], out _))
                            return parts[2];
                        else
                            return parts[1];
                    }
                    else if (parts.Length >= 4)
                    {
                        return parts[3];
                    }
                    else
                        return "Unknown";
                })
                .Select(g => g.First())
                .ToList();
            foreach (var record in latestRecords)
            {
                // Recomputes the field name with the same three-part and four-part rules used for
                // grouping.
                var parts = record.LabelName?.Split('_');
                string field = "Unknown";
                if (parts != null && parts.Length == 3)
                {
                    if (int.TryParse(parts[1], out _))
                        field = parts[2];
                    else
                        field = parts[1];
                }
                else if (parts != null && parts.Length >= 4)
                {
                    field = parts[3];
                }
                if (!string.IsNullOrWhiteSpace(record.LabelValues))
                    hasValue = true;
                // Only FirstName, LastName, Email and Mobile are mapped; rows for any other field
                // name are read but ignored.
                switch (field)
                {
                    case "FirstName":
                        member.FirstName = record.LabelValues;
                        break;
                    case "LastName":
                        member.LastName = record.LabelValues;
                        break;
                    case "Email":
                        member.Email = record.LabelValues;
                        break;
                    case "Mobile":
                        member.Mobile = record.LabelValues;
                        break;
                }
            }
            // A member is kept only when both first and last name are non-blank, so a member with
            // only an email or mobile is dropped.
            if (!string.IsNullOrWhiteSpace(member.FirstName) && !string.IsNullOrWhiteSpace(member.LastName))
                teamMembers.Add(member);
        }
        
        return teamMembers;
    }
    
    /// <summary>
    /// Looks for the first matched row whose LabelName equals the field name exactly. A non-empty
    /// value becomes the field's Value; a missing row or empty value falls back to the field's
    /// configured default.
    /// </summary>
    private async Task ProcessRegularFieldAsync(FieldModel field, List<DomainStepDetail> matchingStepDetails, List<DomainStepDetail> domainStepDetails)
    {
        // Try to find matching database value with exact field name
        var matchingDetail = matchingStepDetails.FirstOrDefault(d => d.LabelName == field.Name);
        
        if (matchingDetail != null && !string.IsNullOrEmpty(matchingDetail.LabelValues))
        {
            field.Value = matchingDetail.LabelValues;
            
            // Handle checkbox fields specially
            if (field.Type.ToLower() == "checkbox" || field.Type.ToLower() == "cardwithcheckbox")
            {
                // Checkbox values are split on commas without trimming, so "A, B" gives "A" and "
                // B". The default-value path trims its items.
                field.ValueList = string.IsNullOrWhiteSpace(matchingDetail.LabelValues)
                    ? new List<string>()
                    : matchingDetail.LabelValues.Split(',').ToList();
            }
            
            // Special handling for PlatformName field to ensure DomainName is preserved
            if (field.Name == "PlatformName")
            {
                // PlatformName also pulls domain and email values from all rows of the user's
                // session, not only those matched to this step.
                await ProcessPlatformNameFieldAsync(field, domainStepDetails);
            }
        }
        else
        {
            // Apply default value if no matching database value
            await ApplyDefaultValueIfConfiguredAsync(field);
        }
    }
    
    /// <summary>
    /// Applies DefaultValue only when one is configured and overwrites any existing Value. Radio,
    /// select and unlisted types take the default as-is. Checkbox types split it on commas, trim
    /// each item and rejoin: " A , B" gives ValueList ["A","B"] and Value "A,B".
    /// </summary>
    private async Task ApplyDefaultValueIfConfiguredAsync(FieldModel field)
    {
        if (!string.IsNullOrEmpty(field.DefaultValue))
        {
            switch (field.Type.ToLower())
            {
                case "radio":
                case "select":
                    field.Value = field.DefaultValue;
                    break;
                case "checkbox":
                case "cardwithcheckbox":
                    if (!string.IsNullOrEmpty(field.DefaultValue))
                    {
                        field.ValueList = field.DefaultValue.Split(',').Select(v => v.Trim()).ToList();
                        field.Value = string.Join(",", field.ValueList);
                    }
                    break;
                default:
                    field.Value = field.DefaultValue;
                    break;
            }
        }
    }
    
    /// <summary>
    /// Takes the first DomainName, SenderEmail and SupportEmail rows, in the order the procedure
    /// returns them, and copies any non-empty values onto the field. DomainName also replaces
    /// field.Value, overriding the PlatformName value set just before.
    /// </summary>
    private async Task ProcessPlatformNameFieldAsync(FieldModel field, List<DomainStepDetail> domainStepDetails)
    {
        // First check for DomainName in database values
        var domainNameRecord = domainStepDetails
            .FirstOrDefault(d => d.LabelName == "DomainName");
            
        // Then check for SenderEmail, SupportEmail in database values
        var senderEmailRecord = domainStepDetails
            .FirstOrDefault(d => d.LabelName == "SenderEmail");
        var supportEmailRecord = domainStepDetails
            .FirstOrDefault(d => d.LabelName == "SupportEmail");
            
        // Apply database values
        if (domainNameRecord != null && !string.IsNullOrEmpty(domainNameRecord.LabelValues))
        {
            field.DomainName = domainNameRecord.LabelValues;
            field.Value = domainNameRecord.LabelValues; // Ensure the display value is also set
        }
        
        if (senderEmailRecord != null && !string.IsNullOrEmpty(senderEmailRecord.LabelValues))
        {
            field.SenderEmail = senderEmailRecord.LabelValues;
        }
            
        if (supportEmailRecord != null && !string.IsNullOrEmpty(supportEmailRecord.LabelValues))
        {
            field.SupportEmail = supportEmailRecord.LabelValues;
        }

        // Store the domain URL in session so that all platform templates can use it
        // when constructing absolute image URLs.
        try
        {
            // The session write is skipped when there is no HttpContext; the field values above
            // are already set either way.
            if (HttpContext != null)
            {
                // Try DomainUrl from the database first
                var dbDomainUrl = domainStepDetails
                    .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.DomainUrl))?.DomainUrl;

                string normalized = null;

                if (!string.IsNullOrWhiteSpace(dbDomainUrl))
                {
                    normalized = dbDomainUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? dbDomainUrl
                        : "https://" + dbDomainUrl;
                }
                else if (!string.IsNullOrWhiteSpace(field.DomainName))
                {
                    // Fallback: derive from DomainName value from the form
                    normalized = field.DomainName.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? field.DomainName
                        : "https://" + field.DomainName;
                }

                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    normalized = normalized.Trim().TrimEnd('/');
                    HttpContext.Session.SetString("PlatformDomainUrl", normalized);
                    Console.WriteLine($"[DOMAIN] Stored PlatformDomainUrl for images: {normalized}");
                }
            }
        }
        catch (Exception ex)
        {
            // Failures here are only logged, so the field values set above stay in place and the
            // caller does not see an error.
            Console.WriteLine($"[DOMAIN] Warning: unable to store PlatformDomainUrl in session: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolve DomainUrl (or DomainName) for a specific user+session directly from
    /// the stored domain step details. This is used when the in-memory page
    /// state does not yet have a reliable domain (e.g., after a full server restart)
    /// but the database already knows which domain was selected.
    /// </summary>
    private async Task<string> GetPlatformDomainUrlForSessionAsync(string userEmail, string sessionId)
    {
        // Both the email and the session ID are required; if either is blank, null is returned
        // without querying the database.
        if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        try
        {
            // Same open-only-if-closed rule as RetrieveDatabaseDataAsync, so only a connection
            // opened here is closed in the finally block.
            var connection = _context.Database.GetDbConnection();
            bool shouldClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
                shouldClose = true;
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "[API].[GetDomainStepDetails]";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@UserEmailID", userEmail));
                    command.Parameters.Add(new SqlParameter("@UserSessionID", sessionId));

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        // Rows are scanned until one yields a usable value. Within a row,
                        // DomainUrl is tried before DomainName, so a DomainName on an earlier row
                        // wins over a DomainUrl on a later one.
                        string resolvedUrl = null;

                        while (await reader.ReadAsync())
                        {
                            // Prefer DomainUrl if present
                            try
                            {
                                // Reading a column the result set lacks throws, and the
                                // surrounding catch turns that into a fall-through to the
                                // DomainName attempt.
                                var domainUrlValue = reader["DomainUrl"];
                                if (domainUrlValue != DBNull.Value)
                                {
                                    var raw = domainUrlValue.ToString();
                                    if (!string.IsNullOrWhiteSpace(raw))
                                    {
                                        raw = NormalizeDevDomainValue(raw);
                                        resolvedUrl = raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                            ? raw
                                            : "https://" + raw;
                                        Console.WriteLine($"[GetPlatformDomainUrlForSessionAsync] Found DomainUrl for session '{sessionId}': {resolvedUrl}");
                                        // break leaves the row loop at the first hit and skips the
                                        // remaining rows.
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                                // ignore missing column issues
                            }

                            // Fallback: derive from DomainName if DomainUrl column missing/empty
                            try
                            {
                                // RetrieveDatabaseDataAsync does not map a DomainName column; it
                                // is read here by name, and if it is absent the catch below hides
                                // the error.
                                var domainNameValue = reader["DomainName"];
                                if (domainNameValue != DBNull.Value)
                                {
                                    var raw = domainNameValue.ToString();
                                    if (!string.IsNullOrWhiteSpace(raw))
                                    {
                                        raw = NormalizeDevDomainValue(raw);
                                        resolvedUrl = raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                            ? raw
                                            : "https://" + raw;
                                        Console.WriteLine($"[GetPlatformDomainUrlForSessionAsync] Derived PlatformDomainUrl from DomainName for session '{sessionId}': {resolvedUrl}");
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                                // ignore missing column issues
                            }
                        }

                        // Returning inside the using blocks still runs the finally block, so a
                        // connection opened here is closed.
                        if (!string.IsNullOrWhiteSpace(resolvedUrl))
                        {
                            return resolvedUrl;
                        }
                    }
                }
            }
            finally
            {
                if (shouldClose && connection.State == ConnectionState.Open)
                {
                    await connection.CloseAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Unlike RetrieveDatabaseDataAsync, errors are not rethrown; they are logged and the
            // method returns null.
            Console.WriteLine($"[GetPlatformDomainUrlForSessionAsync] WARNING: Failed to resolve DomainUrl for session '{sessionId}': {ex.Message}");
        }

        // Reached when no row gave a usable value or the query failed.
        return null;
    }
    }
}
