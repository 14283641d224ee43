/*
 * Carries out user data operations against SQL Server stored procedures through the DataHelper DB
 * helper: reading domain switch values, signing users up with their master-data mappings, and
 * issuing and validating one-time passwords. Passwords and OTPs are encrypted with a per-domain
 * key that ClsCommon supplies before storage. Stored OTPs are decrypted with the same key for
 * comparison. SendOTPAsync and ValidateUserAsync wrap the lower-level OTP methods for domain 1 and
 * turn their string results into booleans. Each synchronous ExecuteScalar call runs inside
 * Task.Run, and logging goes through the base service's helpers.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Security.Cryptography;
using Violet.API.DataAccessLayer.Common;
using DataHelper = Violet.API.DataHelper.DataHelper;
using Violet.API.Security;
using SubdomainPlatform.Models.Entities;

namespace SubdomainPlatform.Services.User
{
    /// <summary>
    /// Service for user-related operations
    /// </summary>
    public class UserService : Base.BaseService<UserService>, Interfaces.IUserService
    {
        private readonly IConfiguration _configuration;

        public UserService(IConfiguration configuration, ILogger<UserService> logger) : base(logger)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the stored procedure's scalar result as a string. Convert.ToString turns a null
        /// result into an empty string, so callers get "" rather than null when no switch matches.
        /// </summary>
        public async Task<string> GetDomainSwitchValueAsync(long domainId, string switchName)
        {
            try
            {
                var paramCol = new DataHelper.DBParameterCollection();
                paramCol.Add(new DataHelper.DBParameter("@Ref_Domain_ID", domainId, DbType.Int64));
                paramCol.Add(new DataHelper.DBParameter("@Label_Control_Name", switchName, DbType.String));

                var objDBHelper = new DataHelper.MSSqlDBHelper(_configuration);
                // ExecuteScalar is synchronous, so Task.Run moves the database call off the
                // calling thread.
                var result = await Task.Run(() => 
                    Convert.ToString(objDBHelper.ExecuteScalar("[API].[GetDomainSwitchValue]", paramCol, CommandType.StoredProcedure)));

                await LogInformationAsync("Domain switch value retrieved successfully", new { DomainId = domainId, SwitchName = switchName });
                
                return result;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error getting domain switch value", new { DomainId = domainId, SwitchName = switchName });
                throw;
            }
        }

        /// <summary>
        /// Inserts the user through UserSignUp and reads back a user ID. A positive ID means the
        /// user was created, so the master-data mappings are imported and "UserAdded" is returned.
        /// Otherwise "UserExists" is returned with the non-positive ID as given.
        /// </summary>
        public async Task<(long UserId, string Status)> UserSignUpAsync(UserProfile userProfile)
        {
            try
            {
                using var objCommon = new ClsCommon(_configuration);

                var paramCol = new DataHelper.DBParameterCollection();
                paramCol.Add(new DataHelper.DBParameter("@Ref_Domain_ID", userProfile.Ref_Domain_ID, DbType.Int64, ParameterDirection.Input));
                // An empty UserCode falls back to the email, so a profile with only an email still
                // gets a user code.
                paramCol.Add(new DataHelper.DBParameter("@UserCode", string.IsNullOrEmpty(userProfile.UserCode) ? userProfile.Email : userProfile.UserCode, DbType.String, ParameterDirection.Input));
                paramCol.Add(new DataHelper.DBParameter("@UserEmail", userProfile.Email, DbType.String, ParameterDirection.Input));
                paramCol.Add(new DataHelper.DBParameter("@FirstName", userProfile.FirstName, DbType.String, ParameterDirection.Input));
                paramCol.Add(new DataHelper.DBParameter("@LastName", userProfile.LastName, DbType.String, ParameterDirection.Input));
                paramCol.Add(new DataHelper.DBParameter("@MobileNumber", userProfile.MobileNumber, DbType.String, ParameterDirection.Input));
                // Without a password, the literal "DomainConfig" is sent instead of an encrypted
                // value. Otherwise the password is encrypted with the key for the profile's
                // domain.
                paramCol.Add(new DataHelper.DBParameter("@UserPassword", string.IsNullOrEmpty(userProfile.User_Password) ? "DomainConfig" : Violet.API.Security.ClsEncryption.EncryptString(userProfile.User_Password, objCommon.GetEncryptionKey(userProfile.Ref_Domain_ID)), DbType.String, ParameterDirection.Input));
                paramCol.Add(new DataHelper.DBParameter("@IsOTPRequired", userProfile.IsOTPRequired, DbType.Boolean, ParameterDirection.Input));

                var objDBHelper = new DataHelper.MSSqlDBHelper(_configuration);
                // A null scalar converts to 0, which the check below reports as an existing user.
                long UserID = await Task.Run(() => 
                    Convert.ToInt64(objDBHelper.ExecuteScalar("[API].[UserSignUp]", paramCol, CommandType.StoredProcedure)));

                if (UserID > 0)
                {
                    if (userProfile.UserMasters != null)
                    {
                        // The mappings run one after another on the calling thread, reusing the
                        // same DB helper. Each result is discarded, and a failure here propagates
                        // out of the method after the user row already exists.
                        userProfile.UserMasters.ForEach(Mapping =>
                        {
                            var mappingParamCol = new DataHelper.DBParameterCollection();
                            mappingParamCol.Add(new DataHelper.DBParameter("@Ref_Domain_ID", userProfile.Ref_Domain_ID, DbType.Int64, ParameterDirection.Input));
                            mappingParamCol.Add(new DataHelper.DBParameter("@Ref_User_ID", UserID, DbType.Int64, ParameterDirection.Input));
                            mappingParamCol.Add(new DataHelper.DBParameter("@UserMaster", Mapping.UserMaster_Name, DbType.String, ParameterDirection.Input));
                            mappingParamCol.Add(new DataHelper.DBParameter("@UserMasterData", Mapping.UserMasterData_Name, DbType.String, ParameterDirection.Input));

                            _ = objDBHelper.ExecuteScalar("[API].[ImportUserMasterMapping]", mappingParamCol, CommandType.StoredProcedure);
                        });
                    }

                    await LogInformationAsync("User signed up successfully", new { UserId = UserID, Email = userProfile.Email });
                    return (UserID, "UserAdded");
                }
                else
                {
                    await LogWarningAsync("User already exists", new { Email = userProfile.Email });
                    return (UserID, "UserExists");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends the OTP request and always returns a string instead of throwing. It returns the
        /// procedure's text, a "No user found..." message, or "Error: " followed by the exception
        /// message, which SendOTPAsync then inspects.
        /// </summary>
        public async Task<string> UserOTPRequest(ClsOTPRequest ObjRequest)
        {
            try
            {
                using var objCommon = new ClsCommon(_configuration);
                var paramCol = new DataHelper.DBParameterCollection();
                paramCol.Add(new DataHelper.DBParameter("@Ref_Domain_ID", ObjRequest.Ref_Domain_ID, DbType.Int64));
                paramCol.Add(new DataHelper.DBParameter("@UserEmail", ObjRequest.UserEmail, DbType.String));
                paramCol.Add(new DataHelper.DBParameter("@UserCode", ObjRequest.UserCode, DbType.String));
                // The OTP is passed both encrypted with the domain key and as plain text, as the
                // stored procedure takes both parameters.
                paramCol.Add(new DataHelper.DBParameter("@OTP", ClsEncryption.EncryptString(ObjRequest.PlainOTP, objCommon.GetEncryptionKey(ObjRequest.Ref_Domain_ID)), DbType.String));
                paramCol.Add(new DataHelper.DBParameter("@PlainOTP", ObjRequest.PlainOTP, DbType.String));
                paramCol.Add(new DataHelper.DBParameter("@EventIdentifier", ObjRequest.EventIdentifier, DbType.String));
                paramCol.Add(new DataHelper.DBParameter("@Flag", ObjRequest.Flag, DbType.String));

                var objDBHelper = new DataHelper.MSSqlDBHelper(_configuration);
                
                return await Task.Run(() => 
                {
                    try
                    {
                        var scalarResult = objDBHelper.ExecuteScalar("[API].[UserOTPRequest]", paramCol, CommandType.StoredProcedure);
                        
                        // A null or DBNull result means the procedure matched no user.
                        if (scalarResult == null || scalarResult == DBNull.Value)
                        {
                            return "No user found with this code or email.";
                        }
                        
                        return Convert.ToString(scalarResult);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // An IndexOutOfRangeException from the data layer is treated the same as
                        // finding no user.
                        return "No user found with this code or email.";
                    }
                    catch (Exception ex)
                    {
                        return $"Error: {ex.Message}";
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures before the database call, such as obtaining the encryption key.
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Fetches the stored encrypted OTP for a user and compares it, after decryption, with the
        /// submitted OTP. It returns "true" or "false", the procedure's own message when that
        /// message contains "Maximum", or "InvalidRequest" when no identifier was given.
        /// </summary>
        public async Task<string> ValidateUserOTP(ClsOTPRequest ObjRequest)
        {
            try
            {
                // A request qualifies with an email, a user code, or a field value paired with a
                // non-null field code.
                if (!string.IsNullOrEmpty(ObjRequest.UserEmail) || !string.IsNullOrEmpty(ObjRequest.UserCode) || 
                    (!string.IsNullOrEmpty(ObjRequest.UserFieldValue) && ObjRequest.UserFieldCode != null))
                {
                    var paramCol = new DataHelper.DBParameterCollection();
                    paramCol.Add(new DataHelper.DBParameter("@Ref_Domain_ID", ObjRequest.Ref_Domain_ID, DbType.Int64));
                    paramCol.Add(new DataHelper.DBParameter("@UserEmail", ObjRequest.UserEmail, DbType.String));
                    paramCol.Add(new DataHelper.DBParameter("@UserCode", ObjRequest.UserCode, DbType.String));
                    paramCol.Add(new DataHelper.DBParameter("@UserFieldValue", ObjRequest.UserFieldValue, DbType.String));
                    paramCol.Add(new DataHelper.DBParameter("@UserFieldCode", ObjRequest.UserFieldCode, DbType.String));

                    var objDBHelper = new DataHelper.MSSqlDBHelper(_configuration);
                    var userResult = await Task.Run(() => 
                        Convert.ToString(objDBHelper.ExecuteScalar("[API].[ValidateUserOTP]", paramCol, CommandType.StoredProcedure)));

                    // A result containing "Maximum" is passed through as-is instead of being
                    // decrypted.
                    if (userResult.Contains("Maximum"))
                    {
                        return userResult;
                    }
                    else
                    {
                        using (var objCommon = new ClsCommon(_configuration))
                        {
                            // The comparison is exact and case-sensitive after decryption with the
                            // key for the request's domain.
                            var storedOTP = Violet.API.Security.ClsEncryption.DecryptString(userResult, objCommon.GetEncryptionKey(ObjRequest.Ref_Domain_ID));
                            return storedOTP == ObjRequest.OTP ? "true" : "false";
                        }
                    }
                }
                else
                {
                    return "InvalidRequest";
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region Interface Implementations

        /// <summary>
        /// Succeeds only when the shared validation utility accepts the email. An exception is
        /// logged and reported as false.
        /// </summary>
        public async Task<bool> ValidateEmailAsync(string email)
        {
            try
            {
                if (!Utilities.ValidationUtility.IsValidEmail(email))
                    return false;

                await LogInformationAsync("Email validation successful", new { Email = email });
                return true;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error validating email", new { Email = email });
                return false;
            }
        }

        /// <summary>
        /// Generates a fresh OTP and asks the database to record it for domain 1, using the email
        /// as both email and user code and the session ID as the event identifier.
        /// </summary>
        public async Task<bool> SendOTPAsync(string email, string sessionId)
        {
            try
            {
                if (!Utilities.ValidationUtility.IsValidEmail(email))
                    return false;

                var otp = GenerateOTP();
                
                var request = new ClsOTPRequest
                {
                    Ref_Domain_ID = 1,
                    UserEmail = email,
                    UserCode = email,
                    PlainOTP = otp,
                    EventIdentifier = sessionId,
                    Flag = "SEND"
                };

                var result = await UserOTPRequest(request);
                
                // UserOTPRequest never throws, so success is inferred from its text: only a result
                // containing "successfully" or "sent" counts.
                if (result.Contains("successfully") || result.Contains("sent"))
                {
                    await LogInformationAsync("OTP sent successfully", new { Email = email, SessionId = sessionId });
                    return true;
                }

                await LogWarningAsync("Failed to send OTP", new { Email = email, SessionId = sessionId, Result = result });
                return false;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error sending OTP", new { Email = email, SessionId = sessionId });
                return false;
            }
        }

        private string GenerateOTP()
        {
            // GetInt32's upper bound is exclusive, so the code falls between 100000 and 999998 and
            // is always six digits.
            return RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        }

        /// <summary>
        /// Checks only the OTP's format through the validation utility, with no database lookup.
        /// The log records the length but not the value.
        /// </summary>
        public async Task<bool> ValidateOTPAsync(string otp)
        {
            try
            {
                if (!Utilities.ValidationUtility.IsValidOTP(otp))
                    return false;

                await LogInformationAsync("OTP validation successful", new { OtpLength = otp?.Length ?? 0 });
                return true;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error validating OTP", new { OtpLength = otp?.Length ?? 0 });
                return false;
            }
        }

        /// <summary>
        /// Checks the format of both the email and the OTP, then checks the OTP against the stored
        /// value for domain 1. Only the exact result "true" counts as success.
        /// </summary>
        public async Task<bool> ValidateUserAsync(string email, string otp)
        {
            try
            {
                if (!Utilities.ValidationUtility.IsValidEmail(email) || !Utilities.ValidationUtility.IsValidOTP(otp))
                    return false;

                // Each call gets a new GUID as its event identifier. ValidateUserOTP reads only
                // the domain, email, code, field values and OTP, so the identifier and flag do not
                // affect the check.
                var request = new ClsOTPRequest
                {
                    Ref_Domain_ID = 1,
                    UserEmail = email,
                    UserCode = email,
                    OTP = otp,
                    EventIdentifier = Guid.NewGuid().ToString(),
                    Flag = "VALIDATE"
                };

                var result = await ValidateUserOTP(request);
                
                if (result == "true")
                {
                    await LogInformationAsync("User validation successful", new { Email = email });
                    return true;
                }

                await LogWarningAsync("User validation failed", new { Email = email, Result = result });
                return false;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(ex, "Error validating user", new { Email = email });
                return false;
            }
        }

        #endregion
    }
}
