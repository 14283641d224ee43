/*
 * Serves admin step data through stored procedures, run by StoredProcedureExecutor on the scoped
 * context. The read fetches every step row and filters in memory by session, so a filter that
 * matches one row of a session returns all of that session's rows. The write adds or modifies one
 * labelled value of a step; it logs any failure and reports it as false. The remaining interface
 * members throw NotSupportedException.
 */
using Microsoft.Data.SqlClient;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.Admin;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Services.Admin
{
    /// <summary>
    /// Admin data over the step procedures. Members nothing in the program calls are not supported.
    /// </summary>
    public class AdminService : IAdminService
    {
        private readonly AppDbContext _context;
        private readonly ILogger<AdminService> _logger;

        public AdminService(AppDbContext context, ILogger<AdminService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// All rows of every session in which a row matches each given filter ("" or null = no filter). E-mail and
        /// domain match by part, the session id whole, the status as the dashboard derives it from the domain.
        /// </summary>
        public async Task<List<DomainStepDetail>> GetFilteredDomainStepDetailsAsync(string? email, string? status, string? sessionId, string? domainUrl)
        {
            // The e-mail parameter is sent as NULL, and every filter below is then applied in
            // memory to the whole result.
            var rows = await new StoredProcedureExecutor(_context).ExecuteQueryAsync<DomainStepDetail>(
                "[API].[GetDomainStepDetails]", new SqlParameter("@UserEmailID", DBNull.Value));
            // Rows are grouped by GetSessionGroupKey, and groups with a null key are dropped, even
            // when no filter is given. Each filter tests the group rather than the row: with email
            // "sales", a session in which any row's UserEmailID or Email contains "sales" (any
            // case) is kept with all its rows. Status is derived per session: "Completed" when any
            // row has a DomainUrl other than empty or "-", otherwise "In Progress". Status matches
            // by part, so "progress" selects only in-progress sessions while "e" selects both.
            return rows.GroupBy(r => r.GetSessionGroupKey())
                .Where(g => g.Key != null
                    && (string.IsNullOrEmpty(email) || g.Any(r => Has(r.UserEmailID, email) || Has(r.Email, email)))
                    && (string.IsNullOrEmpty(sessionId) || g.Any(r => Same(r.UserSessionID, sessionId) || Same(r.SessionId, sessionId)))
                    && (string.IsNullOrEmpty(domainUrl) || g.Any(r => Has(r.DomainUrl, domainUrl)))
                    && (string.IsNullOrEmpty(status) || Has(g.Any(r => !string.IsNullOrEmpty(r.DomainUrl) && r.DomainUrl != "-") ? "Completed" : "In Progress", status)))
                .SelectMany(g => g)
                .ToList();
        }

        /// <summary>
        /// Writes one label value through the add-or-modify procedure. Any exception becomes a
        /// logged false, so callers have to check the result rather than catch.
        /// </summary>
        public async Task<bool> SetDomainStepLabelValuesAsync(string userSessionId, string userEmail, string stepName, string labelName, int sequence, string labelValues)
        {
            try
            {
                await new StoredProcedureExecutor(_context).ExecuteNonQueryAsync("[API].[AddModifyDomainStep]",
                    new SqlParameter("@UserEmailID", userEmail),
                    new SqlParameter("@StepName", stepName),
                    new SqlParameter("@Sequence", sequence),
                    new SqlParameter("@LabelName", labelName),
                    new SqlParameter("@LabelValues", labelValues),
                    new SqlParameter("@UserSessionID", userSessionId));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Setting {LabelName} of session {SessionId} failed", labelName, userSessionId);
                return false;
            }
        }

        private static bool Has(string? value, string part) => value?.Contains(part.Trim(), StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Whole-value equality ignoring case, with both sides trimmed; a null value never equals a
        /// non-null expected value.
        /// </summary>
        private static bool Same(string? value, string expected) => string.Equals(value?.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// These interface members throw NotSupportedException on every call.
        /// </summary>
        public Task<bool> ValidateAdminCredentialsAsync(string username, string password) => throw new NotSupportedException();
        public Task<bool> ValidateAdminUserCodeAsync(string userCode) => throw new NotSupportedException();
        public Task<bool> SendOTPAsync(string userCode) => throw new NotSupportedException();
        public Task<bool> ValidateOTPAsync(string userCode, string otp) => throw new NotSupportedException();
        public Task<List<DomainStepDetail>> GetAllDomainStepDetailsAsync() => throw new NotSupportedException();
        public Task<bool> UpdateDomainStepDetailAsync(DomainStepDetail detail) => throw new NotSupportedException();
        public Task<bool> DeleteDomainStepDetailAsync(int id) => throw new NotSupportedException();
        public Task<bool> DeleteDomainBySessionAsync(string sessionId) => throw new NotSupportedException();
        public Task<DomainStepDetail?> GetDomainStepDetailByIdAsync(int id) => throw new NotSupportedException();
        public Task<bool> ExportDataToExcelAsync(string filePath, List<object>? groupedData = null, IReadOnlyList<string>? dynamicLabelColumns = null) => throw new NotSupportedException();
        public Task<bool> ExportStepDetailsToExcelAsync(string filePath, List<DomainStepDetail> stepDetails) => throw new NotSupportedException();
        public Task<bool> SendBulkEmailAsync(List<string> emails, string subject, string body) => throw new NotSupportedException();
        public Task<bool> LogDomainStatusStepAsync(string affectedUserEmailId, string actionedByEmailId, string sessionId, string statusValue) => throw new NotSupportedException();
        public Task<GoogleSheetsConfig> GetGoogleSheetsConfigurationAsync() => throw new NotSupportedException();
        public Task<bool> SaveGoogleSheetsConfigurationAsync(GoogleSheetsConfig config) => throw new NotSupportedException();
        public Task<Dictionary<string, object>> GetBackgroundServiceConfigurationAsync() => throw new NotSupportedException();
        public Task<bool> SaveBackgroundServiceConfigurationAsync(Dictionary<string, object> config) => throw new NotSupportedException();
        public Task<Dictionary<string, object>> GetServiceStatusAsync() => throw new NotSupportedException();
        public Task<bool> TestGoogleSheetsConnectionAsync() => throw new NotSupportedException();
        public Task<bool> TriggerManualUploadAsync() => throw new NotSupportedException();
        public List<string> GetAvailableTimezones() => throw new NotSupportedException();
    }
}
