using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Models;
using SubdomainPlatform.Services.Interfaces;

namespace SubdomainPlatform.Controllers.Base
{
    /// <summary>
    /// Services and error results shared by the site's controllers.
    /// </summary>
    public abstract class BaseController : Controller
    {
        protected readonly ILogger _logger;
        protected readonly IUserService _userService;
        protected readonly IFormService _formService;

        protected BaseController(ILogger logger, IUserService userService, IFormService formService)
        {
            _logger = logger;
            _userService = userService;
            _formService = formService;
        }

        /// <summary>Runs the action; an exception is logged under the operation's name and answered with a 500 error body.</summary>
        protected async Task<IActionResult> HandleExceptionAsync(Func<Task<IActionResult>> action, string operationName)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in {Operation}", operationName);
                return ApiInternalError($"An error occurred in {operationName}.");
            }
        }

        protected IActionResult ApiValidationError(string message)
        {
            return BadRequest(ApiError.Create(ErrorCodes.ValidationError, message, HttpContext.TraceIdentifier));
        }

        protected IActionResult ApiInternalError(string message)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, ApiError.Create(ErrorCodes.InternalError, message, HttpContext.TraceIdentifier));
        }

        protected IActionResult HandleValidationError(string message)
        {
            ModelState.AddModelError(string.Empty, message);
            return ApiValidationError(message);
        }

        /// <summary>The TempData value under the key, kept for the next request; JSON text is read into T.</summary>
        protected T? GetCurrentTempData<T>(string key)
        {
            var value = TempData.Peek(key);
            if (value is T typed)
                return typed;
            return value is string json && !string.IsNullOrEmpty(json) ? JsonSerializer.Deserialize<T>(json) : default;
        }
    }
}
