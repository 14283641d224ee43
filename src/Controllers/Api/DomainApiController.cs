/*
 * Serves JSON data about per-session domain setup steps and takes reports of provisioning
 * failures. The list endpoint fetches step rows from the admin service and groups them into one
 * summary per session. It then applies date, status and domain filters to those summaries and
 * returns one page of them with paging metadata. The single-session endpoint returns that
 * session's raw rows ordered by Sequence. The failure endpoint logs the report, sends an alert
 * through the notification service and, when a session id is given, writes a "Failed" label value
 * through the admin service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Controllers.Base;

namespace SubdomainPlatform.Controllers.Api
{
    [ApiController]
    [Route("api/[controller]")]
    public class DomainApiController : BaseController
    {
        /// <summary>
        /// Used both to read filtered step rows and to write a step label value when a failure is
        /// reported.
        /// </summary>
        private readonly IAdminService _adminService;
        /// <summary>
        /// Used only by ReportProvisioningFailure to send the alert.
        /// </summary>
        private readonly IDomainProvisioningFailureNotificationService _provisioningFailureNotification;

        public DomainApiController(
            AppDbContext context,
            ILogger<DomainApiController> logger,
            IUserService userService,
            IFormService formService,
            IAdminService adminService,
            IDomainProvisioningFailureNotificationService provisioningFailureNotification)
            : base(logger, userService, formService)
        {
            _adminService = adminService;
            _provisioningFailureNotification = provisioningFailureNotification;
        }

        /// <summary>
        /// AJAX endpoint for domain step details with pagination
        /// </summary>
        [HttpGet("domain-step-details")]
        public async Task<IActionResult> GetDomainStepDetails(
            [FromQuery] string email = "",
            [FromQuery] string status = "",
            [FromQuery] string sessionId = "",
            [FromQuery] string domainUrl = "",
            [FromQuery] string createdDateFrom = "",
            [FromQuery] string createdDateTo = "",
            [FromQuery] string modifiedDateFrom = "",
            [FromQuery] string modifiedDateTo = "",
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            return await HandleExceptionAsync(async () =>
            {
                try
                {
                    // Only email, status, sessionId and domainUrl reach the service. The date
                    // filters are applied after grouping, and status and domainUrl are applied
                    // again to the derived group values.
                    var filteredStepDetails = await _adminService.GetFilteredDomainStepDetailsAsync(
                        email, status, sessionId, domainUrl);

                    // Rows with neither email field are dropped, as are groups whose key is null.
                    // SessionId prefers UserSessionID over SessionId, Email prefers UserEmailID,
                    // and UserFormEmail prefers Email, so the two email fields can differ. Status
                    // looks only at the first non-empty DomainUrl: rows with "" then "-" give "-"
                    // and so "In Progress". CreatedDate is the earliest create time, and
                    // ModifiedDate is the latest update time, falling back to the create time.
                    var groupedData = filteredStepDetails
                        .Where(x => !string.IsNullOrEmpty(x.UserEmailID) || !string.IsNullOrEmpty(x.Email)) 
                        .GroupBy(x => x.GetSessionGroupKey()) 
                        .Where(g => g.Key != null) 
                        .Select(g => new
                        {
                            SessionId = g.FirstOrDefault(x => !string.IsNullOrEmpty(x.UserSessionID))?.UserSessionID ??
                                       g.FirstOrDefault(x => !string.IsNullOrEmpty(x.SessionId))?.SessionId ?? "",
                            Email = g.FirstOrDefault(x => !string.IsNullOrEmpty(x.UserEmailID))?.UserEmailID ??
                                   g.FirstOrDefault(x => !string.IsNullOrEmpty(x.Email))?.Email ?? "",
                            UserFormEmail = g.FirstOrDefault(x => !string.IsNullOrEmpty(x.Email))?.Email ??
                                           g.FirstOrDefault(x => !string.IsNullOrEmpty(x.UserEmailID))?.UserEmailID ?? "",
                            DomainUrl = g.FirstOrDefault(x => !string.IsNullOrEmpty(x.DomainUrl))?.DomainUrl ?? "-",
                            CreatedDate = g.Min(x => x.CreateDateTime),
                            ModifiedDate = g.Max(x => x.UpdatedDateTime ?? x.CreateDateTime),
                            Status = !string.IsNullOrEmpty(g.FirstOrDefault(x => !string.IsNullOrEmpty(x.DomainUrl))?.DomainUrl) &&
                                     g.FirstOrDefault(x => !string.IsNullOrEmpty(x.DomainUrl))?.DomainUrl != "-" 
                                     ? "Completed" : "In Progress",
                            TotalSteps = g.Count(),
                            Steps = g.Select(s => new
                            {
                                s.StepName,
                                s.LabelName,
                                s.LabelValues,
                                s.CreateDateTime,
                                s.UpdatedDateTime,
                                s.Sequence
                            }).OrderBy(s => s.Sequence).ToList()
                        })
                        .AsQueryable();

                    // Each date filter compares calendar dates only, so a To value that carries a
                    // time of day still includes that whole day. A string that does not parse as a
                    // date is ignored rather than rejected.
                    if (!string.IsNullOrWhiteSpace(createdDateFrom) && DateTime.TryParse(createdDateFrom, out var createdFrom))
                    {
                        groupedData = groupedData.Where(x => x.CreatedDate.Date >= createdFrom.Date);
                    }
                    if (!string.IsNullOrWhiteSpace(createdDateTo) && DateTime.TryParse(createdDateTo, out var createdTo))
                    {
                        groupedData = groupedData.Where(x => x.CreatedDate.Date <= createdTo.Date);
                    }
                    if (!string.IsNullOrWhiteSpace(modifiedDateFrom) && DateTime.TryParse(modifiedDateFrom, out var modifiedFrom))
                    {
                        groupedData = groupedData.Where(x => x.ModifiedDate.Date >= modifiedFrom.Date);
                    }
                    if (!string.IsNullOrWhiteSpace(modifiedDateTo) && DateTime.TryParse(modifiedDateTo, out var modifiedTo))
                    {
                        groupedData = groupedData.Where(x => x.ModifiedDate.Date <= modifiedTo.Date);
                    }
                    // This is a case-insensitive substring match against the derived "Completed"
                    // or "In Progress", so "progress" matches "In Progress" and "pl" matches
                    // "Completed".
                    if (!string.IsNullOrWhiteSpace(status))
                    {
                        groupedData = groupedData.Where(x => x.Status.Contains(status, StringComparison.OrdinalIgnoreCase));
                    }
                    if (!string.IsNullOrWhiteSpace(domainUrl))
                    {
                        // Sessions without a domain were given "-" above, so the filter "-"
                        // matches them.
                        groupedData = groupedData.Where(x => x.DomainUrl.Contains(domainUrl, StringComparison.OrdinalIgnoreCase));
                    }

                    // The count is taken after all filters and before paging, so it drives the
                    // page totals below.
                    var totalCount = groupedData.Count();
                    // Pages are 1-based with the newest sessions first; for example, page 3 with
                    // pageSize 50 skips 100 summaries.
                    var pagedGroupedData = groupedData
                        .OrderByDescending(x => x.CreatedDate)
                        .Skip((page - 1) * pageSize)
                        .Take(pageSize)
                        .ToList();

                    // For example, 101 results at pageSize 50 give 2.02, which rounds up to 3
                    // pages, so hasNextPage is true on page 2 and false on page 3. With 0 results,
                    // totalPages is 0 and both flags are false.
                    var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);
                    var response = new
                    {
                        success = true,
                        data = pagedGroupedData,
                        pagination = new
                        {
                            currentPage = page,
                            pageSize = pageSize,
                            totalCount = totalCount,
                            totalPages = totalPages,
                            hasNextPage = page < totalPages,
                            hasPreviousPage = page > 1
                        },
                        filters = new
                        {
                            email = email,
                            status = status,
                            sessionId = sessionId,
                            domainUrl = domainUrl,
                            createdDateFrom = createdDateFrom,
                            createdDateTo = createdDateTo,
                            modifiedDateFrom = modifiedDateFrom,
                            modifiedDateTo = modifiedDateTo
                        }
                    };

                    return Json(response);
                }
                catch (Exception ex)
                {
                    // The full exception goes only to the log; the client receives the generic
                    // message.
                    _logger.LogError(ex, "Error retrieving domain step details");
                    return ApiInternalError("An internal server error occurred.");
                }
            }, "GetDomainStepDetails");
        }

        /// <summary>
        /// AJAX endpoint for domain step details by session ID
        /// </summary>
        [HttpGet("domain-step-details/{sessionId}")]
        public async Task<IActionResult> GetDomainStepDetailsBySessionId(string sessionId)
        {
            return await HandleExceptionAsync(async () =>
            {
                // A whitespace-only session id is rejected before any lookup.
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return ApiValidationError("Session ID is required");
                }

                try
                {
                    // Get filtered domain step details using the service
                    var filteredStepDetails = await _adminService.GetFilteredDomainStepDetailsAsync(
                        "", "", sessionId, "");

                    // Unlike the list endpoint, these rows are not grouped; each row is returned
                    // with its own domain, email and session fields.
                    var response = new
                    {
                        success = true,
                        sessionId = sessionId,
                        data = filteredStepDetails.Select(d => new
                        {
                            d.StepName,
                            d.LabelName,
                            d.LabelValues,
                            d.CreateDateTime,
                            d.UpdatedDateTime,
                            d.Sequence,
                            d.DomainUrl,
                            d.UserEmailID,
                            d.UserSessionID
                        }).OrderBy(d => d.Sequence).ToList()
                    };

                    return Json(response);
                }
                catch (Exception ex)
                {
                    // The session id is logged as a structured property so failures can be traced
                    // to a session.
                    _logger.LogError(ex, "Error retrieving domain step details for session {SessionId}", sessionId);
                    return ApiInternalError("An internal server error occurred.");
                }
            }, "GetDomainStepDetailsBySessionId");
        }

        /// <summary>
        /// Sends an alert email about domain provisioning failure.
        /// </summary>
        [HttpPost("report-provisioning-failure")]
        public async Task<IActionResult> ReportProvisioningFailure([FromBody] ReportProvisioningFailureRequest request)
        {
            // This action is not wrapped in HandleExceptionAsync, so an exception from the alert
            // or the update propagates out of it.
            if (request == null)
            {
                return ApiValidationError("Request body is required.");
            }
            // Null fields become empty strings.
            var domain = request.Domain?.Trim() ?? "";
            var userEmail = request.UserEmail?.Trim() ?? "";
            var sessionId = request.SessionId?.Trim() ?? "";
            // The default applies only to a null message; a message of spaces trims to "".
            var errorMessage = request.ErrorMessage?.Trim() ?? "(no message)";

            // The report is logged before the alert is sent, so it is recorded even if sending
            // throws.
            _logger.LogError(
                "Domain provisioning failure reported: Domain={Domain}, User={UserEmail}, SessionId={SessionId}, Error={Error}",
                domain, userEmail, sessionId, errorMessage);
            // The alert is sent even when every field is empty.
            await _provisioningFailureNotification.SendFailureAlertAsync(domain, userEmail, sessionId, errorMessage);

            // Update domain step progress to show Failed status on the dashboard
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                // This runs after the alert, so the alert has already gone out if this update
                // throws. The grouped Status in GetDomainStepDetails is derived only from
                // DomainUrl, so this label value does not change it.
                await _adminService.SetDomainStepLabelValuesAsync(
                    sessionId,
                    userEmail,
                    "Domain Configuration Progress",
                    "Configuring AWS Hosting",
                    3,
                    "Failed");
            }

            // Reaching this line means both the alert and any update completed without throwing.
            return Json(new { success = true, message = "Failure alert sent." });
        }
    }
}
