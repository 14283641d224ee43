/*
 * Generates course thumbnails and website banners by posting a prompt to the configured image
 * endpoint. It downloads the returned image, saves it as a PNG under wwwroot/uploads/<folder> and
 * returns the site-relative path. The multi-image methods call GenerateAsync one after another
 * with a variation suffix on the prompt, so N images take N sequential round trips. The first
 * failure ends the whole set, and files already saved stay on disk.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Generates images through the image-generation endpoint (setting ImageGeneration:Url) and stores them under wwwroot/uploads
    /// </summary>
    public class ReplicateImageService : IReplicateImageService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;
        private readonly IWebHostEnvironment _env;

        public ReplicateImageService(IHttpClientFactory httpClientFactory, IConfiguration configuration, IWebHostEnvironment env)
        {
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _env = env;
        }

        public Task<string> GenerateThumbnailAsync(string topic, string name, string description) =>
            GenerateAsync(BuildThumbnailPrompt(topic, name, description), "thumbnails", "512x512");

        /// <summary>
        /// Banners are requested at 1792x1024 and thumbnails at 512x512; the size string is sent to
        /// the endpoint unchanged.
        /// </summary>
        public Task<string> GenerateBannerImageAsync(string prompt) => GenerateAsync(prompt, "banners", "1792x1024");

        public Task<List<string>> GenerateTwoThumbnailsAsync(string topic, string name, string description) => ThumbnailsAsync(topic, name, description, 2);

        public Task<List<string>> GenerateFiveThumbnailsAsync(string topic, string name, string description) => ThumbnailsAsync(topic, name, description, 5);

        public Task<List<string>> GenerateEightThumbnailsAsync(string topic, string name, string description) => ThumbnailsAsync(topic, name, description, 8);

        public async Task<List<string>> GenerateTwoBannersAsync(string prompt)
        {
            var first = await GenerateBannerImageAsync(prompt + "\nVariation 1");
            var second = await GenerateBannerImageAsync(prompt + "\nVariation 2");
            return new List<string> { first, second };
        }

        public string BuildThumbnailPrompt(string topic, string name, string description) =>
            $"Course thumbnail illustration. Topic: {topic}. Title: {name}. {description}. Clean modern style, no text.";

        public string BuildBannerPrompt(string organizationContext, string? organizationName = null, string? industry = null, string? variationNote = null)
        {
            var parts = new[] { "Website banner", organizationName, industry, organizationContext, variationNote };
            // Blank parts are skipped, so BuildBannerPrompt("tech school", "Org") gives "Website
            // banner. Org. tech school".
            return string.Join(". ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        private async Task<List<string>> ThumbnailsAsync(string topic, string name, string description, int count)
        {
            var urls = new List<string>();
            for (var i = 1; i <= count; i++)
                urls.Add(await GenerateAsync(BuildThumbnailPrompt(topic, name, description) + $" Variation {i}.", "thumbnails", "512x512"));
            return urls;
        }

        private async Task<string> GenerateAsync(string prompt, string folder, string size)
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(60);
            using var response = await client.PostAsJsonAsync(_configuration["ImageGeneration:Url"], new { prompt, n = 1, size });
            // 402 and 429 become an exception with the message REPLICATE_LOW_CREDITS. They are
            // checked before EnsureSuccessStatusCode, so callers can tell credit or rate problems
            // from other HTTP errors.
            if (response.StatusCode is HttpStatusCode.PaymentRequired or HttpStatusCode.TooManyRequests)
                throw new Exception("REPLICATE_LOW_CREDITS");
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Expects a body shaped like {"data":[{"url":...}]}; a missing property makes
            // GetProperty throw KeyNotFoundException.
            var imageUrl = json.RootElement.GetProperty("data")[0].GetProperty("url").GetString()
                           ?? throw new InvalidOperationException("Image response without url");
            // The download uses the same client and 60-second timeout, and the bytes are saved
            // with a .png name whatever their format.
            var bytes = await client.GetByteArrayAsync(imageUrl);
            // When WebRootPath is null, the content root's wwwroot folder is used.
            var dir = Path.Combine(_env.WebRootPath ?? Path.Combine(_env.ContentRootPath, "wwwroot"), "uploads", folder);
            Directory.CreateDirectory(dir);
            // A GUID name in N format (32 hex digits) keeps concurrent generations from writing to
            // the same file.
            var fileName = $"{Guid.NewGuid():N}.png";
            await File.WriteAllBytesAsync(Path.Combine(dir, fileName), bytes);
            return $"/uploads/{folder}/{fileName}";
        }
    }
}
