using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;

namespace ConnectionApp.Server.Controllers.Api
{
    /// <summary>
    /// [Authorize] on the base class makes every derived controller require an authenticated caller
    /// unless an action opts out.
    /// </summary>
    [ApiController]
    [Authorize]
    public abstract class BaseController<TController> : ControllerBase
    {
        protected readonly ILogger<TController> Logger;
        protected readonly IDataService DataService;
        protected readonly IConfiguration _configuration;
        protected readonly IServiceProvider _serviceProvider;

        protected BaseController(ILogger<TController> logger, IDataService dataService,
            IConfiguration configuration, IServiceProvider serviceProvider)
        {
            Logger = logger;
            DataService = dataService;
            _configuration = configuration;
            _serviceProvider = serviceProvider;
        }

        // Helper method to log information messages
        protected void LogInformation(string message)
        {
            Logger.LogInformation(message);
        }

        // Helper method to log warning messages
        protected void LogWarning(string message, string? id = null)
        {
            // An empty or null id logs the message as is. Otherwise " with ID {id}" is appended,
            // e.g. ("Save failed", "42") logs "Save failed with ID 42".
            if (!string.IsNullOrEmpty(id))
            {
                Logger.LogWarning($"{message} with ID {id}");
            }
            else
            {
                Logger.LogWarning(message);
            }
        }

        // Helper method to log error messages
        protected void LogError(Exception ex, string message, string? id = null)
        {
            if (!string.IsNullOrEmpty(id))
            {
                Logger.LogError(ex, $"{message} with ID {id}");
            }
            else
            {
                Logger.LogError(ex, message);
            }
        }

        // Create cookie options with a standard expiration time
        private CookieOptions CreateCookieOptions()
        {
            // The cookie lifetime is fixed at 1440 minutes and does not follow Jwt:ExpiryMinutes.
            // The token's own expiry is enforced separately by ValidateLifetime in
            // ValidateJwtToken.
            return new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Strict,
                Expires = DateTime.UtcNow.AddMinutes(1440) // 24 hours from now
            };
        }

        /// <summary>
        /// Issues a signed JWT for the user and stores it on Response as the "accessToken" cookie.
        /// Nothing is returned, so this must run before the response starts for the cookie header
        /// to be sent.
        /// </summary>
        protected void CreateAccessToken(UserInfo user)
        {
            // Get claims
            var claims = new[]
            {
                new Claim("sub", user.Email),  // Subject (user email)
                new Claim("jti", Guid.NewGuid().ToString()),  // JWT ID, typically a unique GUID
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString())
            };

            // Create signing key
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]));
            var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
            // int.Parse throws when Jwt:ExpiryMinutes is missing or not numeric, so
            // misconfiguration surfaces here rather than falling back to a default lifetime.
            var expiryMinutes = int.Parse(_configuration["Jwt:ExpiryMinutes"]);

            var issuer = _configuration["Jwt:Issuer"];
            var audience = _configuration["Jwt:Audience"];

            // Create token
            var token = new JwtSecurityToken(
                issuer: issuer,
                audience: audience,
                claims: claims,
                expires: DateTime.UtcNow.AddMinutes(expiryMinutes),  // Set token expiration
                signingCredentials: creds
            );

            var tokenString = new JwtSecurityTokenHandler().WriteToken(token);

            // Store token in a cookie
            var cookieOptions = CreateCookieOptions();
            Response.Cookies.Append("accessToken", tokenString, cookieOptions);
        }

        /// <summary>
        /// Returns true only when the cookie token passes the signature, issuer, audience and
        /// lifetime checks and carries a matching claim. On every false path userId stays empty.
        /// </summary>
        protected bool ValidateJwtToken(out string userId)
        {
            userId = string.Empty;  // Default value in case the token is invalid

            // Retrieve the token from the cookie
            var token = Request.Cookies["accessToken"];
            if (string.IsNullOrWhiteSpace(token))
            {
                // No token found in the cookie
                return false;
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            // These key bytes must be the same UTF-8 encoding of Jwt:Key used in
            // CreateAccessToken, or every issued cookie fails validation.
            var key = Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]);
            // Any exception from ValidateToken, such as an expired, malformed or wrongly signed
            // token, is swallowed and reported as false.
            try
            {
                // Validate token (including check for the actual expiration date in the token)
                tokenHandler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,  // Verify the signing key
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = true,  // Ensure token issuer is valid (if applicable)
                    ValidIssuer = _configuration["Jwt:Issuer"],
                    ValidateAudience = true,  // Ensure token audience is valid (if applicable)
                    ValidAudience = _configuration["Jwt:Audience"],
                    ValidateLifetime = true,  // Ensure token has not expired
                    ClockSkew = TimeSpan.Zero  // No tolerance for clock differences
                }, out SecurityToken validatedToken);

                // Extract the user ID from the validated token claims
                if (validatedToken is JwtSecurityToken jwtToken)
                {
                    // Either claim type is accepted, and the first one present supplies userId.
                    var userIdClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier || c.Type == "userId");
                    if (userIdClaim != null)
                    {
                        userId = userIdClaim.Value;
                        return true;
                    }
                }

                // A validated token without a matching claim still counts as invalid.
                return false;
            }
            catch
            {
                // Token validation failed (could be expired or invalid)
                return false;
            }
        }
    }
}
