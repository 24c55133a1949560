/*
 * Implements an ASP.NET Core middleware that answers token requests at one configured path and
 * passes every other request to the next component. Invoke filters on path, method and form
 * content, then GenerateToken either checks a username and password (via GetIdentity) or validates
 * a posted refresh token. It then optionally checks the requested property against the user's
 * properties and writes a JSON body with a new 20-minute access token. Both token builders write
 * the shared options' SigningCredentials before signing, so that value always reflects the last
 * token built.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Options;
using System.Text;
using LorveNo.Infrastructure.Serialize;
using Microsoft.Extensions.Logging;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Repository.Implementation;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.Extensions.Localization;

namespace LorveNo.Application.Providers.TokenProvider
{
/// <summary>
/// Must sit in the request pipeline; every path except the configured token path goes straight
/// through to the next delegate.
/// </summary>
public class MiddlewareTokenProvider
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Supplies the token path, issuer and audience; its SigningCredentials property is
        /// overwritten each time a token is built.
        /// </summary>
        private readonly OptionsTokenProvider _options;
        private readonly IPropertyService _propertyService;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        private readonly IAuditLogRepository _auditLogRepository;
        /// <summary>
        /// Refresh tokens are signed and validated with this key, separately from the access-token
        /// key used when the response is built.
        /// </summary>
        private const string RefreshTokenSigningKey = "REFRESH_TOKEN_SIGNING_KEY_PLACEHOLDER";
        public MiddlewareTokenProvider(RequestDelegate next,
            IOptions<OptionsTokenProvider> options,
            IPropertyService propertyService,
            IStringLocalizer<ServiceResource> localizer,
            IAuditLogRepository auditLogRepository)
        {
            _next = next;
            _options = options.Value;
            _propertyService = propertyService;
            _localizer = localizer;
            _auditLogRepository = auditLogRepository;
        }

        /// <summary>
        /// Leaves every field unset, so Invoke can only run on instances built through the other
        /// constructor.
        /// </summary>
        public MiddlewareTokenProvider()
        {

        }

        public Task Invoke(HttpContext context)
        {
            // Ordinal comparison is case-sensitive, so a request differing from the configured
            // path only by letter case is passed on rather than handled.
            if (!context.Request.Path.Equals(_options.Path, StringComparison.Ordinal))
                return _next(context);

            // Request.Form can only be read from form-encoded bodies, so anything other than a
            // form POST gets an unsupported_grant_type error with status 400.
            if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
            {
                var error = new ErrorTokenProvider
                {
                    Error = GrantTypeTokenErrorProviderEnum.unsupported_grant_type
                };

                context.Response.StatusCode = 400;
                return context.Response.WriteAsync(SerializeUtil.Serialize(error));
            }

            return GenerateToken(context);
        }

        private async Task GenerateToken(HttpContext context)
        {
            string username = (string)context.Request.Form["username"];
            string password = (string)context.Request.Form["password"];
            string grantType = (string)context.Request.Form["grant_type"];
            string property_id = (string)context.Request.Form["property_id"];
            string refresh_token = (string)context.Request.Form["refresh_token"];

            string user_id = "";
            string profile_id = "";
            string acceptanceTerms = "";
            string strrefresh_token;

            ClaimsIdentity identity;

            // A grant_type of "refresh_token" takes this branch; every other value, including
            // "password", falls into the credentials branch below.
            if (grantType.Equals(Enum.GetName(typeof(GrantTypeTokenProviderEnum), GrantTypeTokenProviderEnum.refresh_token)))
            {
                if (string.IsNullOrEmpty(property_id))
                {
                    var error = new ErrorTokenProvider()
                    {
                        Error = GrantTypeTokenErrorProviderEnum.invalid_property
                    };

                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync(SerializeUtil.Serialize(error));
                    return;
                }

                var handler = new JwtSecurityTokenHandler();
                // Clearing the map keeps the short "nameid" and "sub" claim names as written into
                // the refresh token, so the FindFirst lookups below can match them.
                handler.InboundClaimTypeMap.Clear();
                ClaimsPrincipal refreshPrincipal;
                try
                {
                    // The refresh token carries no issuer or audience, so only the signature and
                    // the expiry are checked; any failure leaves the principal null.
                    refreshPrincipal = handler.ValidateToken(refresh_token, new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateLifetime = true,
                        IssuerSigningKey = EncryptSigningCredentials(RefreshTokenSigningKey).Key
                    }, out SecurityToken validatedRefreshToken);
                }
                catch (Exception)
                {
                    refreshPrincipal = null;
                }

                var userIdClaim = refreshPrincipal?.FindFirst("nameid");
                var subClaim = refreshPrincipal?.FindFirst("sub");
                // A token that fails validation or lacks either claim gets status 401 with an
                // empty body.
                if (userIdClaim == null || subClaim == null)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                user_id = userIdClaim.Value;
                username = subClaim.Value;

                // The posted refresh token is returned unchanged, so it still expires one day
                // after the login that issued it; profile_id and acceptance terms stay empty on
                // this path.
                strrefresh_token = refresh_token;

            }

            else
            {
                // Credentials are checked, and a successful login is audited, before the grant
                // type is checked below.
                identity = await GetIdentity(username, password);
                if (identity == null)
                {
                    context.Response.StatusCode = 400;
                    await context.Response.WriteAsync(_localizer["User.or.password.invalid"]);
                    return;
                }
                var claims = identity.Claims;
                claims.GetEnumerator();
                var lstClaims = identity.Claims.ToList();
                // The indexes expect the name claim from the generic identity first, then
                // AcceptanceTerms, ProfileId and UserId in the order GetIdentity adds them.
                if (lstClaims != null && lstClaims.Count > 2)
                {
                    acceptanceTerms = lstClaims[1].Value.ToString();
                    user_id = lstClaims[3].Value.ToString();
                    profile_id = lstClaims[2].Value.ToString();
                }

                if (!grantType.Equals(Enum.GetName(typeof(GrantTypeTokenProviderEnum), GrantTypeTokenProviderEnum.password)))
                {
                    var error = new ErrorTokenProvider()
                    {
                        Error = GrantTypeTokenErrorProviderEnum.unsupported_grant_type
                    };

                    context.Response.StatusCode = 400;
                    await context.Response.WriteAsync(SerializeUtil.Serialize(error));
                    return;
                }


                // A new refresh token is only issued on the password grant and carries the user id
                // so the refresh path can recover it.
                strrefresh_token = GenerateJwtRefreshToken(username, TimeSpan.FromDays(1), RefreshTokenSigningKey, user_id);
            }

            string accountId = "";

            // With a property id, the user must own that property or the request gets
            // invalid_property with 401; without one, the token and response carry an empty
            // property and account.
            if (!string.IsNullOrEmpty(property_id))
            {
                PropertyRepository repository = new PropertyRepository(GetLogger<PropertyRepository>());
                if (!repository.GetAll(Convert.ToInt64(user_id)).ToList().Exists(p => p.Id == Convert.ToInt64(property_id)))
                {
                    var error = new ErrorTokenProvider()
                    {
                        Error = GrantTypeTokenErrorProviderEnum.invalid_property
                    };

                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync(SerializeUtil.Serialize(error));
                    return;
                }
                Property prop = repository.GetById(Convert.ToInt64(property_id));
                if (prop != null && prop.Account != null)
                {
                    accountId = prop.Account.Id.ToString();
                }
            }

            // expires_in matches the 20-minute lifetime (20 × 60 = 1200 seconds). acceptance_terms
            // maps "" or "False" to "False" and otherwise passes the stored value through, such as
            // "True".
            var response = new
            {
                access_token = GenerateJwtAccessToken(username, TimeSpan.FromMinutes(20), "ACCESS_TOKEN_SIGNING_KEY_PLACEHOLDER", property_id, accountId, user_id),
                expires_in = 1200,
                refresh_token = strrefresh_token,
                property_id = property_id,
                account_id = accountId,
                acceptance_terms = (acceptanceTerms == "" || acceptanceTerms == "False") ? "False" : acceptanceTerms,
                profile_id = profile_id,
                user_id = user_id
            };

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(SerializeUtil.Serialize(response));
        }
        /// <summary>
        /// Each call builds a new factory with no providers added, used only to give the
        /// repositories a logger.
        /// </summary>
        private ILogger<T> GetLogger<T>()
        {
            return (new LoggerFactory()).CreateLogger<T>();
        }

        /// <summary>
        /// Returns null for failed authentication, which GenerateToken turns into a localized error
        /// with status 400.
        /// </summary>
        private Task<ClaimsIdentity> GetIdentity(string username, string password)
        {
            var repository = new UserRepository(GetLogger<UserRepository>());
            User user = repository.AuthenticatedUser(username, password);

            if (user != null)
            {
                _auditLogRepository.Create(new AuditLog(user, null, "User", user.Id, "LOGGED_IN"));

                List<Claim> claims = new List<Claim>();

                var acceptanceTermsClaim = new Claim("AcceptanceTerms", user.AcceptanceTerms.ToString());
                claims.Add(acceptanceTermsClaim);

                var profileClaim = new Claim("ProfileId", user.ProfileId.ToString());
                claims.Add(profileClaim);

                var userClaim = new Claim("UserId", user.Id.ToString());
                claims.Add(userClaim);

                return Task.FromResult(new ClaimsIdentity(new System.Security.Principal.GenericIdentity(username, "token"), claims));
            }
            return Task.FromResult<ClaimsIdentity>(null);
        }


        private string GenerateJwtAccessToken(string username, TimeSpan expiration, string secretKey, string propertyId, string accountId, string userId)
        {
            // Overwrites the shared options' credentials before they are used just below.
            _options.SigningCredentials = EncryptSigningCredentials(secretKey);

            var utcOffset = DateTimeOffset.UtcNow;
            var utcNow = DateTime.UtcNow;
            var offSet = "";
            // With no property there is no UTC offset lookup, so the PropertyId and OffSetUTC
            // claims are both empty strings.
            if (string.IsNullOrEmpty(propertyId)) { propertyId = ""; }
            else { offSet = _propertyService.GetOffsetUTCById(Convert.ToInt64(propertyId)).ToString(); }
            if (accountId == null) { accountId = ""; }

            var claims = new[]
            {
            new Claim("sub", username),
            new Claim("jti", Guid.NewGuid().ToString()),
            new Claim("iat", utcOffset.ToUnixTimeSeconds().ToString(), "http://www.w3.org/2001/XMLSchema#integer64"),
            new Claim("PropertyId", propertyId),
            new Claim("AccountId", accountId),
            new Claim("Language", "pt-BR"),
            new Claim("nameid", userId),
            new Claim("OffSetUTC", offSet)
                 };

            // notBefore and expires both derive from the same instant, so the token is valid from
            // issue until exactly the given span later.
            var jwt = new JwtSecurityToken(
                issuer: _options.Issuer,
                audience: _options.Audience,
                claims: claims,
                notBefore: utcNow,
                expires: utcNow.Add(expiration),
                signingCredentials: _options.SigningCredentials);
            return new JwtSecurityTokenHandler().WriteToken(jwt);

        }

        /// <summary>
        /// Unlike the access token, this token has no issuer, audience or property claims, only
        /// subject, token id, issue time and user id.
        /// </summary>
        private string GenerateJwtRefreshToken(string username, TimeSpan expiration, string secretKey, string user_id)
        {
            _options.SigningCredentials = EncryptSigningCredentials(secretKey);

            var utcOffset = DateTimeOffset.UtcNow;
            var utcNow = DateTime.UtcNow;

            var claims = new[]
               {
                new Claim("sub", username),
                new Claim("jti", Guid.NewGuid().ToString()),
                new Claim("iat",utcOffset.ToUnixTimeSeconds().ToString(), "http://www.w3.org/2001/XMLSchema#integer64"),
                new Claim("nameid", user_id)
                     };

            var jwt = new JwtSecurityToken(
                notBefore: utcNow,
                expires: utcNow.Add(expiration),
                claims: claims,
                signingCredentials: _options.SigningCredentials);

            return new JwtSecurityTokenHandler().WriteToken(jwt);

        }

        /// <summary>
        /// Uses the ASCII bytes of the key as an HMAC-SHA256 secret; non-ASCII characters would
        /// each become a question-mark byte.
        /// </summary>
        private SigningCredentials EncryptSigningCredentials(string secretKey)
        {
            return new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secretKey)), SecurityAlgorithms.HmacSha256);
        }
    }
}
