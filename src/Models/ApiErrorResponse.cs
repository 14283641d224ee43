namespace SubdomainPlatform.Models;

/// <summary>
/// Standardized API error response for consistent client handling.
/// </summary>
public class ApiErrorResponse
{
    /// <summary>
    /// Read-only and always false, so every error body carries Success = false.
    /// </summary>
    public bool Success => false;
    public ApiErrorDetail Error { get; set; } = null!;
}

/// <summary>
/// Error detail with code, message, and traceId for support.
/// </summary>
public class ApiErrorDetail
{
    public string Code { get; set; } = null!;
    public string Message { get; set; } = null!;
    public string TraceId { get; set; } = null!;
}

/// <summary>
/// Helper to create standardized error responses.
/// </summary>
public static class ApiError
{
    public static ApiErrorResponse Create(string code, string message, string? traceId = null)
    {
        return new ApiErrorResponse
        {
            Error = new ApiErrorDetail
            {
                Code = code,
                Message = message ?? "An error occurred.",
                TraceId = traceId ?? ""
            }
        };
    }
}
