// Stand-in for the OpenAI/Perplexity chat API and image generation: recognises each caller by its prompt words and answers in the shape it parses.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AiStandIn;

static class Replies
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    static readonly string[] Suffixes = { "Academy", "Hub", "Learn", "Campus", "Institute", "Path", "Forge", "Quest", "Sphere", "Works",
        "Labs", "Connect", "Edge", "Spark", "Circle", "Studio", "Bridge", "Nest", "Pulse", "Vault", "Compass", "Summit", "Launch", "Grow", "Mind" };
    static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
        { "training", "traning", "and", "the", "for", "with", "other", "others", "not", "specified", "none", "selected", "notification" };
    static readonly (string Aspect, string Category)[] Aspects = { ("Fundamentals", "Foundations"), ("Data Analysis", "Data & Analytics"),
        ("Leadership", "Management"), ("Compliance and Risk", "Governance"), ("Customer Experience", "Customer Skills"),
        ("Digital Transformation", "Technology"), ("Project Management", "Management"), ("Communication Skills", "Soft Skills") };

    /// <summary>
    /// Instead of running a model, this chooses a canned reply by matching fixed phrases in the
    /// prompts, checked in the order below. A prompt that matches none of them gets "Short answer
    /// on:" followed by its first 16 words.
    /// </summary>
    public static async Task<string> For(string system, string user)
    {
        var all = system + "\n" + user;
        if (Has(system, "training content naming")) return Content(system, user);
        if (Has(all, "ProductName") && Has(all, "PRIMARY RULE")) return Product(system, user);
        if (Has(all, "communication medium")) return Medium(system, user);
        if (Has(all, "brand colors") || Has(all, "hex color")) return await Colours(user);
        if (Has(system, "MOOC") && Has(all, "CourseName")) return Mooc(system, user);
        if (Has(all, "platform names")) return PlatformNames(system, user);
        if (Has(user, "recommend the best learning management system")) return ProductLine(system, user);
        var words = Regex.Matches(user, @"\S+").Select(m => m.Value).Take(16);
        return $"Short answer on: {string.Join(" ", words)}";
    }

    static bool Has(string text, string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);
    static string Json(object o) => JsonSerializer.Serialize(o, JsonOut);

    /// <summary>Value after "Label:" at a line start; null when empty or "Not specified".</summary>
    static string? Field(string text, string label)
    {
        var v = Regex.Match(text, @"^[ \t]*" + Regex.Escape(label) + @":[ \t]*(.*?)[ \t]*\r?$", RegexOptions.Multiline).Groups[1].Value.Replace("~", "").Trim();
        return v.Length == 0 || Regex.IsMatch(v, "^(not specified|none selected)$", I) ? null : v;
    }

    static List<string> Words(string? text) => Regex.Matches(text ?? "", @"[A-Za-z][A-Za-z0-9&]*").Select(m => m.Value)
        .Where(w => w.Length >= 3 && !Stop.Contains(w)).Select(w => char.ToUpperInvariant(w[0]) + w[1..])
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    static List<string> Items(string? text) => (text ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(s => s.Replace("etc.", "").Trim(' ', '.', '\'')).Where(s => s.Length > 0).ToList();

    static string Norm(string s) => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    static string Slug(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    static int Number(string? s) => Regex.Matches(s ?? "", @"\d[\d,]*").Select(m => int.TryParse(m.Value.Replace(",", ""), out var n) ? n : 0).LastOrDefault();

    /// <summary>Items in the parentheses, else the quoted items, on the first line naming key.</summary>
    static List<string> Listed(string text, string key)
    {
        var line = text.Split('\n').FirstOrDefault(l => Has(l, key)) ?? "";
        var paren = Regex.Match(line, @"\(([^)]*)\)");
        return paren.Success ? Items(paren.Groups[1].Value) : Regex.Matches(line, @"'([^']+)'").Select(m => m.Groups[1].Value).ToList();
    }

    static bool AnyIn(string? text, IEnumerable<string> options) => options.Any(o => Has(text ?? "", o));

    /// <summary>The prompt's rules: primary use cases, then course count, then LXP-like provider, then mature industry.</summary>
    static bool ChooseLxp(string system, string user)
    {
        var useCases = Field(user, "Use Cases");
        var primary = Listed(system, "ANY of these");
        if (AnyIn(useCases, primary.Count > 0 ? primary : new List<string> { "Agent Training", "Investors Training", "Distributors Training", "Sales Training" })) return true;
        var courses = Number(Field(user, "Expected Courses"));
        if (courses > 200) return true;
        if (courses > 0 && AnyIn(useCases, new[] { "Employee Training", "Other" })) return false;
        var lxpLike = Listed(system, "LXP-like");
        if (!Has(Field(user, "Current LMS") ?? "", "No") && AnyIn(Field(user, "LMS Provider"), lxpLike.Count > 0 ? lxpLike : new List<string> { "Udemy", "Coursera", "Percipio", "Skillsoft", "Pluralsight" })) return true;
        var mature = Listed(system, "Mature industries");
        return AnyIn(Field(user, "Industry"), mature.Count > 0 ? mature : new List<string> { "Technology", "Finance", "Healthcare", "Consulting" });
    }

    static (string Lms, string Lxp) Products(string system)
    {
        var named = Regex.Matches(system, @"\*\*(\w+)\*\*\s*-").Select(m => m.Groups[1].Value).ToList();
        var lxp = named.FirstOrDefault(p => p.EndsWith("LXP")) ?? named.LastOrDefault() ?? "VioletLXP";
        return (named.FirstOrDefault(p => p != lxp) ?? "VioletLMS", lxp);
    }

    static string Product(string system, string user)
    {
        var (lms, lxp) = Products(system);
        return Json(new[] { new { ProductName = ChooseLxp(system, user) ? lxp : lms } });
    }

    static string ProductLine(string system, string user)
    {
        var (lms, lxp) = Products(system);
        var org = Field(user, "Organization") ?? "the organisation";
        return ChooseLxp(system, user)
            ? $"{lxp} - learning experience platform for {org}: its use cases and course volume suit self-directed, curated learning."
            : $"{lms} - learning management system for {org}: structured assignments and tracking fit its use cases.";
    }

    static string PlatformNames(string system, string user)
    {
        var all = user + "\n" + system;
        var org = Field(user, "Organization");
        var m = Regex.Match(all, @"(\d+)(?:[–-]\d+)?\s+(?:[\w,]+\s+){0,3}names");
        int count = m.Success ? Math.Clamp(int.Parse(m.Groups[1].Value), 1, 100) : 5;
        bool strict = Regex.IsMatch(all, @"every (suggested|generated) platform name", I);
        int orgCount = org == null ? 0 : strict ? count : Math.Min(count, Math.Max(2, (count * 2 + 4) / 5));
        var takenLine = Regex.Match(user, @"ALREADY EXIST[^\n]*\n\s*([^\n]+)").Groups[1].Value;
        var seen = new HashSet<string>(Items(takenLine).SelectMany(d => new[] { Norm(d), Norm(d.Split('.')[0]) }));
        var bases = Words(string.Join(" ", Field(user, "Industry"), Field(user, "Use Cases"), Field(user, "Selected Features"),
            Field(user, "Selected Product"), Regex.Match(user, @"names for:\s*(.*?)\.\s").Groups[1].Value));
        if (bases.Count == 0) bases = Words(org);
        if (bases.Count == 0) bases.Add("Learn");
        List<string> withOrg = new(), other = new();
        void Add(List<string> list, string name, int max) { if (list.Count < max && seen.Add(Norm(name))) list.Add(name); }
        if (org != null)
        {
            foreach (var s in Suffixes) Add(withOrg, $"{org} {s}", orgCount);
            foreach (var s in Suffixes) foreach (var b in bases) Add(withOrg, $"{org} {b} {s}", orgCount);
        }
        foreach (var s in Suffixes) foreach (var b in bases) Add(other, b + s, count - withOrg.Count);
        foreach (var s in Suffixes) foreach (var b in bases) Add(other, s + b, count - withOrg.Count);
        var names = new List<string>();
        for (int i = 0; i < Math.Max(withOrg.Count, other.Count); i++)
        {
            if (i < withOrg.Count) names.Add(withOrg[i]);
            if (i < other.Count) names.Add(other[i]);
        }
        if (Has(all, "PlatformNames")) return Json(new { PlatformNames = names, RecommendedName = names.FirstOrDefault() ?? "" });
        if (Has(all, "JSON array")) return Json(names);
        names = names.Select(n => n.Replace(" ", "")).ToList();
        return string.Join(Has(all, "separated by commas") ? ", " : "\n", names);
    }

    static string Medium(string system, string user)
    {
        var all = user + "\n" + system;
        var options = Items(Regex.Match(all, @"options:\s*([^\n]+?)\.?[ \t]*\r?(\n|$)").Groups[1].Value);
        if (options.Count == 0) options = new() { "Email", "SMS", "WhatsApp", "In App Notification", "Push Notification" };
        var about = user.Split("Based on")[0];
        var users = Number(Field(user, "Expected User Count"));
        var picks = new List<string> { options[0] };
        picks.AddRange(options.Where(o => Words(o).Any(w => Regex.IsMatch(about, $@"\b{Regex.Escape(w)}\b", I))));
        if (users >= 1000) picks.Add(options.FirstOrDefault(o => Regex.IsMatch(o, @"\bApp\b")) ?? options[^1]);
        var chosen = string.Join(", ", picks.Distinct().Take(3));
        if (!Has(all, "JSON")) return chosen;
        var reasoning = $"{chosen} suit{(picks.Distinct().Count() > 1 ? "" : "s")} {Field(user, "Use Cases") ?? "the stated use cases"} for {(users > 0 ? users.ToString() : "the expected")} users"
            + (Field(user, "Virtual Classroom Integration") is { } vc ? $" alongside {vc}." : ".");
        return Json(new { RecommendedMedium = chosen, Reasoning = reasoning });
    }

    /// <summary>Hex colours found on a page served on this machine, most frequent first; else colours hashed from the URL.</summary>
    static async Task<string> Colours(string user)
    {
        var url = Regex.Match(user, @"https?://[^\s,]+").Value.TrimEnd('.', ')');
        var found = new List<string>();
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback)
        {
            try
            {
                var page = await Http.GetStringAsync(uri);
                found = Regex.Matches(page, @"#[0-9a-fA-F]{6}\b").Select(m => m.Value.ToLowerInvariant())
                    .Where(c => { var v = new[] { c[1..3], c[3..5], c[5..] }.Select(x => Convert.ToInt32(x, 16)).ToArray(); return v.Max() - v.Min() > 24; })
                    .GroupBy(c => c).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(3).ToList();
            }
            catch (Exception) { }
        }
        // The padding colours come from hashing the URL, or the whole user text when no URL is
        // found, so the same input always gets the same colours.
        var seed = Png.Hash(url.Length > 0 ? url : user);
        for (uint i = 0; found.Count < 3; i++)
        {
            var (r, g, b) = Png.FromHash(Png.Hash(seed + ":" + i));
            found.Add($"#{r:x2}{g:x2}{b:x2}");
        }
        return string.Join(", ", found);
    }

    static string Mooc(string system, string user)
    {
        var provider = Field(user, "Content Provider") ?? "Online";
        var industry = Field(user, "Industry") ?? "Professional";
        var exact = Regex.Match(user + "\n" + system, @"exactly\s+(\d+)", I);
        int count = exact.Success ? Math.Clamp(int.Parse(exact.Groups[1].Value), 1, 20) : 5;
        var format = Regex.Match(system, @"^\s*-\s*" + Regex.Escape(provider) + @":\s*(\S+)", RegexOptions.Multiline | I).Groups[1].Value;
        if (format.Length == 0) format = $"https://www.{Slug(provider).Replace("-", "")}.com/course/[course-slug]";
        // The course list starts at a position hashed from the provider name and walks the eight
        // fixed aspects. A request for "exactly 12" therefore gets only 8 courses, where a model
        // would try to return 12.
        int start = (int)(Png.Hash(provider.ToLowerInvariant()) % (uint)Aspects.Length);
        var courses = Enumerable.Range(0, Math.Min(count, Aspects.Length)).Select(i =>
        {
            var (aspect, category) = Aspects[(start + i) % Aspects.Length];
            var name = $"{aspect} for {industry}";
            return new
            {
                CourseName = name,
                CourseDescription = $"Learn {aspect.ToLowerInvariant()} as it applies in {industry}: core ideas, worked {industry} cases and tools to use at work. Offered by {provider}.",
                CourseCategory = category,
                TopicName = $"{industry} {aspect}",
                LaunchUrl = Regex.Replace(format, @"\[[^\]]*slug\]", Slug(name))
            };
        });
        return Json(courses);
    }

    static string Content(string system, string user)
    {
        var org = Field(user, "Organization Name") ?? "Team";
        var industry = Field(user, "Industry") ?? "Business";
        var uses = Field(user, "Primary Use Cases");
        var subjects = Items(uses).Concat(Items(Field(user, "Selected Features")))
            .Concat(new[] { "Operations", "Compliance", "Customer Experience", "Leadership", "Safety", "Quality" }.Select(a => $"{industry} {a}"))
            .Select(s => s.Replace("~", "")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var thumb = Regex.Match(system + "\n" + user, @"(https?://\S*\[content-type\]\S*?)[.,]?(\s|$)").Groups[1].Value;
        var site = Field(user, "Website URL");
        var launch = Uri.TryCreate(site, UriKind.Absolute, out var u)
            ? (u.HostNameType == UriHostNameType.Dns && u.Host.Contains('.') ? $"https://learn.{Regex.Replace(u.Host, "^www\\.", "")}" : $"{u.GetLeftPart(UriPartial.Authority)}/learn")
            : $"https://learn.{Slug(org).Replace("-", "")}.com";
        var sections = new (string Key, string Type, string[] Nouns)[]
        {
            ("Library", "library", new[] { "Playbook", "Handbook", "Field Guide", "Toolkit", "Reference Kit" }),
            ("Course", "course", new[] { "Essentials", "Masterclass", "Foundations", "in Practice", "Accelerator" }),
            ("LP", "learning-path", new[] { "Journey", "Pathway", "Roadmap", "Career Track", "Growth Path" }),
            ("Assessment", "assessment", new[] { "Readiness Check", "Certification", "Skills Assessment", "Knowledge Quiz", "Proficiency Review" }),
            ("ClassroomTraining", "", new[] { "Workshop", "Bootcamp", "Clinic", "Lab", "Roundtable" }),
        };
        var result = new Dictionary<string, List<string>>();
        for (int c = 0; c < sections.Length; c++)
        {
            var (key, type, nouns) = sections[c];
            result[key] = nouns.Select((noun, i) =>
            {
                var subject = subjects[(i + c) % subjects.Count];
                var name = $"{org} {subject} {noun}";
                var desc = $"{name} helps {org} teams apply {subject} in day-to-day {industry} work. It builds on {uses ?? "the platform's main use cases"} and ends with practical steps for each role.";
                var parts = key switch
                {
                    "ClassroomTraining" => new[] { $"{org} Batch {i + 1}", industry, $"{subject} {noun}", $"Agenda: {subject} at {org}; {industry} case discussion; hands-on practice; action plan" },
                    "Course" or "LP" => new[] { subject, name, industry, thumb.Replace("[content-type]", type), desc, $"{launch}/{(key == "LP" ? "path" : "course")}/{Slug(name)}" },
                    _ => new[] { subject, name, industry, thumb.Replace("[content-type]", type), desc },
                };
                return string.Join(" ~ ", parts);
            }).ToList();
        }
        return Json(result);
    }
}
