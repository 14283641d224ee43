// Stand-in for the OpenAI/Perplexity chat-completions API, image generation and the branding API: replies built from each request's words.
using System.Collections.Concurrent;
using System.Text.Json;
using AiStandIn;

var app = WebApplication.CreateBuilder(args).Build();
var images = new ConcurrentDictionary<string, byte[]>();

async Task<IResult> Chat(HttpRequest req)
{
    JsonElement root;
    try { root = (await JsonDocument.ParseAsync(req.Body)).RootElement; }
    catch (JsonException ex) { return Error($"Invalid JSON body: {ex.Message}"); }
    if (!root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
        return Error("'messages' is required");
    string system = "", user = "";
    foreach (var m in messages.EnumerateArray())
    {
        var role = m.TryGetProperty("role", out var r) ? r.GetString() : "user";
        var text = m.TryGetProperty("content", out var c) ? Text(c) : "";
        // Messages with any role other than system or user are dropped, so earlier assistant turns
        // never shape the reply as they would with the real chat API.
        if (role == "system") system += text + "\n"; else if (role == "user") user += text + "\n";
    }
    var reply = await Replies.For(system, user);
    var model = root.TryGetProperty("model", out var mo) ? mo.GetString() : "stand-in";
    // Token counts here are pieces split on single spaces, not the tokeniser counts that the real
    // API reports.
    int promptTokens = (system + user).Split(' ').Length, replyTokens = reply.Split(' ').Length;
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..24],
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
        usage = new { prompt_tokens = promptTokens, completion_tokens = replyTokens, total_tokens = promptTokens + replyTokens }
    });
}

static string Text(JsonElement c) => c.ValueKind == JsonValueKind.String ? c.GetString() ?? ""
    : c.ValueKind == JsonValueKind.Array ? string.Join("\n", c.EnumerateArray()
        .Select(p => p.ValueKind == JsonValueKind.String ? p.GetString() : p.TryGetProperty("text", out var t) ? t.GetString() : "")) : "";

static IResult Error(string message) =>
    Results.Json(new { error = new { message, type = "invalid_request_error" } }, statusCode: 400);

app.MapPost("/v1/chat/completions", Chat);
app.MapPost("/chat/completions", Chat);

app.MapPost("/v1/images/generations", async (HttpRequest req) =>
{
    JsonElement root;
    try { root = (await JsonDocument.ParseAsync(req.Body)).RootElement; }
    catch (JsonException ex) { return Error($"Invalid JSON body: {ex.Message}"); }
    var prompt = root.TryGetProperty("prompt", out var p) ? p.GetString() : null;
    if (string.IsNullOrWhiteSpace(prompt)) return Error("'prompt' is required");
    int n = root.TryGetProperty("n", out var nEl) && nEl.TryGetInt32(out var nv) ? Math.Clamp(nv, 1, 10) : 1;
    bool b64 = root.TryGetProperty("response_format", out var f) && f.GetString() == "b64_json";
    var data = Enumerable.Range(0, n).Select(i =>
    {
        // Each image is a 64×64 single-colour PNG whatever size the request asks for, unlike the
        // real image API, which returns a picture of the requested size.
        var png = Png.Solid(64, 64, Png.ColourFor(prompt, i));
        var id = Guid.NewGuid().ToString("N");
        images[id] = png;
        return b64 ? (object)new { b64_json = Convert.ToBase64String(png), revised_prompt = prompt }
            : new { url = $"{req.Scheme}://{req.Host}/images/{id}.png", revised_prompt = prompt };
    }).ToList();
    return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data });
});

app.MapGet("/api/v1/branding", (string? websiteUrl) => Branding.For(websiteUrl));

app.MapGet("/images/{file}", (string file) =>
    file.EndsWith(".png") && images.TryGetValue(file[..^4], out var png) ? Results.File(png, "image/png") : Results.NotFound());

app.Run();
