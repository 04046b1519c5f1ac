/*
 * Issues, validates and rotates GUID session tokens stored as MobileToken rows, and wraps endpoint
 * results in a generic envelope that carries the current token back to the client. An endpoint
 * calls APIResult<T>.ValidateToken first: a null return means the request token exists and has not
 * expired, and the caller's user id has been placed on HttpContext. Success and Failure then read
 * the same request token and, unless cycling is disabled, swap it for a fresh one with a 28-day
 * lifetime before returning it. The helpers that take no data context (ValidateToken, UserId,
 * CycleToken) each open their own.
 */
using AA.Common;
using Telrevel.Data;
using System;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Web;

namespace Telrevel.AndroidService
{
    public class APIResult<T>
    {
        public Guid? Token { get; set; }
        public DateTime? TokenExpiration { get; set; }
        public bool Succeeded { get; set; }
        public string ErrorMessage { get; set; }
        public T Data { get; set; }

        /// <summary>
        /// Exposes the full type name of T alongside the payload.
        /// </summary>
        public string Type
        {
            get
            {
                return typeof(T).FullName;
            }
        }

        public static APIResult<T> Success(T data)
        {
            var token = Authentication.GetTokenFromRequest();
            // A valid request token is replaced here and the envelope carries the new one, so the
            // client must send that value on its next call.
            Authentication.CycleToken(ref token);

            return new APIResult<T>()
            {
                Data = data,
                Succeeded = true,
                Token = token
            };
        }

        /// <summary>
        /// Only e.Message reaches the client, so e must not be null.
        /// </summary>
        public static APIResult<T> Failure(T data, Exception e)
        {
            var token = Authentication.GetTokenFromRequest();
            Authentication.CycleToken(ref token);

            return new APIResult<T>()
            {
                Data = data,
                Succeeded = false,
                ErrorMessage = e.Message,
                Token = token
            };
        }

        /// <summary>
        /// Token is null, so no token is handed back after a rejected request.
        /// </summary>
        internal static APIResult<T> AuthenticationFailure()
        {
            return new APIResult<T>()
            {
                Data = default(T),
                Succeeded = false,
                ErrorMessage = "Not logged in",
                Token = null
            };
        }

        internal static APIResult<T> AuthenticationFailure(string message)
        {
            return new APIResult<T>()
            {
                Data = default(T),
                Succeeded = false,
                ErrorMessage = message,
                Token = null
            };
        }

        /// <summary>
        /// Returns null when the caller is authenticated and a ready-made failure result otherwise,
        /// so callers send back any non-null result as the response. UserId is assigned on every
        /// path and stays null on failure.
        /// </summary>
        public static APIResult<T> ValidateToken(out int? UserId)
        {
            var requestToken = Authentication.GetTokenFromRequest();

            if (requestToken != null)
            {
                var result = Authentication.ValidateToken(requestToken);
                if (result != null)
                {
                    UserId = null;
                    return APIResult<T>.AuthenticationFailure(result.Message);
                }
            }
            else
            {
                UserId = null;
                return APIResult<T>.AuthenticationFailure();
            }

            // Reached only with a non-null, unexpired token; the user id is read in a second,
            // separate data context.
            UserId = Authentication.UserId(requestToken);
            var genericIdentity = new System.Security.Principal.GenericIdentity("EndpointIdentity");
            HttpContext.Current.User = new Logic.EndpointUser(genericIdentity, null) { Id = UserId };

            return null;
        }
    }

    public static class Authentication
    {
        private const string TokenKey = "AuthenticationToken";
        /// <summary>
        /// 28 days is 2,419,200,000 ms, added to the local clock at issue, cycle and renewal.
        /// </summary>
        private static readonly double TokenLifespanMilliseconds = new TimeSpan(28, 0, 0, 0).TotalMilliseconds;

        public static Guid? GetTokenFromRequest()
        {
            var request = HttpContext.Current.Request;
            Guid? token = request.Headers.GetNullable<Guid>(TokenKey);

            // The header takes precedence; the query string is consulted only when a debugger is
            // attached or DebugMode is set.
            if ((Debugger.IsAttached || Properties.Settings.Default.DebugMode) && token == null)
                token = request.QueryString.GetNullable<Guid>(TokenKey);

            return token;
        }

