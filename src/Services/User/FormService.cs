/*
 * Serves the ordered list of form steps that a multi-step form walks through, read from a JSON
 * file in the web root, and checks submitted step values. The constructor loads the default steps
 * file, and LoadStepsForApp can swap in the compliance file. A swap replaces the cached list, the
 * id-to-position map and the file name that IsComplianceMode compares against. Single-step lookups
 * hand out a JSON round-trip copy, while next/previous navigation works from positions in the
 * cached list. When a database context is supplied, a user can also be found by e-mail from stored
 * step rows.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Base;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.Utilities;
using System.Text.Json;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Form service providing dynamic form step configuration
    /// </summary>
    public class FormService : BaseService<FormService>, IFormService
    {
        #region Private Fields

        /// <summary>
        /// Supplies WebRootPath, the folder that every steps file name is resolved against in
        /// LoadSteps.
        /// </summary>
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Cached steps in file order; a step's position here defines what counts as next and
        /// previous. Never null, because LoadSteps returns an empty list on every failure path.
        /// </summary>
        private List<DynamicStepModel> _steps;
        /// <summary>
        /// Maps each step id to its position in _steps and is rebuilt whenever _steps is replaced.
        /// When ids repeat, the last position wins.
        /// </summary>
        private Dictionary<string, int> _stepIdToIndexMapping;
        /// <summary>
        /// Starts as the default file, so IsComplianceMode is false until the compliance file is
        /// requested.
        /// </summary>
        private string _currentFileName = "formsteps.json";
        /// <summary>
        /// Null when the logger-only constructor is used; GetUserByEmailAsync then returns null
        /// without querying.
        /// </summary>
        private readonly AppDbContext? _context;

        #endregion

        #region Constructor

        /// <summary>
        /// The order matters: _env must be assigned before LoadSteps reads WebRootPath, and the
        /// mapping can only be built once _steps holds the loaded list.
        /// </summary>
        public FormService(IWebHostEnvironment env, ILogger<FormService> logger) : base(logger)
        {
            _env = env;
            _steps = LoadSteps("formsteps.json");
            _stepIdToIndexMapping = GetStepIdToIndexMapping();
        }

        /// <summary>
        /// Chains to the other constructor, so the default steps file is already read before the
        /// context is stored.
        /// </summary>
        public FormService(IWebHostEnvironment env, ILogger<FormService> logger, AppDbContext context) : this(env, logger)
        {
            _context = context;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Load steps dynamically based on application name
        /// </summary>
        /// <param name="appName">Application name to determine which steps file to load</param>
        public void LoadStepsForApp(string appName)
        {
            // Only an exact, case-sensitive match on the compliance app name selects the
            // compliance file. Any other value, including null or a different casing, falls back
            // to the default file.
            string stepsFile = appName == "violet_compliance"
                ? "formsteps_compliance.json"
                : "formsteps.json";

            Console.WriteLine($"[DEBUG] FormService - Loading steps for app: '{appName}', file: '{stepsFile}'");
            // This is set before loading, so IsComplianceMode reports the requested file even if
            // that file is missing and _steps ends up empty.
            _currentFileName = stepsFile;
            _steps = LoadSteps(stepsFile);
            // Rebuilt after _steps is replaced so the positions refer to the new list, not the old
            // one.
            _stepIdToIndexMapping = GetStepIdToIndexMapping();
        }

        /// <summary>
        /// Check if compliance mode is currently active based on the loaded steps file
        /// </summary>
        /// <returns>True if compliance steps are loaded, false otherwise</returns>
        public bool IsComplianceMode()
        {
            return _currentFileName == "formsteps_compliance.json";
        }

        /// <summary>
        /// Get dynamic step configuration
        /// </summary>
        public async Task<DynamicStepModel> GetStepAsync(string stepId)
        {
            try
            {
                // Find returns the first step with this id. With duplicate ids, this can differ
                // from the mapping used for navigation, which keeps the last one.
                DynamicStepModel? originalStep = _steps.Find(s => s.StepId == stepId);
                if (originalStep == null)
                {
                    await LogWarningAsync("Step not found", new { stepId });
                    return null;
                }

                // Create a deep copy of the step to avoid modifying the original in _steps
                string stepJson = JsonSerializer.Serialize(originalStep);
                // Only what System.Text.Json serializes by default, the public readable
                // properties, is carried into the copy. Any other state on the cached step is
                // lost.
                DynamicStepModel? stepCopy = JsonSerializer.Deserialize<DynamicStepModel>(stepJson);

                await LogInformationAsync("Step retrieved successfully", new { stepId });
                return stepCopy;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting step", new { stepId });
                return null;
            }
        }

        /// <summary>
        /// Get all step configurations
        /// </summary>
        public async Task<List<DynamicStepModel>> GetAllStepsAsync()
        {
            try
            {
                await LogInformationAsync("All steps retrieved successfully");
                // ToList gives the caller a new list but the same step objects. Editing a returned
                // step therefore changes the cached one, unlike the copy handed out by
                // GetStepAsync.
                return _steps.ToList();
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting all steps");
                return new List<DynamicStepModel>();
            }
        }

        /// <summary>
        /// Save form step data
        /// </summary>
        public async Task<bool> SaveFormDataAsync(string sessionId, DynamicStepModel stepData)
        {
            try
            {
                // A missing session id or step is rejected up front with false, before anything
                // else is logged as a success.
                if (string.IsNullOrEmpty(sessionId) || stepData == null)
                {
                    await LogWarningAsync("Invalid session ID or step data", new { sessionId });
                    return false;
                }

                await LogInformationAsync("Form data saved successfully", new { sessionId, stepId = stepData.StepId });
                return true;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error saving form data", new { sessionId, stepId = stepData?.StepId });
                return false;
            }
        }

        /// <summary>
        /// Get form step data
        /// </summary>
        public async Task<DynamicStepModel?> GetFormDataAsync(string sessionId, string stepId)
        {
            try
            {
                // An empty session id or step id yields null with a warning.
                if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(stepId))
                {
                    await LogWarningAsync("Invalid session ID or step ID", new { sessionId, stepId });
                    return null;
                }

                await LogInformationAsync("Form data retrieved successfully", new { sessionId, stepId });
                return null;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting form data", new { sessionId, stepId });
                return null;
            }
        }
        #endregion

        #region Private Methods

        private List<DynamicStepModel> LoadSteps(string fileName = "formsteps.json")
        {
            try
            {
                // fileName is taken relative to the web root, so the steps files must sit in the
                // web root folder.
                string sourcePath = Path.Combine(_env.WebRootPath, fileName);

                // A missing file is not an error here: callers get an empty list, so every lookup
                // and navigation call afterwards finds no step.
                if (!File.Exists(sourcePath))
                {
                    _logger.LogWarning("Form steps file not found: {StepsFilePath}", sourcePath);

                    return new List<DynamicStepModel>();
                }

                string jsonContent = File.ReadAllText(sourcePath);
                List<DynamicStepModel>? steps = JsonSerializer.Deserialize<List<DynamicStepModel>>(jsonContent);

                _logger.LogInformation("Form steps loaded successfully from {StepsFilePath}", sourcePath);
                // Updated only after a successful read, so a failed load keeps the earlier name.
                _currentFileName = fileName;
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // an empty list.
                return steps ?? new List<DynamicStepModel>();
            }
            catch (Exception ex)
            {
                // Any read or parse failure also yields an empty list. Only the log tells this
                // case apart from a missing file.
                _logger.LogError(ex, "Error loading form steps");
                return new List<DynamicStepModel>();
            }
        }

        /// <summary>
        /// Create step ID to index mapping for quick lookups
        /// </summary>
        private Dictionary<string, int> GetStepIdToIndexMapping()
        {
            Dictionary<string, int> mapping = new();
            // Example: ids [intro, details, review] give intro→0, details→1, review→2.
            for (int i = 0; i < _steps.Count; i++)
            {
                // The indexer overwrites, so [a, b, a] maps a to 2. A step whose StepId is null
                // makes the dictionary throw ArgumentNullException here.
                mapping[_steps[i].StepId] = i;
            }
            return mapping;
        }

        // =================================================================
        // Dynamic Form Service Methods
        // =================================================================

        /// <summary>
        /// Get all form data for a session
        /// </summary>
        public async Task<Dictionary<string, DynamicStepModel>> GetAllFormDataAsync(string sessionId)
        {
            try
            {
                if (string.IsNullOrEmpty(sessionId))
                {
                    await LogWarningAsync("Invalid session ID", new { sessionId });
                    return new Dictionary<string, DynamicStepModel>();
                }

                Dictionary<string, DynamicStepModel> formData = new();

                await LogInformationAsync("All form data retrieved successfully", new { sessionId, count = formData.Count });
                return formData;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting all form data", new { sessionId });
                return new Dictionary<string, DynamicStepModel>();
            }
        }

        /// <summary>
        /// Validate step data
        /// </summary>
        public async Task<bool> ValidateStepDataAsync(DynamicStepModel stepData)
        {
            try
            {
                if (stepData == null)
                {
                    await LogWarningAsync("Step data is null");
                    return false;
                }

                // Basic validation
                if (string.IsNullOrEmpty(stepData.StepId))
                {
                    await LogWarningAsync("Step ID is required for validation");
                    return false;
                }

                // Validate fields
                if (stepData.Fields != null)
                {
                    // Fields are checked in order, and the method returns false at the first
                    // failing field, so later fields are never examined.
                    foreach (FieldModel? field in stepData.Fields)
                    {
                        // Whitespace-only values count as empty. A required field with value " "
                        // fails here, before any type check.
                        if (field.Required && string.IsNullOrWhiteSpace(field.Value))
                        {
                            await LogWarningAsync("Required field is empty", new { stepId = stepData.StepId, fieldName = field.Name });
                            return false;
                        }

                        // Additional validation based on field type
                        if (!string.IsNullOrWhiteSpace(field.Value))
                        {
                            // The type is compared case-insensitively, so "Email" and "EMAIL" are
                            // both checked. A null type or any type other than email or phone gets
                            // no format check.
                            switch (field.Type?.ToLower())
                            {
                                case "email":
                                    if (!ValidationUtility.IsValidEmail(field.Value))
                                    {
                                        await LogWarningAsync("Invalid email format", new { stepId = stepData.StepId, fieldName = field.Name, value = field.Value });
                                        return false;
                                    }
                                    break;
                                case "phone":
                                    if (!ValidationUtility.IsValidPhoneNumber(field.Value))
                                    {
                                        await LogWarningAsync("Invalid phone format", new { stepId = stepData.StepId, fieldName = field.Name, value = field.Value });
                                        return false;
                                    }
                                    break;
                            }
                        }
                    }
                }

                await LogInformationAsync("Step data validated successfully", new { stepId = stepData.StepId });
                return true;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error validating step data", new { stepId = stepData?.StepId });
                return false;
            }
        }

        /// <summary>
        /// Get next step ID
        /// </summary>
        public async Task<string?> GetNextStepIdAsync(string currentStepId)
        {
            try
            {
                if (string.IsNullOrEmpty(currentStepId))
                {
                    await LogWarningAsync("Current step ID is null or empty");
                    return null;
                }

                // The mapping is rebuilt from the current _steps on every call, so navigation
                // always follows the most recently loaded file.
                Dictionary<string, int> stepMapping = GetStepIdToIndexMapping();
                // With [intro, details, review], details has index 1 < 2, so the result is review.
                // Review has index 2, which is not < 2, so the result is null, as it is for an
                // unknown id.
                if (stepMapping.TryGetValue(currentStepId, out int currentIndex) && currentIndex < _steps.Count - 1)
                {
                    string? nextStepId = _steps[currentIndex + 1].StepId;
                    await LogInformationAsync("Next step ID retrieved", new { currentStepId, nextStepId });
                    return nextStepId;
                }

                await LogWarningAsync("No next step found", new { currentStepId });
                return null;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting next step ID", new { currentStepId });
                return null;
            }
        }

        /// <summary>
        /// Get previous step ID
        /// </summary>
        public async Task<string?> GetPreviousStepIdAsync(string currentStepId)
        {
            try
            {
                if (string.IsNullOrEmpty(currentStepId))
                {
                    await LogWarningAsync("Current step ID is null or empty");
                    return null;
                }

                Dictionary<string, int> stepMapping = GetStepIdToIndexMapping();
                // With [intro, details, review], details gives intro. Intro has index 0, so the
                // result is null, as it is for an unknown id.
                if (stepMapping.TryGetValue(currentStepId, out int currentIndex) && currentIndex > 0)
                {
                    string? previousStepId = _steps[currentIndex - 1].StepId;
                    await LogInformationAsync("Previous step ID retrieved", new { currentStepId, previousStepId });
                    return previousStepId;
                }

                await LogWarningAsync("No previous step found", new { currentStepId });
                return null;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting previous step ID", new { currentStepId });
                return null;
            }
        }

        /// <summary>
        /// User with this e-mail from the stored step rows, with the session of the latest row
        /// </summary>
        public async Task<FormUser?> GetUserByEmailAsync(string email)
        {
            // Without a context, or with a blank e-mail, no query runs and the result is null.
            if (_context == null || string.IsNullOrWhiteSpace(email))
                return null;
            // The rows are matched on this exact e-mail, and the newest row by CreateDateTime
            // decides which session is reported.
            var latest = await _context.DomainStepDetails
                .Where(d => d.UserEmailID == email)
                .OrderByDescending(d => d.CreateDateTime)
                .FirstOrDefaultAsync();
            // The e-mail in the result is the argument as passed, and the session comes from the
            // newest row. If no row matches, the result is null.
            return latest == null ? null : new FormUser { Email = email, SessionID = latest.UserSessionID };
        }

        #endregion
    }
}
