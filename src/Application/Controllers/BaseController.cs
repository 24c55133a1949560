/*
 * Reads identity values that authentication placed as claims on the current request's user, so
 * derived controllers can scope their work to a property, an account and a user. Each getter looks
 * up its claim again on every call and stores nothing. A missing or empty property, account or
 * offset claim ends in an UnauthorizedException whose message is a serialized ErrorTokenProvider.
 */
using System.Linq;
using LorveNo.Application.Providers.TokenProvider;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Infrastructure.Serialize;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
    using System;

    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Returns the PropertyId claim as a long, so a claim holding "42" yields 42; a non-numeric
        /// value makes Convert.ToInt64 throw FormatException.
        /// </summary>
        public long GetPropertyId()
        {
            var claim = this.User.FindFirst("PropertyId");
            string claimValue = null;
            if (claim != null)
            {
                claimValue = claim.Value;
            }

            // A missing claim and an empty value both land here, because claimValue stays null
            // when FindFirst finds nothing.
            if (string.IsNullOrEmpty(claimValue))
            {
                var error = new ErrorTokenProvider
                                {
                                    Error = GrantTypeTokenErrorProviderEnum.invalid_property
                                };

                throw new UnauthorizedException(SerializeUtil.Serialize(error));
            }

            return Convert.ToInt64(claimValue);
        }

        /// <summary>
        /// Builds a User from two claims: the username from the standard name-identifier claim
        /// type, and the id from a claim picked by position.
        /// </summary>
        public User GetUser()
        {
            var username = this.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
            // The id is read from the seventh claim in the enumerated claim list, not looked up by
            // claim type.
            var id = SerializeUtil.ToList(this.User.Claims)[6];

            return new User
            {
                Username = username,
                Id = long.Parse(id.Value)
            };
        }


        /// <summary>
        /// Returns an Account that carries only the AccountId claim as its Id; the same empty or
        /// missing check applies as for the property.
        /// </summary>
        public Account GetAccount()
        {
            var claim = this.User.FindFirst("AccountId");
            string claimValue = null;
            if (claim != null)
            {
                claimValue = claim.Value;
            }

            if (string.IsNullOrEmpty(claimValue))
            {
                var error = new ErrorTokenProvider
                {
                    Error = GrantTypeTokenErrorProviderEnum.invalid_account
                };

                throw new UnauthorizedException(SerializeUtil.Serialize(error));
            }

            return new Account
            {
                Id = Convert.ToInt64(claimValue)
            };
        }

        /// <summary>
        /// Returns the OffSetUTC claim parsed with Convert.ToInt32, so "-3" yields -3.
        /// </summary>
        public int GetOffsetUTC()
        {
            var claim = this.User.FindFirst("OffSetUTC");
            string claimValue = null;
            if (claim != null)
            {
                claimValue = claim.Value;
            }

            if (string.IsNullOrEmpty(claimValue))
            {
                var error = new ErrorTokenProvider
                {
                    Error = GrantTypeTokenErrorProviderEnum.invalid_property
                };

                throw new UnauthorizedException(SerializeUtil.Serialize(error));
            }

            return Convert.ToInt32(claimValue);
        }
    }
}