        internal static void CycleToken(ref Guid? token)
        {
            if (Properties.Settings.Default.DisableTokenCycling)
                return;

            // A missing, unknown or expired token, or one that a concurrent call has just replaced,
            // is left unchanged, so it goes back to the client as received.
            var validationResult = Authentication.ValidateToken(token);

            // A null validation result means the token exists and is unexpired.
            if (validationResult == null)
            {
                using (var database = new TelrevelDataContext())
                {
                    var replacementToken = Guid.NewGuid();
                    var oldToken = token;
                    var existingEntity = database.MobileTokens.FirstOrDefault(t => t.Token == oldToken);
                    if (existingEntity == null)
                        return;
                    var userId = existingEntity.UserId;

                    // Removal and insert are saved together, so the old GUID stops working as soon
                    // as SaveChanges commits.
                    database.MobileTokens.Remove(existingEntity);
                    database.MobileTokens.Add(new MobileToken()
                    {
                        UserId = userId,
                        Token = replacementToken,
                        IssuedTimestamp = DateTime.Now,
                        ExpiresTimestamp = DateTime.Now.AddMilliseconds(TokenLifespanMilliseconds),
                    });
                    database.SaveChanges();
                    // The caller's token changes only after the save has succeeded.
                    token = replacementToken;
                }
            }
        }

        /// <summary>
        /// Saves the new row at once through the caller's context and returns its GUID.
        /// </summary>
        public static Guid CreateToken(TelrevelDataContext database, User user)
        {
            Guid token = Guid.NewGuid();
            database.MobileTokens.Add(new MobileToken() {
                UserId = user.Id,
                Token = token,
                IssuedTimestamp = DateTime.Now,
                ExpiresTimestamp = DateTime.Now.AddMilliseconds(TokenLifespanMilliseconds)
            });

            database.SaveChanges();

            return token;
        }

        /// <summary>
        /// Needs an existing row matching both token and user id; keeps the same GUID, stamps the
        /// renewal time and pushes expiry 28 days past now.
        /// </summary>
        public static MobileToken UpdateTokenExpiration(TelrevelDataContext database, int? userId, Guid currentToken)
        {
            MobileToken currentTokenEntity = database.MobileTokens.Where(t => t.Token == currentToken && t.UserId == userId).FirstOrDefault();
            currentTokenEntity.LastTokenRenewedTimestamp = DateTime.Now;
            currentTokenEntity.ExpiresTimestamp = DateTime.Now.AddMilliseconds(TokenLifespanMilliseconds);
            database.SaveChanges();

            return currentTokenEntity;
        }

        /// <summary>
        /// Needs an existing row for the token; returns its stored expiry without checking it
        /// against the clock.
        /// </summary>
        public static DateTime getTokenExpiration(TelrevelDataContext database, Guid token)
        {

            var tokenEntity =
                database.MobileTokens
                .Where(t => t.Token == token)
                .FirstOrDefault();


             return tokenEntity.ExpiresTimestamp;
        }

        /// <summary>
        /// Returns null when the token is valid, otherwise Failed with one of three messages; an
        /// expiry equal to now still counts as valid.
        /// </summary>
        public static AuthenticationTokenValidationResult ValidateToken(Guid? token)
        {
            if (token == null)
                return new AuthenticationTokenValidationResult() { Failed = true, Message = "Token is null" };

            using (var database = new TelrevelDataContext())
            {
                var tokenEntity =
                    database.MobileTokens
                    .Where(t => t.Token == token)
                    .FirstOrDefault();

                if (tokenEntity == null)
                    return new AuthenticationTokenValidationResult() { Failed = true, Message = "Token does not exist" };

                if (tokenEntity.ExpiresTimestamp < DateTime.Now)
                    return new AuthenticationTokenValidationResult() { Failed = true, Message = "Token has expired" };
            }

            return null;
        }

        /// <summary>
        /// Does not check expiry, and returns null when no row has the token.
        /// </summary>
        internal static int? UserId(Guid? token)
        {
            using (var database = new TelrevelDataContext())
            {
                var data = database.MobileTokens
                    .Where(t => t.Token == token)
                    .Select(t => new { UserId = t.UserId })
                    .FirstOrDefault();

                if (data != null)
                    return data.UserId;
                else
                    return default(int?);
            }
        }
    }

    /// <summary>
    /// Every instance created here has Failed set to true.
    /// </summary>
    public class AuthenticationTokenValidationResult
    {
        public bool Failed { get; set; }
        public string Message { get; set; }
    }
}
