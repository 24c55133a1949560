/*
 * Holds the settings a token provider reads: endpoint path, issuer, audience, token lifetime and
 * the credentials that sign tokens.
 */
using Microsoft.IdentityModel.Tokens;
using System;

namespace LorveNo.Application.Providers.TokenProvider
{
public class OptionsTokenProvider
    {
        public string Path { get; set; }

        public string Issuer { get; set; }

        public string Audience { get; set; }

        public TimeSpan Expiration { get; set; }

        public SigningCredentials SigningCredentials { get; set; }
    }
}
