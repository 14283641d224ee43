/*
 * Finds an organisation's logo and brand colours by fetching its pages over HTTP and scanning the
 * markup with regular expressions, while the branding lookup itself goes to the AI recommendation
 * service. SelectPreferredLogoAsync gathers logo-like link, img and meta tags.
 * FetchColorsFromLogoAsync pulls hex colours from an SVG logo or the page, and BuildColorPalette
 * turns such a list into three colours with fixed fallbacks. Every fetch goes through
 * FetchTextAsync, which turns unusable URLs, failed statuses, timeouts and request errors into
 * null, so the public methods fall back in those cases.
 */
using System.Text.RegularExpressions;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Logo choice and colour extraction from an organisation's website and logo
    /// </summary>
    public class BrandingService
    {
        /// <summary>
        /// Matches #RGB or #RRGGBB; \b stops a match inside a longer hex run, so #1234567 yields
        /// nothing.
        /// </summary>
        internal static readonly Regex HexColor = new(@"#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{3})\b", RegexOptions.Compiled);
        /// <summary>
        /// Captures only the opening tag of link, img and meta elements, up to its first &gt;.
        /// </summary>
        private static readonly Regex Tag = new(@"<(?:link|img|meta)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only quoted values are read, and a value is cut at the first quote mark of either kind.
        /// </summary>
        private static readonly Regex Attr = new(@"\b(href|src|content|rel|property|class|alt|id)\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IAIRecommendationService _aiRecommendationService;

        public BrandingService(IHttpClientFactory httpClientFactory, IAIRecommendationService aiRecommendationService)
        {
            _httpClientFactory = httpClientFactory;
            _aiRecommendationService = aiRecommendationService;
        }

        public Task<BrandingResponse> GetBrandingAsync(string url) => _aiRecommendationService.GetBrandingAsync(url);

        /// <summary>Logo declared on the organisation's page (not webp, not logo.dev), else the API logo.</summary>
        public async Task<string?> SelectPreferredLogoAsync(string orgUrl, string? apiLogoUrl, List<string>? log)
        {
            var html = await FetchTextAsync(orgUrl);
            if (html == null || !Uri.TryCreate(orgUrl, UriKind.Absolute, out var pageUri))
            {
                log?.Add("[Preference] Organisation page not readable; keeping API logo.");
                return apiLogoUrl;
            }
            var candidates = new List<string>();
            foreach (Match tag in Tag.Matches(html))
            {
                // Keys are lower-cased so attribute names match whatever their case in the markup.
                var attrs = Attr.Matches(tag.Value).ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Value);
                // The first of href, src and content becomes the tag's URL; for meta tags this is
                // the content value, such as an og:image address.
                var target = attrs.GetValueOrDefault("href") ?? attrs.GetValueOrDefault("src") ?? attrs.GetValueOrDefault("content");
                var marker = string.Join(" ", attrs.Where(a => a.Key is "rel" or "property" or "class" or "alt" or "id").Select(a => a.Value)).ToLowerInvariant();
                // A tag counts when its rel, property, class, alt or id mentions logo, icon or
                // og:image, or when its URL contains logo; relative URLs are resolved against the
                // page address.
                if (!string.IsNullOrWhiteSpace(target) && (marker.Contains("logo") || marker.Contains("icon") || marker.Contains("og:image") || target.Contains("logo", StringComparison.OrdinalIgnoreCase))
                    && Uri.TryCreate(pageUri, target, out var abs))
                    candidates.Add(abs.ToString());
            }
            // OrderByDescending is stable, so URLs containing logo come first in page order, then
            // the rest; the first whose path (query ignored) isn't .webp and that isn't from
            // logo.dev wins. Example: [favicon.ico, a/logo.webp, b/logo.png] orders as
            // [a/logo.webp, b/logo.png, favicon.ico] and picks b/logo.png.
            var preferred = candidates.OrderByDescending(c => c.Contains("logo", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(c => !c.Split('?')[0].EndsWith(".webp", StringComparison.OrdinalIgnoreCase) && !c.Contains("logo.dev", StringComparison.OrdinalIgnoreCase));
            log?.Add(preferred == null ? "[Preference] No logo declared on the page." : $"[Preference] Page logo {preferred}");
            return preferred ?? apiLogoUrl;
        }

        /// <summary>Colours named in the logo (SVG) or, failing that, in the organisation page's styles.</summary>
        public async Task<List<string>> FetchColorsFromLogoAsync(string logoUrl, string? orgUrl, bool skipSimilarity)
        {
            // The logo is read only when it is served as SVG, so a raster logo yields no colours
            // and the page is tried instead.
            var colors = ExtractColors(await FetchTextAsync(logoUrl, svgOnly: true));
            if (colors.Count == 0 && !string.IsNullOrWhiteSpace(orgUrl))
                colors = ExtractColors(await FetchTextAsync(orgUrl));
            if (!skipSimilarity)
                colors = colors.Where((c, i) => colors.Take(i).All(p => Distance(p, c) > 40)).ToList();
            return colors;
        }

        public ColorPalette BuildColorPalette(List<string> colors)
        {
            // Case-only duplicates are merged, keeping the first spelling; a null list counts as
            // empty.
            var list = (colors ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Missing positions take fixed defaults, so a single colour #123456 gives (#123456,
            // #6c757d, #28a745).
            return new ColorPalette(list.ElementAtOrDefault(0) ?? "#007bff", list.ElementAtOrDefault(1) ?? "#6c757d", list.ElementAtOrDefault(2) ?? "#28a745");
        }

        private static List<string> ExtractColors(string? text)
        {
            if (string.IsNullOrEmpty(text)) return new List<string>();
            // Colours are normalized, then ranked by how often they occur, with ties in first-seen
            // order; pure white and black are removed after counting.
            return HexColor.Matches(text).Select(m => NormalizeHexColor(m.Value))
                .GroupBy(c => c).OrderByDescending(g => g.Count()).Select(g => g.Key)
                .Where(c => c is not "#FFFFFF" and not "#000000").ToList();
        }

        /// <summary>"#RRGGBB" in upper case, 3-digit forms expanded; "" when the value is no hex colour.</summary>
        internal static string NormalizeHexColor(string color)
        {
            // Example: " #abc " trims to abc, expands to aabbcc and returns #AABBCC, while null or
            // a 4-digit value returns an empty string.
            var hex = (color ?? string.Empty).Trim().TrimStart('#');
            if (hex.Length == 3)
                hex = string.Concat(hex.Select(ch => $"{ch}{ch}"));
            return hex.Length == 6 && hex.All(Uri.IsHexDigit) ? "#" + hex.ToUpperInvariant() : string.Empty;
        }

        private static int Distance(string a, string b)
        {
            // Expects normalized #RRGGBB input. Channel i (0 to 2) reads the two hex digits after
            // the #, and the distance is the sum of the red, green and blue differences (0 to
            // 765), so #FF0000 against #EE0000 is 17.
            int Channel(string h, int i) => Convert.ToInt32(h.Substring(1 + i * 2, 2), 16);
            return Math.Abs(Channel(a, 0) - Channel(b, 0)) + Math.Abs(Channel(a, 1) - Channel(b, 1)) + Math.Abs(Channel(a, 2) - Channel(b, 2));
        }

        private async Task<string?> FetchTextAsync(string? url, bool svgOnly = false)
        {
            // Null, relative or malformed URLs return null without sending a request.
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out var uri)) return null;
            try
            {
                var client = _httpClientFactory.CreateClient();
                // Each fetch is limited to 10 seconds; a timeout surfaces as TaskCanceledException
                // and becomes null below.
                client.Timeout = TimeSpan.FromSeconds(10);
                using var response = await client.GetAsync(uri);
                var type = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                // With svgOnly set, a successful response whose media type lacks svg, such as
                // image/png, still gives null.
                if (!response.IsSuccessStatusCode || (svgOnly && !type.Contains("svg"))) return null;
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return null;
            }
        }
    }

    public record ColorPalette(string Primary, string Secondary, string Tertiary);
}
