/*
 * Builds the web host and runs it. Services are registered first: convention-matched classes,
 * localization, controllers, JWT bearer validation and the token endpoint options. The SMTP
 * settings are then copied into EmailUtil's static properties, so they apply process-wide before
 * any request is served. Once built, requests pass through routing, authentication, the token
 * middleware and authorization, in that order, before reaching the controllers.
 */
using System;
using System.Linq;
using System.Text;
using LorveNo.Application.Providers.TokenProvider;
using LorveNo.Filters;
using LorveNo.Infrastructure.Email;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace LorveNo
{
    /// <summary>
    /// The start: web host, every IXService/IXRepository registered to its class, localization,
    /// MVC with Newtonsoft JSON and the exception filter, JWT validation of the access token that
    /// MiddlewareTokenProvider signs, and that middleware at /api/token.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The bearer validation and the token provider options both use these two values. Changing
        /// only one side would make every issued token fail validation.
        /// </summary>
        private const string Issuer = "LorveNo";
        private const string Audience = "LorveNo";

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            // Services and repositories are stateless, and the token middleware is built once with
            // some of them, so all are transient.
            foreach (var type in typeof(Program).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract
                && (t.Namespace == "LorveNo.Domain.Services.Implementation" || t.Namespace == "LorveNo.Domain.Repository.Implementation")))
            {
                // The interface name must equal "I" plus the class name, ignoring case. For
                // example, a class named UserService is registered for IUserService only. Any
                // other interfaces it implements are not registered, and a class with no matching
                // interface is not registered at all.
                foreach (var contract in type.GetInterfaces().Where(i => i.Name.Equals("I" + type.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    builder.Services.AddTransient(contract, type);
                }
            }

            builder.Services.AddLocalization();
            builder.Services.AddControllers(options => options.Filters.Add(new ExceptionHandlerFilterAttribute()))
                .AddNewtonsoftJson(options => options.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore);

            // ValidateLifetime makes expired tokens fail, and the signing key must match the one
            // the tokens are signed with.
            builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options => options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes("ACCESS_TOKEN_SIGNING_KEY_PLACEHOLDER")),
                    ValidIssuer = Issuer,
                    ValidAudience = Audience,
                    ValidateLifetime = true
                });

            builder.Services.Configure<OptionsTokenProvider>(options =>
            {
                options.Path = "/api/token";
                options.Issuer = Issuer;
                options.Audience = Audience;
            });

            // When Host or Sender is absent, the current default is kept, and Port falls back to
            // its current value in the same way.
            var smtp = builder.Configuration.GetSection("Smtp");
            EmailUtil.Host = smtp["Host"] ?? EmailUtil.Host;
            EmailUtil.Port = smtp.GetValue("Port", EmailUtil.Port);
            EmailUtil.Sender = smtp["Sender"] ?? EmailUtil.Sender;

            var app = builder.Build();
            // UseRouting must come before authorization so the matched endpoint's metadata is
            // known. Authentication runs before the token middleware, so the user is already set
            // when that middleware runs.
            app.UseRouting();
            app.UseAuthentication();
            app.UseMiddleware<MiddlewareTokenProvider>();
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }
    }
}
