// Stand-in for the branding API (GET ?websiteUrl=): logo and colours read from the organisation's page, served on 127.0.0.1 only.
using System.Text.RegularExpressions;

namespace AiStandIn;

static class Branding
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    static string? Attr(string tag, string name) => Regex.Match(tag, $@"\b{name}\s*=\s*[""']([^""']*)[""']", I) is { Success: true } m ? m.Groups[1].Value : null;

    public static async Task<IResult> For(string? websiteUrl)
    {
        if (!Uri.TryCreate(websiteUrl, UriKind.Absolute, out var page) || !page.IsLoopback)
            return Results.Json(new { error = "websiteUrl must be an absolute 127.0.0.1 address" }, statusCode: 400);
        string html;
        try { html = await Http.GetStringAsync(page); }
        catch (Exception ex) { return Results.Json(new { error = $"page not readable: {ex.Message}" }, statusCode: 502); }
        var tags = Regex.Matches(html, @"<(img|link)\b[^>]*>", I).Select(m => m.Value).ToList();
        var logo = tags.Where(t => t.StartsWith("<img", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(t, "logo", I)).Select(t => Attr(t, "src"))
            .Concat(tags.Where(t => Regex.IsMatch(Attr(t, "rel") ?? "", @"\bicon\b", I)).Select(t => Attr(t, "href")))
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        var css = string.Join("\n", Regex.Matches(html, @"<style[^>]*>(.*?)</style>|\bstyle\s*=\s*""([^""]*)""", I | RegexOptions.Singleline)
            .Select(m => m.Groups[1].Value + m.Groups[2].Value));
        foreach (var href in tags.Where(t => Has(Attr(t, "rel"), "stylesheet")).Select(t => Attr(t, "href")))
            if (Uri.TryCreate(page, href, out var sheet) && sheet.IsLoopback)
                try { css += "\n" + await Http.GetStringAsync(sheet); } catch (Exception) { }
        var colours = Regex.Matches(css, @"#([0-9a-fA-F]{6}|[0-9a-fA-F]{3})\b").Select(m => Hex(m.Groups[1].Value))
            .Where(c => { var v = new[] { c[1..3], c[3..5], c[5..] }.Select(x => Convert.ToInt32(x, 16)).ToArray(); return v.Max() - v.Min() > 24; })
            .GroupBy(c => c).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
        return Results.Json(new
        {
            LogoUrl = logo == null ? null : new Uri(page, logo).ToString(),
            PrimaryColor = colours.ElementAtOrDefault(0), SecondaryColor = colours.ElementAtOrDefault(1), TertiaryColor = colours.ElementAtOrDefault(2),
            FontFamily = Regex.Match(css, @"font-family\s*:\s*([^;}""]+)", I).Groups[1].Value.Trim() is { Length: > 0 } f ? f : null,
            CustomCSS = css.Trim()
        }, new System.Text.Json.JsonSerializerOptions());
    }

    static bool Has(string? text, string word) => (text ?? "").Contains(word, StringComparison.OrdinalIgnoreCase);
    static string Hex(string h) => "#" + (h.Length == 3 ? string.Concat(h.Select(c => $"{c}{c}")) : h).ToLowerInvariant();
}
