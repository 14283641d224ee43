/*
 * Validates, probes, checks and generates domain names, stores and reads per-session domain step
 * rows, and collects existing domain names from one or several databases. The name-list methods
 * each run the API.GetDomainStepDetails procedure, cut a known suffix off every DomainUrl and drop
 * duplicates ignoring case. The multi-database variant runs that read once per configured
 * connection string and merges the results, and CacheExistingDomainsAsync passes the merged list
 * to PlatformNameCache under a session ID. Most methods catch their own errors, log them and
 * return false, null, an empty string or an empty list. CheckDomainExistsAsync rethrows instead,
 * and CacheExistingDomainsAsync has no catch of its own.
 */
using SubdomainPlatform.Controllers.User;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Data;
using SubdomainPlatform.Services.Base;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.Utilities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// The logger goes to BaseService, whose LogInformationAsync, LogWarningAsync and LogErrorAsync
    /// calls are used throughout; several methods also write progress to the console on top of
    /// that.
    /// </summary>
    public class DomainService : BaseService<DomainService>, IDomainService
    {
        /// <summary>
        /// Shared EF context: SaveDomainDetailsAsync and GetDomainDetailsAsync use it through the
        /// DomainStepDetails set, StoredProcedureExecutor is built on it, and GetAllDomainListAsync
        /// borrows its underlying connection.
        /// </summary>
        private readonly AppDbContext _context;
        /// <summary>
        /// Used only by CheckDomainAvailabilityAsync, which creates a client per call.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Source of every connection string here: DefaultConnection for the existence check, and
        /// DevConnection, UATConnection and ProductionConnection for the multi-database list.
        /// </summary>
        private readonly IConfiguration _configuration;

        public DomainService(AppDbContext context, IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<DomainService> logger) : base(logger)
        {
            _context = context;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        /// <summary>
        /// Checks format only, through ValidationUtility.IsValidDomain; no network or database call
        /// is made, so true says nothing about whether the name is taken.
        /// </summary>
        public async Task<bool> ValidateDomainAsync(string domainUrl)
        {
            try
            {
                if (!ValidationUtility.IsValidDomain(domainUrl))
                {
                    await LogWarningAsync("Invalid domain format", new { domainUrl });
                    return false;
                }

                await LogInformationAsync("Domain validation successful", new { domainUrl });
                return true;
            }
            catch (Exception ex)
            {
                // An exception from the format check or from logging is turned into false, the
                // same answer as a bad format, so callers cannot tell the two apart.
                await LogErrorAsync(ex, "Error validating domain", new { domainUrl });
                return false;
            }
        }

        public async Task<bool> CheckDomainAvailabilityAsync(string domainUrl)
        {
            try
            {
                if (!ValidationUtility.IsValidDomain(domainUrl))
                {
                    await LogWarningAsync("Invalid domain format for availability check", new { domainUrl });
                    return false;
                }

                using var httpClient = _httpClientFactory.CreateClient();
                // When the 10 seconds run out, HttpClient throws TaskCanceledException, which the
                // catch below turns into false.
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                
                // The URL is built straight from the argument, so IsValidDomain above is what
                // keeps a path or a different scheme out of it.
                var response = await httpClient.GetAsync($"https://{domainUrl}");
                // IsSuccessStatusCode covers 200 to 299; for example a 404 or a 503 gives false,
                // though the host answered.
                var isAvailable = response.IsSuccessStatusCode;

                await LogInformationAsync("Domain availability check completed", new { domainUrl, isAvailable, response.StatusCode });
                return isAvailable;
            }
            catch (Exception ex)
            {
                // A timeout lands here as well as a connection failure, and both log as errors.
                await LogErrorAsync(ex, "Error checking domain availability", new { domainUrl });
                return false;
            }
        }

        /// <summary>
        /// Primary method to check if domain exists by calling [API].[GetDomainID] stored procedure directly
        /// Returns true if domain exists (DomainID is returned), false if domain doesn't exist
        /// </summary>
        public async Task<bool> CheckDomainExistsAsync(string domainName)
        {
            // Declared outside the try so the finally block can dispose them whichever step
            // throws; either may still be null there if construction never happened.
            SqlConnection? connection = null;
            SqlCommand? command = null;
            
            try
            {
                // Get connection string directly from configuration
                var connectionString = _configuration.GetConnectionString("DefaultConnection");
                
                connection = new SqlConnection(connectionString);
                // The connection is opened before the command exists, so a failed open reaches the
                // catch with command still null.
                await connection.OpenAsync();
                
                // Create command to execute the stored procedure directly
                command = new SqlCommand("[API].[GetDomainID]", connection);
                // Without StoredProcedure the text would run as a batch, and the @DomainUrl
                // parameter would not bind to the procedure's argument.
                command.CommandType = System.Data.CommandType.StoredProcedure;
                
                // Add parameter with the domain name
                command.Parameters.AddWithValue("@DomainUrl", domainName);
                
                // Execute the stored procedure and get the result
                var result = await command.ExecuteScalarAsync();
                
                // Check if domain exists based on the result
                bool domainExists = result != null && result != DBNull.Value;
                
                // ExecuteScalarAsync gave the first column of the first row, so domainExists is
                // false both when the procedure returns no row (null) and when that column is NULL
                // (DBNull); any other value, for example an ID of 42, counts as taken.
                await LogInformationAsync("Domain existence check completed", 
                    new { domainName = domainName, domainExists = domainExists });
                
                return domainExists;
            }
            catch (Exception ex)
            {
                // A missing connection string, a failed connection and a procedure error all end
                // here. Each is rethrown, so callers never take a failed check for "not taken".
                await LogErrorAsync(ex, "Error calling GetDomainID stored procedure for domain", new { domainName = domainName });
                throw;
            }
            finally
            {
                // Ensure connection is properly closed
                if (command != null)
                {
                    // The command is disposed before its connection, the reverse of the order they
                    // were created in.
                    command.Dispose();
                }
                if (connection != null)
                {
                    // Close runs only on an open connection; Dispose below also covers a
                    // connection whose open failed.
                    if (connection.State == System.Data.ConnectionState.Open)
                    {
                        connection.Close();
                    }
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Generate a full domain URL based on platform name
        /// </summary>
        /// <param name="platformName">The platform name to use as base</param>
        /// <returns>A generated domain URL</returns>
        public async Task<string> GenerateDomainUrlAsync(string platformName)
        {
            try
            {
                // Null, empty and whitespace-only names stop here and return an empty string, the
                // same value the catch returns.
                if (string.IsNullOrWhiteSpace(platformName))
                {
                    await LogWarningAsync("Platform name is empty for domain generation");
                    // Callers get an empty string rather than an exception and must check for it.
                    return string.Empty;
                }

                // Clean the platform name for domain use
                var cleanName = platformName
                    .ToLowerInvariant()
                    .Replace(" ", "")
                    .Replace("-", "")
                    .Replace("_", "");

                // Remove special characters
                cleanName = new string(cleanName.Where(c => char.IsLetterOrDigit(c)).ToArray());

                // Generate the full domain URL
                var domainUrl = $"{cleanName}.hosting.example";

                // Here domainUrl was built from the lower-cased name with spaces, hyphens and
                // underscores removed and then every non-letter, non-digit dropped: "My Cool_App!"
                // gives "mycoolapp.hosting.example". A name made only of symbols, such as "!!",
                // passes the whitespace check but leaves ".hosting.example". char.IsLetterOrDigit
                // keeps non-ASCII letters, so "Café" gives "café.hosting.example".
                await LogInformationAsync("Domain URL generated successfully", 
                    new { platformName = platformName, domainUrl = domainUrl });

                return domainUrl;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error generating domain URL", new { platformName = platformName });
                return string.Empty;
            }
        }

        public async Task<bool> SaveDomainDetailsAsync(DomainStepDetail domainDetail)
        {
            try
            {
                // A null argument is logged and answered with false instead of reaching Add.
                if (domainDetail == null)
                {
                    await LogWarningAsync("Domain detail is null");
                    return false;
                }

                // Add only marks the entity for insert; nothing reaches the database until
                // SaveChangesAsync on the next line.
                _context.DomainStepDetails.Add(domainDetail);
                // If this throws, the catch returns false, but the entity stays tracked as Added
                // on the shared context, so a later SaveChangesAsync on that context tries to
                // insert it again.
                await _context.SaveChangesAsync();

                await LogInformationAsync("Domain details saved successfully", new { sessionId = domainDetail.SessionId });
                return true;
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because the catch also serves cases where
                // domainDetail could be null.
                await LogErrorAsync(ex, "Error saving domain details", new { sessionId = domainDetail?.SessionId });
                return false;
            }
        }

        public async Task<DomainStepDetail?> GetDomainDetailsAsync(string sessionId)
        {
            try
            {
                // Only null and "" are rejected here; a whitespace-only session ID goes on to the
                // query.
                if (string.IsNullOrEmpty(sessionId))
                {
                    await LogWarningAsync("Session ID is null or empty");
                    return null;
                }

                // FirstOrDefaultAsync applies no ordering, so when several rows share a session
                // ID, which one comes back is not fixed; no match gives null.
                var domainDetail = await _context.DomainStepDetails
                    .FirstOrDefaultAsync(d => d.SessionId == sessionId);

                await LogInformationAsync("Domain details retrieved", new { sessionId, found = domainDetail != null });
                return domainDetail;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting domain details", new { sessionId });
                // A query failure gives the same null as "not found", so callers cannot tell them
                // apart.
                return null;
            }
        }

        /// <summary>
        /// Public method to log domain status step details with proper error handling
        /// </summary>
        public async Task<bool> LogDomainStatusStepAsync(string affectedUserEmailId, string actionedByEmailId, string sessionId, string statusValue)
        {
            try
            {
                // All four values must be non-blank; one blank value skips both procedure calls
                // and gives false.
                if (string.IsNullOrWhiteSpace(affectedUserEmailId) || string.IsNullOrWhiteSpace(actionedByEmailId) || string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(statusValue))
                {
                    await LogWarningAsync("Invalid parameters for LogDomainStatusStepAsync (user)", new { affectedUserEmailId, actionedByEmailId, sessionId, statusValue });
                    return false;
                }

                // The executor wraps the shared EF context, so both procedure calls below go
                // through this service's context.
                var spExecutor = new StoredProcedureExecutor(_context);

                // The status row is keyed by the affected user's email, step "DomainStatus",
                // sequence 50 and label "Status"; the session ID is passed with it.
                var parameters = new[]
                {
                    new SqlParameter("@UserEmailID", (object?)affectedUserEmailId ?? DBNull.Value),
                    new SqlParameter("@StepName", "DomainStatus"),
                    new SqlParameter("@Sequence", 50),
                    new SqlParameter("@LabelName", "Status"),
                    new SqlParameter("@LabelValues", statusValue ?? string.Empty),
                    new SqlParameter("@UserSessionID", (object?)sessionId ?? DBNull.Value)
                };

                // A failure here skips the ActionedBy write and jumps to the outer catch, so the
                // method returns false.
                await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", parameters);

                // Also save actor (who changed status) for audit/debugging
                try
                {
                    // Same procedure, user, step, sequence and session as the status row, with
                    // label "ActionedBy"; actionedByEmailId is sent only as this label's value,
                    // never as @UserEmailID.
                    var actedByParams = new[]
                    {
                        new SqlParameter("@UserEmailID", (object?)affectedUserEmailId ?? DBNull.Value),
                        new SqlParameter("@StepName", "DomainStatus"),
                        new SqlParameter("@Sequence", 50),
                        new SqlParameter("@LabelName", "ActionedBy"),
                        new SqlParameter("@LabelValues", actionedByEmailId ?? string.Empty),
                        new SqlParameter("@UserSessionID", (object?)sessionId ?? DBNull.Value)
                    };
                    // Runs only after the status row has been written, so ActionedBy is never
                    // recorded without a status.
                    await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainStep]", actedByParams);
                }
                catch (Exception ex)
                {
                    // Swallowed on purpose: the status row above is already written, so the method
                    // still logs success and returns true.
                    await LogErrorAsync(ex, "Failed to log ActionedBy for DomainStatus (user)", new { affectedUserEmailId, actionedByEmailId, sessionId, statusValue });
                }

                await LogInformationAsync("Domain status step logged via stored procedure (user)", new { affectedUserEmailId, actionedByEmailId, sessionId, statusValue });
                // True means the status row was written; it does not mean the ActionedBy row was.
                return true;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error in LogDomainStatusStepAsync (user)", new { affectedUserEmailId, actionedByEmailId, sessionId, statusValue });
                return false;
            }
        }

        /// <summary>
        /// Get domain suggestions based on platform name
        /// </summary>
        /// <param name="platformName">The platform name to use as base</param>
        /// <returns>List of suggested domain URLs</returns>
        public async Task<List<string>> GetDomainSuggestionsAsync(string platformName)
        {
            try
            {
                // A blank name gives an empty list without logging a suggestion count.
                if (string.IsNullOrWhiteSpace(platformName))
                {
                    await LogWarningAsync("Platform name is empty for domain suggestions");
                    return new List<string>();
                }

                var suggestions = new List<string>();
                
                // Clean the platform name for domain use
                var cleanName = platformName
                    .ToLowerInvariant()
                    .Replace(" ", "")
                    .Replace("-", "")
                    .Replace("_", "");

                // Remove special characters
                cleanName = new string(cleanName.Where(c => char.IsLetterOrDigit(c)).ToArray());

                // Generate suggestions
                suggestions.Add($"{cleanName}.hosting.example");
                // Cleaning follows the same steps as GenerateDomainUrlAsync, so "My Cool_App!"
                // gives "mycoolapp.hosting.example", "mycoolappapp.hosting.example",
                // "mycoolappplatform.hosting.example" and "mycoolapphub.hosting.example", always
                // in that order.
                suggestions.Add($"{cleanName}app.hosting.example");
                suggestions.Add($"{cleanName}platform.hosting.example");
                suggestions.Add($"{cleanName}hub.hosting.example");

                await LogInformationAsync("Domain suggestions generated", 
                    new { platformName = platformName, suggestionCount = suggestions.Count });

                // The list always has four entries on success, and none is checked against the
                // database or the existing-domain lists.
                return suggestions;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error generating domain suggestions", new { platformName = platformName });
                return new List<string>();
            }
        }

        /// <summary>
        /// Retrieves all existing domain names from the database by executing GetDomainStepDetails SP
        /// </summary>
        /// <returns>List of domain names that already exist in the database</returns>
        public async Task<List<string>> GetAllDomainListAsync()
        {
            try
            {
                // Console output here is extra to the structured log calls and goes to the
                // process's standard output.
                Console.WriteLine("[GetAllDomainListAsync] Starting to fetch domain list...");
                var domainList = new List<string>();
                
                // Execute the GetDomainStepDetails stored procedure
                var connection = _context.Database.GetDbConnection();
                // The connection belongs to the EF context and is opened only when it is not
                // already open; it is neither closed nor disposed here, so it stays with the
                // context.
                if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();
                
                Console.WriteLine("[GetAllDomainListAsync] Connection opened successfully");
                
                using var command = connection.CreateCommand();
                command.CommandText = "[API].[GetDomainStepDetails]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                
                Console.WriteLine("[GetAllDomainListAsync] Executing stored procedure: [API].[GetDomainStepDetails]");
                
                // Set default parameters (null to get all domain details)
                var userEmailIDParam = command.CreateParameter();
                userEmailIDParam.ParameterName = "@UserEmailID";
                // DBNull for @UserEmailID makes the procedure return rows for every user, not for
                // one.
                userEmailIDParam.Value = DBNull.Value; // null to get all domains
                command.Parameters.Add(userEmailIDParam);
                
                // The reader is disposed at the end of the try block, before the connection is
                // used for anything else.
                using var reader = await command.ExecuteReaderAsync();
                
                Console.WriteLine("[GetAllDomainListAsync] Reading results from stored procedure...");
                
                // Read DomainUrl from the result set
                while (await reader.ReadAsync())
                {
                    // This try only guards the column lookup; any other error leaves the loop and
                    // reaches the outer catch, which returns an empty list even when some names
                    // were already read.
                    try
                    {
                        // Get DomainUrl column directly
                        if (reader["DomainUrl"] != DBNull.Value && !string.IsNullOrWhiteSpace(reader["DomainUrl"]?.ToString()))
                        {
                            var domainValue = reader["DomainUrl"].ToString();
                            // Extract base domain name (remove common domain suffixes)
                            if (!string.IsNullOrWhiteSpace(domainValue))
                            {
                                var baseDomain = domainValue;
                                // Only the first suffix found is cut, tested in array order:
                                // "shop.hosting.example" gives "shop". A value with none of these
                                // suffixes, such as "shop.example.org", is kept whole. Contains is
                                // case-sensitive, so "Shop.HOSTING.EXAMPLE" also stays whole.
                                var suffixes = new[] { ".hosting.example", ".learning.example", ".apphost.example", ".shortlink.example", ".shortlink-id.example" };
                                foreach (var suffix in suffixes)
                                {
                                    if (baseDomain.Contains(suffix))
                                    {
                                        // Split keeps the text before the first occurrence, so
                                        // "a.hosting.example.b" gives "a".
                                        baseDomain = baseDomain.Split(new[] { suffix }, StringSplitOptions.None)[0];
                                        break;
                                    }
                                }
                                
                                // Add unique domain to the list
                                if (!domainList.Contains(baseDomain, StringComparer.OrdinalIgnoreCase))
                                {
                                    // The check compares ignoring case, so the first spelling met
                                    // wins: "Shop" then "shop" keeps "Shop". Each check walks the
                                    // whole list.
                                    domainList.Add(baseDomain);
                                }
                            }
                        }
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        Console.WriteLine($"[GetAllDomainListAsync] DomainUrl column not found in result set: {ex.Message}");
                        // SqlDataReader throws IndexOutOfRangeException when the result set has no
                        // DomainUrl column, which is true for every row, so the loop stops at once
                        // and the names gathered so far (none, on the first row) are returned.
                        break;
                    }
                }
                
                Console.WriteLine($"[GetAllDomainListAsync] Retrieved {domainList.Count} existing unique domains from database");
                if (domainList.Any())
                {
                    Console.WriteLine($"[GetAllDomainListAsync] Domain list: {string.Join(", ", domainList)}");
                }
                else
                {
                    Console.WriteLine("[GetAllDomainListAsync] No existing domains found in database");
                }
                
                await LogInformationAsync("All domain list retrieved successfully", new { domainCount = domainList.Count });
                // Base names only are returned, without the suffixes that were cut off.
                return domainList;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetAllDomainListAsync] ERROR: {ex.Message}");
                Console.WriteLine($"[GetAllDomainListAsync] Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"[GetAllDomainListAsync] Inner exception: {ex.InnerException.Message}");
                }
                await LogErrorAsync(ex, "Error fetching domain list");
                return new List<string>();
            }
        }

        /// <summary>
        /// Helper method to fetch domain list from a specific connection string
        /// </summary>
        private async Task<List<string>> GetDomainListFromConnectionAsync(string connectionString, string environmentName)
        {
            // Created before the try, yet the catch returns a new empty list, so names read before
            // a failure are discarded.
            var domainList = new List<string>();
            
            try
            {
                Console.WriteLine($"[GetDomainListFromConnectionAsync] Starting to fetch domain list from {environmentName} environment...");
                
                // A fresh SqlConnection per call keeps the three parallel reads from sharing one
                // connection, and using disposes it when the method ends.
                using var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
                await connection.OpenAsync();
                
                Console.WriteLine($"[GetDomainListFromConnectionAsync] {environmentName} connection opened successfully");
                
                using var command = connection.CreateCommand();
                command.CommandText = "[API].[GetDomainStepDetails]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                
                Console.WriteLine($"[GetDomainListFromConnectionAsync] Executing stored procedure [API].[GetDomainStepDetails] on {environmentName}");
                
                // Set default parameters (null to get all domain details)
                var userEmailIDParam = command.CreateParameter();
                userEmailIDParam.ParameterName = "@UserEmailID";
                // As in GetAllDomainListAsync, DBNull asks for rows for all users.
                userEmailIDParam.Value = DBNull.Value; // null to get all domains
                command.Parameters.Add(userEmailIDParam);
                
                using var reader = await command.ExecuteReaderAsync();
                
                Console.WriteLine($"[GetDomainListFromConnectionAsync] Reading results from {environmentName}...");
                
                // Read DomainUrl from the result set
                while (await reader.ReadAsync())
                {
                    try
                    {
                        if (reader["DomainUrl"] != DBNull.Value && !string.IsNullOrWhiteSpace(reader["DomainUrl"]?.ToString()))
                        {
                            var domainValue = reader["DomainUrl"].ToString();
                            // Extract base domain name (remove common domain suffixes)
                            if (!string.IsNullOrWhiteSpace(domainValue))
                            {
                                var baseDomain = domainValue;
                                var suffixes = new[] { ".hosting.example", ".learning.example", ".apphost.example", ".shortlink.example", ".shortlink-id.example" };
                                foreach (var suffix in suffixes)
                                {
                                    if (baseDomain.Contains(suffix))
                                    {
                                        // The suffix list and cutting rule match
                                        // GetAllDomainListAsync, so both methods give the same
                                        // base names for the same rows.
                                        baseDomain = baseDomain.Split(new[] { suffix }, StringSplitOptions.None)[0];
                                        break;
                                    }
                                }
                                
                                // Add unique domain to the list
                                if (!domainList.Contains(baseDomain, StringComparer.OrdinalIgnoreCase))
                                {
                                    domainList.Add(baseDomain);
                                }
                            }
                        }
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        Console.WriteLine($"[GetDomainListFromConnectionAsync] {environmentName} - DomainUrl column not found: {ex.Message}");
                        // A missing DomainUrl column ends the read for this database only and
                        // returns whatever was collected.
                        break;
                    }
                }
                
                Console.WriteLine($"[GetDomainListFromConnectionAsync] Retrieved {domainList.Count} unique domains from {environmentName}");
                await LogInformationAsync($"Domain list retrieved from {environmentName}", new { environmentName, domainCount = domainList.Count });
                
                return domainList;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetDomainListFromConnectionAsync] ERROR fetching from {environmentName}: {ex.Message}");
                // Errors are not rethrown: the caller awaits three of these calls together and
                // relies on each one finishing with a list, empty on failure.
                Console.WriteLine($"[GetDomainListFromConnectionAsync] Will continue with other environments despite this error");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"[GetDomainListFromConnectionAsync] Inner exception: {ex.InnerException.Message}");
                }
                await LogErrorAsync(ex, $"Error fetching domain list from {environmentName}");
                // The empty list keeps Task.WhenAll in the caller from faulting.
                return new List<string>();
            }
        }

        /// <summary>
        /// Retrieves all existing domain names from all environments (Dev, UAT, Production) 
        /// by executing GetDomainStepDetails SP on each environment
        /// </summary>
        /// <returns>Combined list of unique domain names from all environments</returns>
        public async Task<List<string>> GetAllDomainListFromAllEnvironmentsAsync()
        {
            try
            {
                Console.WriteLine("[GetAllDomainListFromAllEnvironmentsAsync] Starting to fetch domain list from all environments...");
                
                // Get connection strings
                var devConnectionString = _configuration.GetConnectionString("DevConnection") ?? string.Empty;
                // Replacing a missing connection string with "" lets the IsNullOrEmpty checks
                // below treat absent and empty settings alike.
                var uatConnectionString = _configuration.GetConnectionString("UATConnection") ?? string.Empty;
                var productionConnectionString = _configuration.GetConnectionString("ProductionConnection") ?? string.Empty;
                
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Connection strings retrieved:");
                // Only FOUND or NOT FOUND is printed, never the connection string.
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Dev: {(string.IsNullOrEmpty(devConnectionString) ? "NOT FOUND" : "FOUND")}");
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] UAT: {(string.IsNullOrEmpty(uatConnectionString) ? "NOT FOUND" : "FOUND")}");
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Production: {(string.IsNullOrEmpty(productionConnectionString) ? "NOT FOUND" : "FOUND")}");
                
                // Fetch domains from all environments in parallel
                var devTask = string.IsNullOrEmpty(devConnectionString) 
                    ? Task.FromResult(new List<string>()) 
                    : GetDomainListFromConnectionAsync(devConnectionString, "DEV");
                
                // Calling the helper starts its work at once, so the configured reads run side by
                // side; a missing setting gives an already finished empty list in its place.
                var uatTask = string.IsNullOrEmpty(uatConnectionString) 
                    ? Task.FromResult(new List<string>()) 
                    : GetDomainListFromConnectionAsync(uatConnectionString, "UAT");
                
                var productionTask = string.IsNullOrEmpty(productionConnectionString) 
                    ? Task.FromResult(new List<string>()) 
                    : GetDomainListFromConnectionAsync(productionConnectionString, "PRODUCTION");
                
                // WhenAll waits for all three; since the helper catches its own errors, one
                // database failing still leaves the other two results.
                await Task.WhenAll(devTask, uatTask, productionTask);
                
                // The tasks are already complete here, so these awaits just take their results.
                var devDomains = await devTask;
                var uatDomains = await uatTask;
                var productionDomains = await productionTask;
                
                // Combine all domains and remove duplicates
                var allDomains = new List<string>();
                // Ignoring case matches the per-database dedup: DEV "Shop" and UAT "shop" keep
                // only "Shop". The list gives the order, the set gives the check.
                var uniqueDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                
                // Add from Dev
                foreach (var domain in devDomains)
                {
                    // HashSet.Add returns false for a name already present, so the first
                    // occurrence in DEV, then UAT, then PRODUCTION order is the one kept; for
                    // example DEV ["Shop"] and UAT ["shop","blog"] give ["Shop","blog"].
                    if (uniqueDomains.Add(domain))
                    {
                        allDomains.Add(domain);
                    }
                }
                
                // Add from UAT
                foreach (var domain in uatDomains)
                {
                    if (uniqueDomains.Add(domain))
                    {
                        allDomains.Add(domain);
                    }
                }
                
                // Add from Production
                foreach (var domain in productionDomains)
                {
                    if (uniqueDomains.Add(domain))
                    {
                        allDomains.Add(domain);
                    }
                }
                
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Combined results:");
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Dev: {devDomains.Count} domains");
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] UAT: {uatDomains.Count} domains");
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Production: {productionDomains.Count} domains");
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Total unique domains across all environments: {allDomains.Count}");
                
                if (allDomains.Any())
                {
                    Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Domain list: {string.Join(", ", allDomains)}");
                }
                
                await LogInformationAsync("Domain list retrieved from all environments successfully", 
                    new { devCount = devDomains.Count, uatCount = uatDomains.Count, productionCount = productionDomains.Count, totalUnique = allDomains.Count });
                
                // The result is empty when no connection string is configured or every read
                // failed, which looks the same as no existing domains.
                return allDomains;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] ERROR: {ex.Message}");
                Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"[GetAllDomainListFromAllEnvironmentsAsync] Inner exception: {ex.InnerException.Message}");
                }
                await LogErrorAsync(ex, "Error fetching domain list from all environments");
                // Reached only by an error outside the helpers, such as reading configuration or
                // writing to the console.
                return new List<string>();
            }
        }

        /// <summary>
        /// After the OTP: caches the existing domain names for the session, so platform-name generation can leave them out
        /// </summary>
        public async Task CacheExistingDomainsAsync(string sessionId, string openAIKey, DynamicStepModel[]? formData)
        {
            // This call catches its own errors, so a failed lookup still returns an empty list,
            // and that empty list is what gets cached.
            var domains = await GetAllDomainListFromAllEnvironmentsAsync();
            // The stored names are base names with the suffix already cut, such as "shop", not
            // "shop.hosting.example".
            PlatformNameCache.StoreDomains(sessionId, domains);
            // formData is only read here, to log how many of its entries are non-null; 0 is logged
            // when it is null.
            await LogInformationAsync("Existing domains cached after OTP", new { sessionId, count = domains.Count, steps = formData?.Count(s => s != null) ?? 0 });
        }
    }
}
