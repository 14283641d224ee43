using Microsoft.AspNetCore.Mvc.Testing;

namespace SubdomainPlatform.Tests;

/// <summary>
/// The program as it starts, with the services that run.sh starts on 127.0.0.1 (AI stand-in, SMTP sink).
/// </summary>
public static class AppFactory
{
    public const string ChatUrl = "http://127.0.0.1:5100/v1/chat/completions";
    public const string UnreachableUrl = "http://127.0.0.1:9/v1/chat/completions";
    public const string ErrorStatusUrl = "http://127.0.0.1:5100/no-such-endpoint";

    private static readonly WebApplicationFactory<Program> Factory = new();

    public static HttpClient Client(params (string Key, string Value)[] settings)
    {
        if (settings.Length == 0) return Factory.CreateClient();
        return Factory.WithWebHostBuilder(b =>
        {
            foreach (var (key, value) in settings) b.UseSetting(key, value);
        }).CreateClient();
    }
}

/// <summary>
/// Reads what the SMTP sink printed (run.sh writes it to the file named by SMTP_SINK_LOG).
/// </summary>
public static class MailSink
{
    private static string LogPath => Environment.GetEnvironmentVariable("SMTP_SINK_LOG")
        ?? Path.Combine(AppContext.BaseDirectory, "../../../../../.run/smtp.log");

    /// <summary>True once a line of the log equals <paramref name="line"/>, such as a mail's Subject header.</summary>
    public static async Task<bool> WaitForLineAsync(string line, int seconds = 10)
    {
        for (var i = 0; i < seconds * 5; i++)
        {
            if (File.Exists(LogPath))
            {
                using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var log = await new StreamReader(stream).ReadToEndAsync();
                if (log.Split('\n').Any(l => l.Trim() == line)) return true;
            }
            await Task.Delay(200);
        }
        return false;
    }
}
