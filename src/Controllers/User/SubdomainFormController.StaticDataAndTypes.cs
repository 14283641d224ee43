/*
 * Holds the fixed data and small helpers this controller's form flow draws on. It covers host
 * suffixes, an ordered list of content slots with five ready-made templates per slot, and pools of
 * words for building fallback names. It also has two compiled regexes for stripping tags and
 * collapsing whitespace, and a context object that reduces free-text form answers to short tokens.
 * The static helpers read step field values, probe whether a URL answers, splice thumbnail URLs
 * into " ~ "-delimited item strings, and move banner URLs onto the environment's base address.
 * Every static field here is created once per process and shared by all requests, so changing any
 * of these collections would affect every later reader.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services;
using SubdomainPlatform.Controllers.Base;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {

        // Track which sessions have already reported detailed timings to avoid duplicate console noise
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _stepTimingsReportedSessions = new();

        /// <summary>
        /// Each entry starts with a dot, so an ends-with test against them only matches on a label
        /// boundary: "a.x.example" ends with ".x.example", but "ax.example" does not.
        /// </summary>
        private static readonly string[] KnownPublicDomainSuffixes = new[]
        {
            ".skyportal.example",
            ".shortlearn.example",
            ".learnhub.example",
            ".learnhub-io.example",
            ".platform-cloud.example"
        };

        /// <summary>
        /// Five slot names in a fixed order, each of which is also a key in DefaultContentTemplates
        /// below, so walking this array visits every template list in a stable sequence.
        /// </summary>
        private static readonly string[] OrderedContentSlots = new[]
        {
            "Classroom",
            "Assessment",
            "LearningPath",
            "Elearn",
            "Library"
        };

        /// <summary>
        /// Keys use OrdinalIgnoreCase, so "classroom", "Classroom" and "CLASSROOM" all return the
        /// same list. Each of the five slots holds exactly five templates, and the lists are
        /// ordinary mutable List instances shared process-wide.
        /// </summary>
        private static readonly Dictionary<string, List<ContentTemplate>> DefaultContentTemplates =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Classroom"] = new List<ContentTemplate>
                {
                    new()
                    {
                        // Classroom templates repeat TopicName in TrainingName and leave
                        // ObjectImage empty. Every other slot does the reverse: TrainingName is
                        // empty and ObjectImage holds a thumbnail URL.
                        TopicName = "Advanced Coding Bootcamp",
                        CategoryName = "Software Development Training",
                        TrainingName = "Advanced Coding Bootcamp",
                        ObjectName = "Mastering Code Efficiency",
                        ObjectDescription = "Day 1: Advanced algorithms · Day 2: Optimization strategies · Day 3: peer code reviews",
                        ObjectImage = string.Empty,
                        LaunchUrl = "https://learn.learnhub.example/classroomtraining/advanced-coding-bootcamp"
                    },
                    new()
                    {
                        TopicName = "Digital Transformation Workshop",
                        CategoryName = "IT Strategy Training",
                        TrainingName = "Digital Transformation Workshop",
                        ObjectName = "Innovating IT Solutions",
                        ObjectDescription = "Day 1: Digital ecosystems · Day 2: Transformation roadmaps · Day 3: Success metrics",
                        ObjectImage = string.Empty,
                        LaunchUrl = "https://learn.learnhub.example/classroomtraining/digital-transformation-workshop"
                    },
                    new()
                    {
                        TopicName = "Innovation Lab",
                        CategoryName = "Design Thinking",
                        TrainingName = "Innovation Lab",
                        ObjectName = "Design Thinking Sprint",
                        ObjectDescription = "Day 1: Empathize · Day 2: Ideate · Day 3: Prototype & Test",
                        ObjectImage = string.Empty,
                        LaunchUrl = "https://learn.learnhub.example/classroomtraining/design-thinking-sprint"
                    },
                    new()
                    {
                        TopicName = "Security Immersion",
                        CategoryName = "Cybersecurity",
                        TrainingName = "Security Immersion",
                        ObjectName = "Cyber Range Live",
                        ObjectDescription = "Hands-on range covering detection, response, and recovery drills.",
                        ObjectImage = string.Empty,
                        LaunchUrl = "https://learn.learnhub.example/classroomtraining/cyber-range-live"
                    },
                    new()
                    {
                        TopicName = "Leadership Capsule",
                        CategoryName = "Leadership",
                        TrainingName = "Leadership Capsule",
                        ObjectName = "Executive Storytelling Studio",
                        ObjectDescription = "Intensive coaching on strategic narratives and influence techniques.",
                        ObjectImage = string.Empty,
                        LaunchUrl = "https://learn.learnhub.example/classroomtraining/executive-storytelling"
                    }
                },
                ["Assessment"] = new List<ContentTemplate>
                {
                    new()
                    {
                        // Assessment entries carry no TrainingName, and each LaunchUrl sits under
                        // an "assessment" path segment that matches the slot.
                        TopicName = "Network Security Evaluation",
                        CategoryName = "IT Security",
                        TrainingName = string.Empty,
                        ObjectName = "Cyber Defense Skills Assessment",
                        ObjectDescription = "Comprehensive evaluation of security protocols, threat modeling, and remediation plans.",
                        ObjectImage = "https://example.com/assessment-thumb1.jpg",
                        LaunchUrl = "https://learn.learnhub.example/assessment/network-security-evaluation"
                    },
                    new()
                    {
                        TopicName = "IT Certification Exam",
                        CategoryName = "Professional Certification",
                        TrainingName = string.Empty,
                        ObjectName = "IT Competency and Certification Test",
                        ObjectDescription = "Rigorous assessment covering industry standards, compliance, and troubleshooting scenarios.",
                        ObjectImage = "https://example.com/assessment-thumb2.jpg",
                        LaunchUrl = "https://learn.learnhub.example/assessment/it-certification-exam"
                    },
                    new()
                    {
                        TopicName = "AI Skills Diagnostic",
                        CategoryName = "AI/ML",
                        TrainingName = string.Empty,
                        ObjectName = "AI Literacy Check",
                        ObjectDescription = "Evaluate AI fundamentals, prompt quality, and responsible AI knowledge.",
                        ObjectImage = "https://example.com/assessment-thumb3.jpg",
                        LaunchUrl = "https://learn.learnhub.example/assessment/ai-literacy-check"
                    },
                    new()
                    {
                        TopicName = "Leadership Scorecard",
                        CategoryName = "Leadership",
                        TrainingName = string.Empty,
                        ObjectName = "Leadership Capability Index",
                        ObjectDescription = "360° snapshot of communication, coaching, and strategic decision skills.",
                        ObjectImage = "https://example.com/assessment-thumb4.jpg",
                        LaunchUrl = "https://learn.learnhub.example/assessment/leadership-capability-index"
                    },
                    new()
                    {
                        TopicName = "Data Fluency",
                        CategoryName = "Analytics",
                        TrainingName = string.Empty,
                        ObjectName = "Analytics Proficiency Exam",
                        ObjectDescription = "Scenario-based exam covering storytelling, experimentation, and BI tools.",
                        ObjectImage = "https://example.com/assessment-thumb5.jpg",
                        LaunchUrl = "https://learn.learnhub.example/assessment/analytics-proficiency-exam"
                    }
                },
                ["LearningPath"] = new List<ContentTemplate>
                {
                    new()
                    {
                        // Learning path templates follow the same shape as the assessment ones,
                        // with launch URLs under a "learningpath" segment and one distinct
                        // thumbnail per entry.
                        TopicName = "Agent Training Excellence",
                        CategoryName = "Customer Service",
                        TrainingName = string.Empty,
                        ObjectName = "Customer Support Mastery",
                        ObjectDescription = "Multi-stage journey through empathy, escalation handling, and service analytics.",
                        ObjectImage = "https://example.com/lp-thumb1.jpg",
                        LaunchUrl = "https://learn.learnhub.example/learningpath/customer-support-mastery"
                    },
                    new()
                    {
                        TopicName = "Employee Skill Enhancement",
                        CategoryName = "Professional Development",
                        TrainingName = string.Empty,
                        ObjectName = "IT Proficiency Pathway",
                        ObjectDescription = "Curated set of courses spanning modern tooling, collaboration, and leadership.",
                        ObjectImage = "https://example.com/lp-thumb2.jpg",
                        LaunchUrl = "https://learn.learnhub.example/learningpath/it-proficiency-pathway"
                    },
                    new()
                    {
                        TopicName = "Digital Transformation",
                        CategoryName = "Digital Strategy",
                        TrainingName = string.Empty,
                        ObjectName = "Digital Fluency Sprint",
                        ObjectDescription = "Series covering narrative building, platform rollout, and adoption analytics.",
                        ObjectImage = "https://example.com/lp-thumb3.jpg",
                        LaunchUrl = "https://learn.learnhub.example/learningpath/digital-fluency-sprint"
                    },
                    new()
                    {
                        TopicName = "Cyber Defense",
                        CategoryName = "Security",
                        TrainingName = string.Empty,
                        ObjectName = "Modern Defender Path",
                        ObjectDescription = "Progress from fundamentals to automation and adversary emulation.",
                        ObjectImage = "https://example.com/lp-thumb4.jpg",
                        LaunchUrl = "https://learn.learnhub.example/learningpath/modern-defender-path"
                    },
                    new()
                    {
                        TopicName = "Leadership Catalyst",
                        CategoryName = "Leadership",
                        TrainingName = string.Empty,
                        ObjectName = "Manager Accelerator Journey",
                        ObjectDescription = "Blend of self-leadership, team rituals, and strategic execution labs.",
                        ObjectImage = "https://example.com/lp-thumb5.jpg",
                        LaunchUrl = "https://learn.learnhub.example/learningpath/manager-accelerator-journey"
                    }
                },
                ["Elearn"] = new List<ContentTemplate>
                {
                    new()
                    {
                        // Elearn entries use a "course" path segment in LaunchUrl rather than the
                        // slot name itself.
                        TopicName = "Agile Project Management",
                        CategoryName = "Project Management",
                        TrainingName = string.Empty,
                        ObjectName = "Agile Mastery for IT Teams",
                        ObjectDescription = "Learn sprint planning, backlog grooming, and continuous delivery best practices.",
                        ObjectImage = "https://example.com/course-thumb1.jpg",
                        LaunchUrl = "https://learn.learnhub.example/course/agile-project-management"
                    },
                    new()
                    {
                        TopicName = "AI and Machine Learning",
                        CategoryName = "Data Science",
                        TrainingName = string.Empty,
                        ObjectName = "AI for IT Professionals",
                        ObjectDescription = "Hands-on labs covering model building, deployment pipelines, and MLOps.",
                        ObjectImage = "https://example.com/course-thumb2.jpg",
                        LaunchUrl = "https://learn.learnhub.example/course/ai-for-it-professionals"
                    },
                    new()
                    {
                        TopicName = "Cloud Security",
                        CategoryName = "Cybersecurity",
                        TrainingName = string.Empty,
                        ObjectName = "Zero Trust Foundations",
                        ObjectDescription = "Practical guide to identity, segmentation, and policy automation.",
                        ObjectImage = "https://example.com/course-thumb3.jpg",
                        LaunchUrl = "https://learn.learnhub.example/course/zero-trust-foundations"
                    },
                    new()
                    {
                        TopicName = "Data Storytelling",
                        CategoryName = "Analytics",
                        TrainingName = string.Empty,
                        ObjectName = "Narratives with Data",
                        ObjectDescription = "Transform dashboards into compelling, action-oriented stories.",
                        ObjectImage = "https://example.com/course-thumb4.jpg",
                        LaunchUrl = "https://learn.learnhub.example/course/narratives-with-data"
                    },
                    new()
                    {
                        TopicName = "Product Strategy",
                        CategoryName = "Product Management",
                        TrainingName = string.Empty,
                        ObjectName = "Outcome-Driven Roadmaps",
                        ObjectDescription = "Link product bets to measurable outcomes with OKRs and discovery.",
                        ObjectImage = "https://example.com/course-thumb5.jpg",
                        LaunchUrl = "https://learn.learnhub.example/course/outcome-driven-roadmaps"
                    }
                },
                ["Library"] = new List<ContentTemplate>
                {
                    new()
                    {
                        // In this first library entry, CategoryName and ObjectName carry the same
                        // text.
                        TopicName = "Technical Documentation",
                        CategoryName = "Core Engineering Resources",
                        TrainingName = string.Empty,
                        ObjectName = "Core Engineering Resources",
                        ObjectDescription = "Reference architectures, API guidelines, and reusable design assets.",
                        ObjectImage = "https://example.com/library-thumb1.jpg",
                        LaunchUrl = "https://learn.learnhub.example/library/technical-documentation"
                    },
                    new()
                    {
                        TopicName = "Cybersecurity Strategies",
                        CategoryName = "IT Security",
                        TrainingName = string.Empty,
                        ObjectName = "Fortify Your Defense",
                        ObjectDescription = "Playbooks for zero-trust, incident response, and security automation.",
                        ObjectImage = "https://example.com/library-thumb2.jpg",
                        LaunchUrl = "https://learn.learnhub.example/library/cybersecurity-strategies"
                    },
                    new()
                    {
                        TopicName = "Innovation Research",
                        CategoryName = "Innovation",
                        TrainingName = string.Empty,
                        ObjectName = "Emerging Tech Briefs",
                        ObjectDescription = "Analyst-curated briefs on AI, automation, and experience platforms.",
                        ObjectImage = "https://example.com/library-thumb3.jpg",
                        LaunchUrl = "https://learn.learnhub.example/library/emerging-tech-briefs"
                    },
                    new()
                    {
                        TopicName = "Customer Success",
                        CategoryName = "Customer",
                        TrainingName = string.Empty,
                        ObjectName = "Journey Blueprint Library",
                        ObjectDescription = "Templates for onboarding, adoption, renewal, and advocacy journeys.",
                        ObjectImage = "https://example.com/library-thumb4.jpg",
                        LaunchUrl = "https://learn.learnhub.example/library/journey-blueprint-library"
                    },
                    new()
                    {
                        TopicName = "People Enablement",
                        CategoryName = "Leadership",
                        TrainingName = string.Empty,
                        ObjectName = "Leadership Toolkit Vault",
                        ObjectDescription = "Coaching cards, 1:1 frameworks, and change enablement guides.",
                        ObjectImage = "https://example.com/library-thumb5.jpg",
                        LaunchUrl = "https://learn.learnhub.example/library/leadership-toolkit-vault"
                    }
                }
            };

        /// <summary>
        /// Word pools for made-up fallback titles. This pool and most of the others hold six
        /// entries, but FallbackAssessmentTags holds five, so any pick by index must wrap with each
        /// array's own Length.
        /// </summary>
        private static readonly string[] FallbackJourneyDescriptors = new[]
        {
            "Blueprint",
            "Accelerator",
            "Studio",
            "Catalyst",
            "Playbook",
            "Lab"
        };

        /// <summary>
        /// Six-entry pool of format words, such as "Sprint" or "Primer", that sit alongside the
        /// descriptor words in fallback titles.
        /// </summary>
        private static readonly string[] FallbackExperienceAngles = new[]
        {
            "Sprint",
            "Program",
            "Workshop",
            "Mastery",
            "Pathway",
            "Primer"
        };

        /// <summary>
        /// Six-entry pool of theme words; one entry, "Customer Experience", is two words long, so
        /// its length differs from the single-word tags.
        /// </summary>
        private static readonly string[] FallbackKnowledgeTags = new[]
        {
            "Enablement",
            "Transformation",
            "Excellence",
            "Automation",
            "Customer Experience",
            "Compliance"
        };

        /// <summary>
        /// Six-entry pool of resource-type nouns, several of them two words, suited to
        /// library-style fallback items.
        /// </summary>
        private static readonly string[] FallbackLibraryArtifacts = new[]
        {
            "Toolkit",
            "Field Guide",
            "Runbook",
            "Knowledge Vault",
            "Action Cards",
            "Resource Pack"
        };

        /// <summary>
        /// Holds five entries where the neighbouring pools hold six; picking with a shared index
        /// modulo six would step past the end of this array.
        /// </summary>
        private static readonly string[] FallbackAssessmentTags = new[]
        {
            "Readiness Check",
            "Capability Diagnostic",
            "Proficiency Exam",
            "Maturity Pulse",
            "Performance Lab"
        };

        /// <summary>
        /// Six-entry pool of classroom session format names, each two or three words long.
        /// </summary>
        private static readonly string[] FallbackClassroomFormats = new[]
        {
            "Immersion Lab",
            "Leadership Studio",
            "Ops War Room",
            "Design Sprint",
            "Innovation Lab",
            "Strategy Workshop"
        };

        /// <summary>
        /// These entries are lowercase verbs, unlike the title-case pools above, so they fit
        /// mid-sentence text without recasing.
        /// </summary>
        private static readonly string[] FallbackAgendaVerbs = new[]
        {
            "operationalize",
            "scale",
            "secure",
            "personalize",
            "optimize",
            "modernize"
        };

        /// <summary>
        /// The lazy ".*?" makes each match stop at the first "&gt;", so "&lt;b&gt;Hi&lt;/b&gt;"
        /// yields two matches, "&lt;b&gt;" and "&lt;/b&gt;", and replacing them with nothing leaves
        /// "Hi". Singleline lets a tag that spans a line break still match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex HtmlTagRegex =
            new("<.*?>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>
        /// Matches any run of spaces, tabs or line breaks, so replacing with a single space turns
        /// "a \n\t b" into "a b".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex WhitespaceRegex =
            new("\\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Holds seven strings for one piece of seed content. Every property starts as an empty
        /// string, so readers never see null unless a caller assigns one.
        /// </summary>
        private class ContentTemplate
        {
            public string TopicName { get; set; } = string.Empty;
            public string CategoryName { get; set; } = string.Empty;
            public string TrainingName { get; set; } = string.Empty;
            public string ObjectName { get; set; } = string.Empty;
            public string ObjectDescription { get; set; } = string.Empty;
            public string ObjectImage { get; set; } = string.Empty;
            public string LaunchUrl { get; set; } = string.Empty;
        }

        /// <summary>
        /// Turns raw form answers into short tokens for naming fallback content. Every derived
        /// property is recomputed on each read from the settable properties below, so setting
        /// SessionId, Organization or the lists later changes what the tokens return.
        /// </summary>
        private sealed class FallbackContentContext
        {
            /// <summary>
            /// When SessionId is blank, each read makes a fresh 32-hex-digit GUID with no hyphens.
            /// Two reads therefore differ, and a caller that needs one stable seed must read it
            /// once and keep it.
            /// </summary>
            public string SessionSeed =>
                string.IsNullOrWhiteSpace(SessionId)
                    ? Guid.NewGuid().ToString("N")
                    : SessionId;

            /// <summary>
            /// First word of Organization, or the literal "Signature" when Organization is blank or
            /// holds only separator characters.
            /// </summary>
            public string OrganizationToken => ExtractToken(Organization, "Signature");

            /// <summary>
            /// First word of Industry, falling back to the literal "Industry"; the product and
            /// capability fallbacks build on this value.
            /// </summary>
            public string IndustryToken => ExtractToken(Industry, "Industry");

            /// <summary>
            /// Falls back through a chain: first word of PlatformName, else OrganizationToken,
            /// which itself falls back to "Signature".
            /// </summary>
            public string PlatformToken => ExtractToken(PlatformName, OrganizationToken);

            /// <summary>
            /// Tries the first word of SelectedProduct, then of SelectedSuite, then
            /// "&lt;IndustryToken&gt; Suite". For example, with both blank and Industry set to
            /// "Health &amp; Care", the token is "Health" and the result is "Health Suite".
            /// </summary>
            public string ProductToken => ExtractToken(SelectedProduct, ExtractToken(SelectedSuite, $"{IndustryToken} Suite"));

            /// <summary>
            /// Returns the first non-blank use case, or null when the list is empty or all blank,
            /// even though the declared type is non-nullable.
            /// </summary>
            public string PrimaryUseCase => UseCases.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));

            /// <summary>
            /// Same rule as PrimaryUseCase, applied to SelectedFeatures; null when no feature has
            /// text.
            /// </summary>
            public string PrimaryFeature => SelectedFeatures.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f));

            /// <summary>
            /// Unlike the other tokens, this returns whole strings rather than first words. It
            /// prefers the use case, then the feature, then SelectedProduct, and finally
            /// "&lt;IndustryToken&gt; Capability". With everything blank it gives "Industry
            /// Capability".
            /// </summary>
            public string CapabilityToken =>
                !string.IsNullOrWhiteSpace(PrimaryUseCase)
                    ? PrimaryUseCase!
                    : !string.IsNullOrWhiteSpace(PrimaryFeature)
                        ? PrimaryFeature!
                        : !string.IsNullOrWhiteSpace(SelectedProduct)
                            ? SelectedProduct!
                            : $"{IndustryToken} Capability";

            /// <summary>
            /// All text inputs default to empty strings, so the tokens above fall back instead of
            /// throwing when a field was never set.
            /// </summary>
            public string SessionId { get; set; } = string.Empty;
            public string Organization { get; set; } = string.Empty;
            public string Industry { get; set; } = string.Empty;
            public string PlatformName { get; set; } = string.Empty;
            public string SelectedProduct { get; set; } = string.Empty;
            public string SelectedSuite { get; set; } = string.Empty;
            /// <summary>
            /// The lists have no setter but can still be filled with Add. The order of entries
            /// matters, because only the first non-blank one is used.
            /// </summary>
            public List<string> SelectedFeatures { get; } = new();
            public List<string> UseCases { get; } = new();

            /// <summary>
            /// Replaces '/', '|' and '&amp;' with spaces, trims, splits on single spaces dropping
            /// empty pieces, and returns the first piece, so "North/South Group" gives "North". A
            /// value made only of those separators, such as "/&amp;", gives no pieces and returns
            /// the fallback. Tabs inside the text are not split points.
            /// </summary>
            private static string ExtractToken(string value, string fallback)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return fallback;
                }

                var cleaned = value.Replace('/', ' ').Replace('|', ' ').Replace('&', ' ').Trim();
                var token = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return token.FirstOrDefault() ?? fallback;
            }
        }

        /// <summary>
        /// Returns "" when step or its Fields is null, when no field's Name matches exactly
        /// (ordinal and case-sensitive), or when the match's Value is null. With duplicate names,
        /// the first field wins.
        /// </summary>
        internal static string GetFieldValue(DynamicStepModel step, string fieldName)
        {
            if (step?.Fields == null) return "";
            var f = step.Fields.FirstOrDefault(f => f.Name == fieldName);
            return f?.Value ?? "";
        }

        /// <summary>
        /// Reaches the same result as GetFieldValue through a null-conditional chain: a null step,
        /// null Fields, a missing name or a null Value all give "".
        /// </summary>
        internal static string GetStepFieldValue(DynamicStepModel step, string name)
        {
            var f = step?.Fields?.FirstOrDefault(f => f.Name == name);
            return f?.Value ?? "";
        }

        /// <summary>
        /// Returns true only when a HEAD request, or a follow-up GET, ends in a 2xx status. Any
        /// other outcome, including timeouts and exceptions, returns false after logging. attempted
        /// must not be null, because it is used before the try block. It records every URL tried,
        /// so the https-to-http retry runs at most once per URL.
        /// </summary>
        internal static async Task<bool> IsUrlReachableAsync(string targetUrl, HashSet<string> attempted)
        {
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                return false;
            }

            // HashSet.Add returns false when the URL is already present, so a URL tried earlier in
            // the same check is answered false without sending a request.
            if (!attempted.Add(targetUrl))
            {
                return false;
            }

            try
            {
                // A new handler and client are built for each call and disposed when the method
                // returns. Redirects are followed, so a 2xx reached after a redirect counts as
                // reachable.
                using var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = true,
                    AutomaticDecompression = System.Net.DecompressionMethods.All
                };

                // The 10-second limit applies to each SendAsync; when it expires, HttpClient
                // throws TaskCanceledException, which the catch below handles.
                using var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                using var headRequest = new HttpRequestMessage(HttpMethod.Head, targetUrl);
                var headResponse = await client.SendAsync(headRequest);

                if (headResponse.IsSuccessStatusCode)
                {
                    return true;
                }

                // Only these four statuses (405, 403, 404 and 301) trigger a second try with GET,
                // for servers that reject or misreport HEAD. Any other failure, such as a 500,
                // falls straight through to false.
                if (headResponse.StatusCode is System.Net.HttpStatusCode.MethodNotAllowed or
                    System.Net.HttpStatusCode.Forbidden or
                    System.Net.HttpStatusCode.NotFound or
                    System.Net.HttpStatusCode.Moved)
                {
                    using var getRequest = new HttpRequestMessage(HttpMethod.Get, targetUrl);
                    // ResponseHeadersRead lets the call complete once the headers arrive, so the
                    // body is not buffered just to read the status.
                    var getResponse = await client.SendAsync(getRequest, HttpCompletionOption.ResponseHeadersRead);

                    if (getResponse.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"[DomainCheck] HTTP error for {targetUrl}: {ex.Message}");

                if (targetUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var httpUrl = $"http://{targetUrl[8..]}";
                    return await IsUrlReachableAsync(httpUrl, attempted);
                }

                // Host-not-found and no-data errors return false here. Every other socket or HTTP
                // error also ends at the final return false.
                if (ex.InnerException is System.Net.Sockets.SocketException socketEx)
                {
                    if (socketEx.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ||
                        socketEx.SocketErrorCode == System.Net.Sockets.SocketError.NoData)
                    {
                        return false;
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // A timeout is logged and ends in false without an http retry, because only
                // HttpRequestException takes that path.
                Console.WriteLine($"[DomainCheck] Timeout checking {targetUrl}: {ex.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DomainCheck] Unexpected error checking {targetUrl}: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Items are " ~ "-delimited strings. Each item with at least five fields gets its fourth
        /// field replaced by the next unused thumbnail, in order. Shorter items keep their text and
        /// do not use up a thumbnail. For example, items A (5 fields), B (3) and C (6) with
        /// thumbnails [t1] give A with t1, B unchanged, and C unchanged because the thumbnails have
        /// run out. The result always has the same count and order as items.
        /// </summary>
        internal static List<string> EnsureEnoughImages(
            List<string> items,
            List<string>? thumbnails,
            string contentType)
        {
            // Null or empty input returns a new empty list rather than the caller's instance.
            if (items == null || items.Count == 0)
            {
                return new List<string>();
            }

            Console.WriteLine($"[AIThumbnails] Processing {contentType} thumbnails: {items.Count} items");

            var updated = new List<string>(items.Count);
            int thumbnailIndex = 0;

            foreach (var item in items)
            {
                // StringSplitOptions.None keeps empty fields, so index 3 is always the fourth
                // field even when earlier fields are blank.
                var parts = item.Split(new[] { " ~ " }, StringSplitOptions.None);
                if (parts.Length >= 5 && thumbnails != null && thumbnailIndex < thumbnails.Count)
                {
                    parts[3] = thumbnails[thumbnailIndex];
                    thumbnailIndex++;
                    updated.Add(string.Join(" ~ ", parts));
                }
                else
                {
                    updated.Add(item);
                }
            }

            // Reports how many thumbnails were actually used; this is 0 when thumbnails is null,
            // since no item can then take one.
            Console.WriteLine($"[AIThumbnails] Distributed {Math.Min(thumbnailIndex, thumbnails?.Count ?? 0)} thumbnails across {updated.Count} {contentType} items");
            return updated;
        }

        /// <summary>
        /// Returns bannerUrl unchanged when it or the environment base URL is blank. Otherwise the
        /// checks run in order: a URL already under the base stays as is; a path starting with
        /// "/uploads/" gets the base put in front; an absolute URL whose host ShouldRewriteHost
        /// accepts keeps its path and query on the base. Everything else is returned as given. The
        /// base is joined directly to a path that starts with "/", so it is expected to have no
        /// trailing slash.
        /// </summary>
        private string RewriteBannerUrl(string? bannerUrl, ref EnvironmentUrlParts urlParts)
        {
            if (string.IsNullOrWhiteSpace(bannerUrl) || string.IsNullOrWhiteSpace(urlParts.environmentBaseUrl))
            {
                return bannerUrl;
            }

            try
            {
                // Checked first, and case-insensitively, so a URL that already points at the
                // environment is never rebuilt.
                if (bannerUrl.StartsWith(urlParts.environmentBaseUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return bannerUrl;
                }

                if (bannerUrl.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase))
                {
                    return $"{urlParts.environmentBaseUrl}{bannerUrl}";
                }

                if (Uri.TryCreate(bannerUrl, UriKind.Absolute, out var bannerUri))
                {
                    var bannerHost = bannerUri.Host;
                    if (ShouldRewriteHost(bannerHost, urlParts.environmentHost))
                    {
                        return $"{urlParts.environmentBaseUrl}{bannerUri.PathAndQuery}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the original URL is returned below, so a banner is
                // never lost because rewriting failed.
                Console.WriteLine($"[GenerateAndSaveBannerImages] WARNING: Failed to rewrite banner URL: {ex.Message}");
            }

            return bannerUrl;
        }

        /// <summary>
        /// Holds one content item as a flat set of strings, keeping the original type label next to
        /// its mapped object type. Every field defaults to empty.
        /// </summary>
        private class ContentItemRecord
        {
            public string OriginalType { get; set; } = string.Empty;
            public string MappedObjectType { get; set; } = string.Empty;
            public string TopicName { get; set; } = string.Empty;
            public string CategoryName { get; set; } = string.Empty;
            public string TrainingName { get; set; } = string.Empty;
            public string ObjectName { get; set; } = string.Empty;
            public string ObjectImage { get; set; } = string.Empty;
            public string ObjectDescription { get; set; } = string.Empty;
            public string ExtraValue { get; set; } = string.Empty;
            public string Extra1Value { get; set; } = string.Empty;
        }
    }
}
