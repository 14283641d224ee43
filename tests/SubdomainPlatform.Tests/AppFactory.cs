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
/// Test classes that start the program with another chat address. The MOOC job reads that address from a static
/// that each start sets, so these classes run alone, after the others, and no running job is sent elsewhere.
/// </summary>
[CollectionDefinition(nameof(OtherChatAddress), DisableParallelization = true)]
public class OtherChatAddress { }

/// <summary>
/// Reads what the SMTP sink printed (run.sh writes it to the file named by SMTP_SINK_LOG).
/// </summary>
public static class MailSink
{
    private static string LogPath => Environment.GetEnvironmentVariable("SMTP_SINK_LOG")
        ?? Path.Combine(AppContext.BaseDirectory, "../../../../../.run/smtp.log");

    private static string ReadLog()
    {
        if (!File.Exists(LogPath)) return "";
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>True once a line of the log equals <paramref name="line"/>, such as a mail's Subject header.</summary>
    public static async Task<bool> WaitForLineAsync(string line, int seconds = 10)
    {
        for (var i = 0; i < seconds * 5; i++)
        {
            if (ReadLog().Split('\n').Any(l => l.Trim() == line)) return true;
            await Task.Delay(200);
        }
        return false;
    }

    /// <summary>Body of the last message whose To header names <paramref name="recipient"/> (quoted-printable soft line breaks joined), or null.</summary>
    public static string? LastMessageTo(string recipient) => ReadLog().Split("---------- MESSAGE FOLLOWS ----------")
        .LastOrDefault(m => m.Split('\n').Any(l => l.StartsWith("To: ") && l.Contains(recipient, StringComparison.OrdinalIgnoreCase)))
        ?.Split("\n\n", 2).Last().Replace("=\n", "");

    /// <summary>Text of the last message containing <paramref name="marker"/>, waiting up to ten seconds; "" when none comes.</summary>
    public static async Task<string> WaitForMessageAsync(string marker)
    {
        for (var i = 0; i < 50; i++, await Task.Delay(200))
        {
            var mail = ReadLog().Replace("=\n", "").Split("---------- MESSAGE FOLLOWS").LastOrDefault(m => m.Contains(marker));
            if (mail != null) return mail;
        }
        return "";
    }
}
