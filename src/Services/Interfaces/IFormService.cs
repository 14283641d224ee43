using SubdomainPlatform.Models.User;

namespace SubdomainPlatform.Services.Interfaces
{
    /// <summary>
    /// Step lookups and saved form data return null when nothing matches the step or session id.
    /// Next and previous step ids are nullable, so null marks that no step exists in that
    /// direction.
    /// </summary>
    public interface IFormService
    {
        /// <summary>
        /// Get step data by step ID
        /// </summary>
        Task<DynamicStepModel?> GetStepAsync(string stepId);

        /// <summary>
        /// Get all available steps
        /// </summary>
        Task<List<DynamicStepModel>> GetAllStepsAsync();

        /// <summary>
        /// Save form data for a session
        /// </summary>
        Task<bool> SaveFormDataAsync(string sessionId, DynamicStepModel stepData);

        /// <summary>
        /// Get saved form data for a session
        /// </summary>
        Task<DynamicStepModel?> GetFormDataAsync(string sessionId, string stepId);

        /// <summary>
        /// Get all form data for a session
        /// </summary>
        Task<Dictionary<string, DynamicStepModel>> GetAllFormDataAsync(string sessionId);

        /// <summary>
        /// Validate step data
        /// </summary>
        Task<bool> ValidateStepDataAsync(DynamicStepModel stepData);

        /// <summary>
        /// Get next step ID based on current step
        /// </summary>
        Task<string?> GetNextStepIdAsync(string currentStepId);

        /// <summary>
        /// Get previous step ID based on current step
        /// </summary>
        Task<string?> GetPreviousStepIdAsync(string currentStepId);

        /// <summary>
        /// Load steps for a specific application name
        /// </summary>
        void LoadStepsForApp(string appName);

        /// <summary>
        /// Detects whether the current mode is compliance (infra / governance) rather than catalog.
        /// </summary>
        bool IsComplianceMode();
    
        /// <summary>
        /// The stored user with this e-mail and the session of their latest step row, or null
        /// </summary>
        Task<FormUser?> GetUserByEmailAsync(string email);
    }
}
