/*
 * Defines the token error body and the supported grant types. Newtonsoft serializes the Error
 * field as the enum member's name, such as "invalid_grant", rather than as its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorveNo.Application.Providers.TokenProvider
{
public class ErrorTokenProvider
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public GrantTypeTokenErrorProviderEnum Error;
    }
    public enum GrantTypeTokenErrorProviderEnum
    {
        invalid_grant,
        invalid_token,
        unsupported_grant_type,
        invalid_property,
        invalid_account
    }
    public enum GrantTypeTokenProviderEnum
    {
        password,
        refresh_token
    }
}
