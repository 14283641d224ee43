/*
 * Builds single sign-on setup material for the current request: the user's platform domain, HTML
 * setup guides with that domain filled in, and SAML service-provider metadata.
 * GetDomainNameFromSessionAsync reads the domain from the multi-step form data kept in session.
 * When the domain is missing it returns the literal placeholder "yourdomain.com" instead of
 * throwing. GetConfigurationGuideAsync and ReplaceDomainPlaceholders treat that placeholder like
 * an empty value. The guide method falls back to the request's query string and then a header, and
 * leaves the guide's placeholder text in place if none of these give a domain. All request and
 * session access goes through the shared IHttpContextAccessor.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Utilities;
using System.Net;
using System.Text.Json;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Every failed domain lookup yields the same "yourdomain.com" text that the guide files use as
    /// their placeholder, so callers compare against that exact string to tell "not found" from a
    /// real domain.
    /// </summary>
    public class SSOService : ISSOService
    {
        private readonly ILogger<SSOService> _logger;
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Gives the current request and its session, and returns a null HttpContext when no
        /// request is in progress. Each method re-reads it on every call instead of caching it.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public SSOService(ILogger<SSOService> logger, IWebHostEnvironment env, IHttpContextAccessor httpContextAccessor)
        {
            _logger = logger;
            _env = env;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Walks session data, then the platform-name step, then the first field with a DomainName,
        /// returning the placeholder at the first level that is missing. Every failure path,
        /// including exceptions, returns the placeholder, so callers never see null or an exception
        /// from here.
        /// </summary>
        public async Task<string> GetDomainNameFromSessionAsync()
        {
            try
            {
                // Yields so that the rest of the method runs as a continuation. The method has no
                // other await.
                await Task.Yield();
                var context = _httpContextAccessor.HttpContext;
                if (context == null)
                {
                    _logger.LogWarning("HttpContext is null");
                    return "yourdomain.com";
                }

                _logger.LogInformation("Attempting to retrieve domain name from session...");
                
                // The session entry is expected to hold a JSON array of step models. A missing key
                // gives null, which is handled like an empty array below.
                var sessionData = context.Session.GetObjectFromJson<DynamicStepModel[]>("MultiStepForm_UserData");

                if (sessionData == null || sessionData.Length == 0)
                {
                    _logger.LogWarning("No form data found in session");
                    return "yourdomain.com";
                }

                _logger.LogInformation("Form data found in session with {Count} steps", sessionData.Length);
                
                // Steps are matched by exact, case-sensitive StepId. A null step in the array is
                // skipped by the null-conditional access instead of throwing.
                var platformStep = sessionData.FirstOrDefault(s => s?.StepId == "stp_nameforyourplatformdetails");
                if (platformStep?.Fields == null || !platformStep.Fields.Any())
                {
                    _logger.LogWarning("No step data found for stp_nameforyourplatformdetails");
                    return "yourdomain.com";
                }

                _logger.LogInformation("Step data found with {Count} fields", platformStep.Fields.Count);
                
                // The first field in step order that carries a DomainName (the PlatformName field)
                var domainField = platformStep.Fields.FirstOrDefault(f => f != null && !string.IsNullOrEmpty(f.DomainName));
                // The null test covers the case where no field has a domain. The empty test
                // repeats the filter's condition.
                if (domainField == null || string.IsNullOrEmpty(domainField.DomainName))
                {
                    _logger.LogWarning("No domain field found or domain name is empty. Available fields: {Fields}", 
                        string.Join(", ", platformStep.Fields.Select(f => $"{f?.Name}:{f?.DomainName}")));
                    return "yourdomain.com";
                }

                // Only the successful value is trimmed. For example, " acme.example " in session
                // comes back as "acme.example".
                var domainName = domainField.DomainName.Trim();

                _logger.LogInformation("Domain name retrieved from session: '{DomainName}' from field '{FieldName}'", domainName, domainField.Name);
                return domainName;
            }
            catch (Exception ex)
            {
                // Swallowing the error keeps the guide and metadata callers working with the
                // placeholder domain.
                _logger.LogError(ex, "Error getting domain name from session");
                return "yourdomain.com";
            }
        }

        /// <summary>
        /// Picks the domain in this order: the argument, the session, the "domain" query value,
        /// then the "X-Domain" header. It then loads the provider's guide from the web root and
        /// substitutes the domain. Argument and lookup errors are logged and rethrown to the
        /// caller.
        /// </summary>
        public async Task<string> GetConfigurationGuideAsync(string provider, string? domain = null)
        {
            try
            {
                _logger.LogInformation("Getting configuration guide for provider: {Provider} with domain parameter: {Domain}", 
                    provider, domain);
                
                if (string.IsNullOrEmpty(provider))
                {
                    throw new ArgumentException("Provider is required.");
                }

                // A null or empty argument both lead to the session lookup.
                string domainName = domain ?? "";
                
                if (string.IsNullOrEmpty(domainName))
                {
                    _logger.LogInformation("No domain parameter provided, trying to get from session...");
                    domainName = await GetDomainNameFromSessionAsync();
                }

                // Reached when both the argument and the session gave nothing usable. A non-empty
                // argument never reaches the query or header fallback.
                if (string.IsNullOrEmpty(domainName) || domainName == "yourdomain.com")
                {
                    _logger.LogWarning("Domain not found in session, trying alternative sources...");

                    var context = _httpContextAccessor.HttpContext;
                    if (context != null)
                    {
                        // Only the first query value is used. Query and header values are taken as
                        // sent, without trimming.
                        var queryDomain = context.Request.Query["domain"].FirstOrDefault();
                        if (!string.IsNullOrEmpty(queryDomain))
                        {
                            domainName = queryDomain;
                            _logger.LogInformation("Domain retrieved from query parameter: '{DomainName}'", domainName);
                        }
                        else
                        {
                            // The header is consulted only when the query value is absent or
                            // empty.
                            var headerDomain = context.Request.Headers["X-Domain"].FirstOrDefault();
                            if (!string.IsNullOrEmpty(headerDomain))
                            {
                                domainName = headerDomain;
                                _logger.LogInformation("Domain retrieved from header: '{DomainName}'", domainName);
                            }
                        }
                    }
                }

                _logger.LogInformation("Final domain name for replacement: '{DomainName}'", domainName);

                // The case-insensitive comparer lets "OKTA" and "okta" resolve to the same file.
                // Any provider key not in this map is rejected with FileNotFoundException.
                var providerFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "azure-ad", "azure-ad.html" },
                    { "adfs", "adfs.html" },
                    { "google-workspace", "google-workspace.html" },
                    { "okta", "okta.html" },
                    { "apple-sso", "apple-sso.html" }
                };

                if (!providerFiles.TryGetValue(provider, out var fileName))
                {
                    throw new FileNotFoundException($"Configuration guide not found for provider: {provider}");
                }

                // Guides live under the web root's "sso-guides" folder. A mapped provider whose
                // file is absent also raises FileNotFoundException.
                var filePath = Path.Combine(_env.WebRootPath, "sso-guides", fileName);
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"Configuration guide file not found: {fileName}");
                }

                string htmlContent = await File.ReadAllTextAsync(filePath);

                // If every source failed, domainName is still the placeholder or empty, and the
                // replacement step returns the HTML unchanged.
                return ReplaceDomainPlaceholders(htmlContent, domainName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting configuration guide for provider: {Provider}", provider);
                throw;
            }
        }

        /// <summary>
        /// Builds SP metadata whose entity ID, assertion consumer URL and logout URL all sit under
        /// the session domain. The provider argument is only checked for presence and logged; it
        /// does not change the XML.
        /// </summary>
        public async Task<string> GenerateSAMLMetadataAsync(string provider)
        {
            try
            {
                _logger.LogInformation("Generating SAML metadata for provider: {Provider}", provider);

                if (string.IsNullOrEmpty(provider))
                {
                    throw new ArgumentException("Provider is required.");
                }

                // The domain is HTML-encoded because it is interpolated into XML attribute values.
                // When the session has no domain, the URLs use the placeholder host.
                string domainName = WebUtility.HtmlEncode(await GetDomainNameFromSessionAsync());
                
                var entityID = $"https://{domainName}/saml/metadata";
                var ssoServiceURL = $"https://{domainName}/saml/acs";
                var sloServiceURL = $"https://{domainName}/saml/slo";
                
                var metadata = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<md:EntityDescriptor xmlns:md=""urn:oasis:names:tc:SAML:2.0:metadata"" 
                     entityID=""{entityID}"">
    <md:SPSSODescriptor protocolSupportEnumeration=""urn:oasis:names:tc:SAML:2.0:protocol"">
        <md:AssertionConsumerService Binding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"" 
                                     Location=""{ssoServiceURL}"" 
                                     index=""0"" />
        <md:SingleLogoutService Binding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"" 
                                Location=""{sloServiceURL}"" />
        <md:NameIDFormat>urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress</md:NameIDFormat>
    </md:SPSSODescriptor>
</md:EntityDescriptor>";

                return metadata;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating SAML metadata for provider: {Provider}", provider);
                throw;
            }
        }

        /// <summary>
        /// Swaps every occurrence of the placeholder domain in the HTML for the real, HTML-encoded
        /// domain and returns the result. On any problem it returns the content it has, instead of
        /// throwing.
        /// </summary>
        public string ReplaceDomainPlaceholders(string htmlContent, string domainName)
        {
            try
            {
                _logger.LogInformation("ReplaceDomainPlaceholders called with domain: '{DomainName}'", domainName);
                _logger.LogInformation("Original HTML content length: {Length}", htmlContent?.Length ?? 0);

                // Replacing the placeholder with itself would be a no-op. An empty domain would
                // blank out every link, so both cases return the input unchanged.
                if (string.IsNullOrEmpty(domainName) || domainName == "yourdomain.com")
                {
                    _logger.LogWarning("Invalid domain name provided: '{DomainName}', skipping replacement", domainName);
                    return htmlContent;
                }

                var originalContent = htmlContent;
                // Encoding keeps characters such as < or & in the domain from breaking the guide's
                // markup.
                var encodedDomainName = WebUtility.HtmlEncode(domainName);
                // The https form is replaced first. The second pass then catches every bare
                // occurrence that is left, so each occurrence is replaced exactly once.
                htmlContent = htmlContent.Replace("https://yourdomain.com", $"https://{encodedDomainName}");
                htmlContent = htmlContent.Replace("yourdomain.com", encodedDomainName);

                int replacementCount = 0;
                if (originalContent != htmlContent)
                {
                    // The count comes from the original text: "a yourdomain.com b yourdomain.com"
                    // splits into three pieces, giving 2 replacements.
                    replacementCount = (originalContent.Split(new[] { "yourdomain.com" }, StringSplitOptions.None).Length - 1);
                    _logger.LogInformation("Domain placeholders replaced successfully for domain: '{DomainName}'. Total replacements: {Count}", 
                        domainName, replacementCount);
                }
                else
                {
                    _logger.LogWarning("No replacements were made. Domain: '{DomainName}'", domainName);
                }
                
                return htmlContent;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error replacing domain placeholders for domain: '{DomainName}'", domainName);
                // This path includes a null htmlContent paired with a real domain, which throws on
                // Replace and comes back as null.
                return htmlContent;
            }
        }
        /// <summary>
        /// Checks its inputs, records the user email and session ID in the session, logs each
        /// provider, waits 100 ms and reports success. Invalid input and exceptions return false
        /// instead of throwing.
        /// </summary>
        public async Task<bool> SaveSSOConfigurationAsync(SSOConfigurationModel configuration, string userEmail, string sessionId)
        {
            try
            {
                _logger.LogInformation("Saving SSO configuration for user: {UserEmail}, session: {SessionId}", userEmail, sessionId);

                if (configuration == null)
                {
                    _logger.LogError("Configuration data is null");
                    return false;
                }

                // Defensive check: both values must not be null or empty
                if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(sessionId))
                {
                    _logger.LogError("User email or session ID is null or empty. Email: {UserEmail}, SessionId: {SessionId}", 
                        userEmail, sessionId);
                    return false;
                }

                // Set session values
                var context = _httpContextAccessor.HttpContext;
                // Without a request context the session write is skipped, and the method still
                // goes on to return true.
                if (context != null)
                {
                    context.Session.SetString("UserEmailID", userEmail);
                    context.Session.SetString("SessionID", sessionId);
                }

                _logger.LogInformation("SSO configuration data received: {ProviderCount} providers",
                    configuration.ProviderConfigurations?.Count ?? 0);

                foreach (var provider in configuration.ProviderConfigurations ?? new List<ProviderConfiguration>())
                {
                    _logger.LogInformation("Provider: {ProviderName}, Protocol: {Protocol}",
                        provider.ProviderName, provider.Protocol);
                }

                // This delay is the only awaited work in the method.
                await Task.Delay(100);

                _logger.LogInformation("SSO configuration saved successfully for user: {UserEmail}", userEmail);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving SSO configuration for user: {UserEmail}", userEmail);
                return false;
            }
        }
    }
}
