/*
 * Mails the most recent plain OTP stored for a user of a domain, with subject and body chosen by
 * event identifier. Returns false without sending when no OTP is found. SMTP errors surface from
 * Send. One SmtpClient is created per instance and disposed with it.
 */
using System.Data;
using System.Net.Mail;
using Violet.API.DataHelper;

namespace Violet.API.DataAccessLayer.Communication
{
    /// <summary>
    /// Sends event mails to a user over SMTP (settings Smtp:Host/Port/From); the login OTP is the one [API].[UserOTPRequest] stored
    /// </summary>
    public class CommunicationDataAccessLayer : IDisposable
    {
        private readonly IConfiguration _configuration;
        private readonly SmtpClient _smtp;

        public CommunicationDataAccessLayer(IConfiguration configuration)
        {
            _configuration = configuration;
            // The port defaults to 25 when Smtp:Port is unset.
            _smtp = new SmtpClient(configuration["Smtp:Host"], configuration.GetValue("Smtp:Port", 25));
        }

        public bool SendCommunicationToUser(string eventIdentifier, long refUserId, long refDomainId, string email)
        {
            var parameters = new DataHelper.DataHelper.DBParameterCollection
            {
                new DataHelper.DataHelper.DBParameter("@Ref_Domain_ID", refDomainId, DbType.Int64),
                new DataHelper.DataHelper.DBParameter("@UserEmail", email, DbType.String)
            };
            // Takes the newest row by Id and matches the email case-insensitively through lower().
            // A null or DBNull result converts to an empty string, so the method returns false.
            var otp = Convert.ToString(new DataHelper.DataHelper.MSSqlDBHelper(_configuration).ExecuteScalar(LatestOtpQuery, parameters, CommandType.Text));
            if (string.IsNullOrEmpty(otp))
                return false;
            // The login event gets its own text; any other identifier gets a generic notice with
            // the code.
            var (subject, body) = eventIdentifier switch
            {
                "EVT_USER_LOGIN_WITH_OTP" => ("Your login code", $"Your one-time password is {otp}. Enter it on the verification step to continue."),
                _ => ($"Notification {eventIdentifier}", $"Your code is {otp}.")
            };
            // A missing Smtp:From setting makes this constructor throw.
            using var message = new MailMessage(_configuration["Smtp:From"]!, email, subject, body);
            _smtp.Send(message);
            return true;
        }

        private const string LatestOtpQuery = "SELECT TOP 1 o.PlainOTP FROM API.UserOTP o JOIN API.Users u ON u.Ref_User_ID = o.Ref_User_ID " +
            "WHERE u.Ref_Domain_ID = @Ref_Domain_ID AND lower(u.UserEmail) = lower(@UserEmail) ORDER BY o.Id DESC";

        public void Dispose() => _smtp.Dispose();
    }
}
