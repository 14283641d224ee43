namespace SubdomainPlatform.Models;

/// <summary>
/// Domain exception for AI (OpenAI) provider errors (auth, timeout, rate limit).
/// </summary>
public class AIServiceException : Exception
{
    /// <summary>True for timeout/network/rate-limit; false for auth/parse errors.</summary>
    public bool IsTransient { get; }

    public AIServiceException(string message) : base(message)
    {
        // A message-only exception is never treated as transient.
        IsTransient = false;
    }

    public AIServiceException(string message, Exception innerException) : base(message, innerException)
    {
        // Cancellation, or an HttpRequestException for a failed connection, a 429 rate-limit
        // response or a wrapped timeout or cancellation, counts as transient. Any other inner
        // exception does not.
        IsTransient = innerException is OperationCanceledException
            || (innerException is HttpRequestException http &&
                (http.HttpRequestError == HttpRequestError.ConnectionError
                 || http.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                 || http.InnerException is TimeoutException || http.InnerException is OperationCanceledException));
    }

    public AIServiceException(string message, Exception innerException, bool isTransient) : base(message, innerException)
    {
        IsTransient = isTransient;
    }

    public AIServiceException(string message, bool isTransient) : base(message)
    {
        IsTransient = isTransient;
    }
}
