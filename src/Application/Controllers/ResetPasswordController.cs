/*
 * Handles the password-reset flow: one action checks whether a reset ticket for a user id and
 * token hash is valid, and the other applies the reset. Both carry AllowAnonymous, which overrides
 * the class-level Authorize, so callers need no login.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
   
    [Authorize]
    [Route("api/[controller]")]
    public partial class ResetPasswordController : BaseController
    {

        private readonly IResetPasswordService _resetPasswordService;

        public ResetPasswordController(IResetPasswordService resetPasswordService)
        {
            this._resetPasswordService = resetPasswordService;
        }

        [HttpPost("update")]
        [AllowAnonymous]
        public bool Update([FromBody]ResetPassword ResetPassword)
        {
            return this._resetPasswordService.Update(ResetPassword);
        }

        /// <summary>
        /// The route segment userid binds to userId because ASP.NET Core matches parameter names
        /// without regard to case.
        /// </summary>
        [HttpGet("isTicketValid/{userid}/{tokenhash}")]
        [AllowAnonymous]
        public bool IsTicketValid(long userId, string  tokenhash)
        {
            return this._resetPasswordService.IsTicketValid(userId, tokenhash);
        }
    }
}
