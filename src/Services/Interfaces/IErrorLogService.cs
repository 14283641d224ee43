namespace SubdomainPlatform.Services.Interfaces
{
    /// <summary>
    /// Records errors of background work
    /// </summary>
    public interface IErrorLogService
    {
        Task LogErrorAsync(string source, Exception exception, string? sessionId = null);
    }
}
