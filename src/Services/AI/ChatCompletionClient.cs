/*
 * Talks to a chat-completions endpoint over HTTP. A base class holds the API key and a logger,
 * sends one system and one user message, and returns the text of the first choice. The endpoint
 * address is a single static string shared by every client and by the static SendAsync, so it must
 * be set before any call. Subclasses pick the model and how their HttpClient is made. The workflow
 * context at the end only bundles what a background recommendation job needs.
 */
using SubdomainPlatform.Services.Interfaces;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SubdomainPlatform.Models.User;

namespace SubdomainPlatform.Services
{
    /// <summary>
    /// Chat-completions call shared by the AI clients; the address is the OpenAI:ChatCompletionsUrl setting (set at start-up)
    /// </summary>
    public abstract class ChatCompletionClient
    {
        /// <summary>
        /// Static and settable, so its value applies to the whole process: changing it redirects
        /// every client at once.
        /// </summary>
        public static string ChatCompletionsUrl { get; set; } = string.Empty;

        private readonly string _apiKey;
        protected readonly ILogger _logger;

        protected ChatCompletionClient(ILoggerFactory loggerFactory, string apiKey)
        {
            _apiKey = apiKey;
            // GetType() names the log category after the concrete subclass rather than after this
            // base class.
            _logger = loggerFactory.CreateLogger(GetType());
        }

        /// <summary>
        /// A new client for each call with a 120-second timeout; CompleteAsync disposes it when the
        /// call ends.
        /// </summary>
        protected virtual HttpClient CreateClient() => new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        protected async Task<string> CompleteAsync(string model, string systemPrompt, string userPrompt)
        {
            using var client = CreateClient();
            // A missing choice or content becomes an empty string, and whitespace around the text
            // is trimmed. HTTP errors propagate as the exception SendAsync throws.
            return (await SendAsync(client, _apiKey, model, systemPrompt, userPrompt, "Chat completion failed"))?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Posts one system and one user message; returns the first choice's content (null when absent) and throws
        /// an HttpRequestException starting with <paramref name="failure"/> on an error status.
        /// </summary>
        public static async Task<string?> SendAsync(HttpClient client, string apiKey, string model, string systemPrompt, string userPrompt, string failure)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ChatCompletionsUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            // The anonymous type serialises with its property names as written, for example
            // {"model":...,"messages":[{"role":"system","content":...},{"role":"user","content":...}]}.
            var body = new { model, messages = new[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userPrompt } } };
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await client.SendAsync(request);
            // The body is read before the status check so the error can include it, for example
            // "Chat completion failed (429): {...}".
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{failure} ({(int)response.StatusCode}): {text}");
            // Deserialises with default, case-sensitive options, so the mapping depends on the
            // JSON names declared on OpenAIResponse.
            return JsonSerializer.Deserialize<OpenAIResponse>(text)?.Choices?.FirstOrDefault()?.Message?.Content;
        }
    }

    /// <summary>
    /// OpenAI chat client for recommendation prompts
    /// </summary>
    public class OpenAIService : ChatCompletionClient
    {
        private readonly IDomainService _domainService;

        public OpenAIService(IDomainService domainService, ILoggerFactory loggerFactory, string apiKey) : base(loggerFactory, apiKey)
        {
            _domainService = domainService;
        }

        public async Task<string> GetProductRecommendationAsync(string designCode, string prompt, string? logOrSessionKey = null)
        {
            _logger.LogInformation("[OpenAIService] {DesignCode} request {Key}", designCode, logOrSessionKey);
            // The design code appears only in the system prompt. The caller's prompt goes in
            // unchanged as the user message, and the log key is used only for logging.
            return await CompleteAsync("gpt-4o", $"You are an assistant producing {designCode} for a learning platform.", prompt);
        }
    }

    /// <summary>
    /// Hack Club chat client (same chat-completions protocol, clients from the factory)
    /// </summary>
    public class HackclubService : ChatCompletionClient
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public HackclubService(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory, string apiKey) : base(loggerFactory, apiKey)
        {
            _httpClientFactory = httpClientFactory;
        }

        protected override HttpClient CreateClient()
        {
            // The factory pools the underlying handlers, so the dispose in CompleteAsync releases
            // only this client object.
            var client = _httpClientFactory.CreateClient();
            // Timeout can only be changed before the client sends its first request, which is why
            // it is set right after creation.
            client.Timeout = TimeSpan.FromSeconds(120);
            return client;
        }

        /// <summary>
        /// Passes both prompts unchanged with a fixed model; the reply is trimmed and is empty when
        /// there is no content.
        /// </summary>
        public Task<string> GetChatCompletionAsync(string systemPrompt, string userPrompt) => CompleteAsync("gpt-4o-mini", systemPrompt, userPrompt);
    }

    /// <summary>
    /// Inputs of the staged background recommendation workflow
    /// </summary>
    public class RecommendationGenerationWorkflowContext
    {
        public string SessionId { get; set; } = string.Empty;
        public string JobToken { get; set; } = string.Empty;
        public string OpenAIApiKey { get; set; } = string.Empty;
        public DynamicStepModel[] InitialFormData { get; set; } = Array.Empty<DynamicStepModel>();
        public List<string>? PreSelectedContentNames { get; set; }
        /// <summary>
        /// These service members are non-nullable but start as null! placeholders, so whoever
        /// builds the context must set each one before the workflow reads it.
        /// </summary>
        public HackclubService HackclubService { get; set; } = null!;
        public OpenAIService OpenAIService { get; set; } = null!;
        public IUserService UserService { get; set; } = null!;
        public IDomainService DomainService { get; set; } = null!;
        public IErrorLogService ErrorLogService { get; set; } = null!;
        public ILogger? Logger { get; set; }
    }
}
