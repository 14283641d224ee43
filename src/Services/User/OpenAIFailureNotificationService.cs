/*
 * Builds plain-text e-mail bodies about AI calls and background-task failures and sends them to
 * admin addresses taken from configuration. Each notifier formats its fields into a string, then
 * passes subject, body and recipients to AdminMail. AdminMail merges the configured admin list
 * with extra addresses and sends over SMTP. An empty recipient list only logs a warning, and
 * errors while building or sending the message are caught and logged, so a failed notification
 * doesn't fault the returned task.
 */
using System.Net.Mail;
using System.Text;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Services.User;

/// <summary>
/// Mails the admin list (setting Notifications:AdminEmails) what an AI call returned or why it failed,
/// over the SMTP server named in the Smtp settings.
/// </summary>
public class OpenAIFailureNotificationService : IOpenAIFailureNotificationService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<OpenAIFailureNotificationService> _logger;

    public OpenAIFailureNotificationService(IConfiguration configuration, ILogger<OpenAIFailureNotificationService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public Task NotifyOpenAIResultAsync(OpenAINotificationPayload payload)
    {
        var body = new StringBuilder();
        body.AppendLine($"Context: {payload.Context}");
        body.AppendLine($"Status: {payload.Status}");
        body.AppendLine($"Request: {payload.RequestId}");
        body.AppendLine($"Summary: {payload.Summary}");
        body.AppendLine($"User: {payload.UserName} <{payload.UserEmail}> {payload.UserPhone}");
        body.AppendLine($"Organization: {payload.OrganizationName} {payload.OrganizationUrl}");
        body.AppendLine($"Domain: {payload.DomainName}");
        if (payload.MainContentGenerationTimeMs.HasValue)
            body.AppendLine($"Generation time: {payload.MainContentGenerationTimeMs} ms");
        // Both timing dictionaries are listed as one sequence; a null one counts as empty, and a
        // key present in both is printed twice.
        foreach (var timing in (payload.AIStepTimingsMs ?? new()).Concat(payload.CourseGenerationTimesMs ?? new()))
            body.AppendLine($"Timing {timing.Key}: {timing.Value} ms");
        foreach (var section in payload.GeneratedData ?? new())
            body.AppendLine($"{section.Key}:{Environment.NewLine}  {string.Join(Environment.NewLine + "  ", section.Value)}");
        foreach (var item in payload.SuccessItems ?? new())
            body.AppendLine($"OK: {item}");
        foreach (var item in payload.FailureItems ?? new())
            body.AppendLine($"FAILED: {item.Item} - {item.Reason}");
        AppendFailureDetails(body, payload.HttpStatusCode, payload.ExceptionMessage, payload.StackTrace, payload.AdditionalInfo);
        if (!string.IsNullOrEmpty(payload.RawAIResponse))
            body.AppendLine($"Raw response: {payload.RawAIResponse}");
        // The payload's SupportEmail joins the admin list; a null or blank one is dropped by
        // AdminMail.Recipients.
        return SendAsync($"AI {payload.Status}: {payload.Context}", body.ToString(), AdminEmails(payload.SupportEmail));
    }

    public Task NotifyOpenAIFailureAsync(string context, string errorMessage, Exception? ex = null, string? additionalInfo = null, string? httpStatusCode = null)
    {
        var body = new StringBuilder();
        body.AppendLine($"Context: {context}");
        body.AppendLine($"Error: {errorMessage}");
        // Only the exception's message and stack trace are mailed; a null exception leaves both
        // lines out.
        AppendFailureDetails(body, httpStatusCode, ex?.Message, ex?.StackTrace, additionalInfo);
        return SendAsync($"AI failure: {context}", body.ToString(), AdminEmails());
    }

    public Task NotifyOpenAISuccessAsync(string context, string summary, string? additionalInfo = null)
    {
        // This body is built with \n directly and prints "Additional info:" even when the value is
        // null.
        return SendAsync($"AI success: {context}", $"Context: {context}\nSummary: {summary}\nAdditional info: {additionalInfo}", AdminEmails());
    }

    public Task SendBackgroundTaskFailureNotificationAsync(string taskType, string errorMessage, string? email, string? organizationName)
    {
        // The platform support address and the user's address are added to the admins; either one
        // is dropped when null or blank, and case-insensitive duplicates are merged.
        var recipients = AdminEmails(_configuration["Notifications:PlatformSupportEmail"], email);
        var body = $"Task: {taskType}\nOrganization: {organizationName}\nUser: {email}\nError: {errorMessage}";
        return SendAsync($"Background task failed: {taskType}", body, recipients);
    }

    /// <summary>
    /// Empty values produce no line, so callers can pass null for whatever they lack; the order is
    /// status, exception, additional info, stack trace.
    /// </summary>
    private static void AppendFailureDetails(StringBuilder body, string? httpStatusCode, string? exceptionMessage, string? stackTrace, string? additionalInfo)
    {
        if (!string.IsNullOrEmpty(httpStatusCode)) body.AppendLine($"HTTP status: {httpStatusCode}");
        if (!string.IsNullOrEmpty(exceptionMessage)) body.AppendLine($"Exception: {exceptionMessage}");
        if (!string.IsNullOrEmpty(additionalInfo)) body.AppendLine($"Additional info: {additionalInfo}");
        if (!string.IsNullOrEmpty(stackTrace)) body.AppendLine($"Stack trace: {stackTrace}");
    }

    private List<string> AdminEmails(params string?[] extra) => AdminMail.Recipients(_configuration, extra);

    private Task SendAsync(string subject, string body, List<string> recipients) => AdminMail.SendAsync(_configuration, _logger, subject, body, recipients);
}

/// <summary>
/// Plain-text mail to the admin list (setting Notifications:AdminEmails) over the SMTP server in the Smtp settings.
/// </summary>
public static class AdminMail
{
    public static List<string> Recipients(IConfiguration configuration, params string?[] extra)
    {
        // A missing section binds to null and is treated as an empty admin list.
        var admins = configuration.GetSection("Notifications:AdminEmails").Get<List<string>>() ?? new List<string>();
        // Example: admins [a@x, b@x] plus extras [null, A@X, c@x] give [a@x, b@x, c@x], with
        // blanks dropped and case-insensitive duplicates merged, keeping the first spelling.
        return admins.Concat(extra).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static async Task SendAsync(IConfiguration configuration, ILogger logger, string subject, string body, List<string> recipients)
    {
        // With no recipients, no SMTP connection is opened and only a warning is logged.
        if (recipients.Count == 0)
        {
            logger.LogWarning("No recipients for notification {Subject}", subject);
            return;
        }
        try
        {
            // A missing Smtp:From value makes the MailAddress constructor throw, and the catch
            // below logs that error.
            using var message = new MailMessage { From = new MailAddress(configuration["Smtp:From"]!), Subject = subject, Body = body };
            recipients.ForEach(message.To.Add);
            // The port is 25 when Smtp:Port is not set.
            using var client = new SmtpClient(configuration["Smtp:Host"], configuration.GetValue("Smtp:Port", 25));
            await client.SendMailAsync(message);
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so the awaiting caller sees a completed send.
            logger.LogError(ex, "Sending notification {Subject} failed", subject);
        }
    }
}
