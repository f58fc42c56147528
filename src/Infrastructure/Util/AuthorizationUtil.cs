/*
 * Issues HS512-signed JWTs and supplies the bearer-validation and authorization-policy delegates
 * that startup registers. Token creation and validation both build the symmetric key from the
 * issuer, the audience and a GUID made once per process. Tokens therefore verify only while the
 * process that signed them keeps running. Each authorization policy checks the user's permissions
 * claim against one UserPermissions value.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.IdentityModel.Tokens;
// ReSharper disable RedundantNameQualifier

namespace Belbeno.Oik.Web.Infrastructure.Util
{
    public static class AuthorizationUtil
    {
        /// <summary>
        /// Created once when the class is first used. A restart gives a new key, so tokens issued
        /// before it fail signature validation.
        /// </summary>
        private static readonly string RandomGuid    = Guid.NewGuid().ToString();
        private const           string SecurityAlgorithm = "HS512";
        private const           string TokenIssuer       = "Belbeno.Oik.Web";
        private const           string TokenAudience     = "Belbeno.Oik.Web.Client";
        /// <summary>
        /// In seconds: 86400 makes each token valid for 24 hours from issue.
        /// </summary>
        private const           int    TokenLifetime     = 86400;

        /// <summary>
        /// Each call returns a new key object, but its bytes stay the same for the process lifetime
        /// because every part of the input is fixed once the class is initialized.
        /// </summary>
        private static SymmetricSecurityKey GenerateSecurityKey() =>
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(TokenIssuer + "!" + RandomGuid + "!" + TokenAudience));

        public static string GenerateToken(ClaimsIdentity identity)
        {
            // One timestamp serves as the not-before time and as the base for expiry, so the token
            // is valid from now until now plus TokenLifetime.
            var now = DateTime.UtcNow;
            return new JwtSecurityTokenHandler()
                .WriteToken(new JwtSecurityToken(TokenIssuer, 
                    TokenAudience, 
                    identity.Claims, now, 
                    now.AddSeconds(TokenLifetime), 
                    new SigningCredentials(GenerateSecurityKey(), SecurityAlgorithm)));
        }

        public static Action<AuthorizationOptions> ConfigureAuthorizationOptions() =>
            options =>
            {
                foreach (var permission in Enum.GetNames(typeof(UserPermissions)))
                {
                    // Each name comes from the enum itself, so parsing it back always yields the
                    // matching value.
                    Enum.TryParse(permission, out UserPermissions p);
                    // The policy is named after the enum member, so a member X gives a policy "X"
                    // that endpoints can require by that name.
                    options.AddPolicy(permission, ConfigurePolicyPermission(p));
                }
            };
        
        /// <summary>
        /// Passes when any "permissions" claim of the user grants this permission, as decided by
        /// UserService.HasPermissionInClaim on the claim value.
        /// </summary>
        private static Action<AuthorizationPolicyBuilder> ConfigurePolicyPermission(UserPermissions permission) =>
            policy => policy
                .RequireAssertion(context =>
                    context.User.HasClaim(claim =>
                       claim.Type == "permissions" && UserService.HasPermissionInClaim(permission, claim.Value)));

        public static Action<JwtBearerOptions> ConfigureJwtBearerOptions() =>
            options =>
            {
                options.RequireHttpsMetadata = false;
                // Uses the same issuer, audience and key as GenerateToken, so only unexpired
                // tokens signed by this same process pass validation.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = TokenIssuer,
                    ValidAudience = TokenAudience,
                    IssuerSigningKey = GenerateSecurityKey(), 
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateIssuerSigningKey = true,
                    ValidateLifetime = true
                };
            };
    }
}
