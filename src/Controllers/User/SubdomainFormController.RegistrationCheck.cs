using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.User;
using System.Text.Json;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Check if user email already has SubmComplete = 1 in DomainSteps table
        /// Returns true if user has already completed the form
        /// Uses direct database query for better control
        /// </summary>
        private async Task<bool> CheckIfUserAlreadyRegistered(string email)
        {
            // Null or empty email short-circuits to "not registered" without touching the
            // database.
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }

            try
            {
                // The connection belongs to the DbContext; it is closed afterwards only if this
                // method opened it, so a connection already open for the context stays open.
                var connection = _context.Database.GetDbConnection();
                bool shouldCloseConnection = false;

                if (connection.State != System.Data.ConnectionState.Open)
                {
                    await connection.OpenAsync();
                    shouldCloseConnection = true;
                }

                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = "[API].[GetDomainStepDetails]";
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@UserEmailID", email));

                    using var result = await command.ExecuteReaderAsync();

                    // Check for Sequence 16 (SubmComplete field)
                    if (result.HasRows)
                    {
                        // Any returned row with Sequence 16 counts as completion; other rows are
                        // read and skipped until one matches or the reader ends.
                        while (await result.ReadAsync())
                        {
                            // GetInt32 requires an integer "Sequence" column; a missing column or
                            // a non-integer value throws and lands in the catch below.
                            var sequence = result.GetInt32(result.GetOrdinal("Sequence"));
                            if (sequence == 16 && result["LabelName"]?.ToString() == "SubmComplete")
                            {
                                // SubmComplete field found - user already completed form
                                return true;
                            }
                        }
                    }
                }
                finally
                {
                    if (shouldCloseConnection && connection.State == System.Data.ConnectionState.Open)
                    {
                        await connection.CloseAsync();
                    }
                }

                // SubmComplete not found - user can proceed
                return false;
            }
            catch (Exception ex)
            {
                // Log the error and hand it on, so a failed check is not reported as "not registered"
                Console.WriteLine($"Error in CheckIfUserAlreadyRegistered: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Extract user information (FirstName, LastName, Email) from the personnel details step
        /// Saves Email to session when it comes from the personnel details step
        /// </summary>
        private async Task<(string FirstName, string LastName, string Email)> ExtractUserInfoFromFormData(
            Dictionary<string, DynamicStepModel>? formData,
            DynamicStepModel model)
        {
            // Initialize with empty values
            string firstName = "";
            string lastName = "";
            string email = "";

            if (model?.StepId == "stp_personneldetails")
            {
                // If personnel details step, model already has data
                firstName = model?.Fields?[0].Value ?? "";
                lastName = model?.Fields?[1].Value ?? "";
                email = model?.Fields?[2].Value ?? "";
                // EmailID is set even when empty, overwriting any earlier value on the model.
                model.EmailID = email;

                // Store email in session for future use
                if (!string.IsNullOrEmpty(email))
                {
                    // Only a non-empty email is written to session, so an empty one leaves a
                    // previously stored "UserEmail" in place.
                    HttpContext.Session.SetString("UserEmail", email);
                    _logger?.LogInformation("Saved UserEmail to session: {UserEmail}", email);
                }
            }
            else
            {
                // Get from formData if available (for other steps that might have this data)
                var personnelStep = GetFormDataByStepId(formData, "stp_personneldetails");
                if (personnelStep != null)
                {
                    // Other steps look fields up by name rather than position; a missing field
                    // yields an empty string.
                    firstName = personnelStep?.Fields?.FirstOrDefault(f => f.Name == "FirstName")?.Value ?? "";
                    lastName = personnelStep?.Fields?.FirstOrDefault(f => f.Name == "LastName")?.Value ?? "";
                    email = personnelStep?.Fields?.FirstOrDefault(f => f.Name == "Email")?.Value ?? "";
                    model.EmailID = email;
                }
                // If email not found in formData, try to get from session or other sources
                email = model.EmailID = await GetEmailFromMultipleSourcesAsync(model, email);
            }

            _logger?.LogDebug("Extracted user info - FirstName: {FirstName}, LastName: {LastName}, Email: {Email}",
                firstName, lastName, email);

            return (firstName, lastName, email);
        }
    }
}
