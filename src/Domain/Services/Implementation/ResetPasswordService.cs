/*
 * Completes password resets guarded by a per-user ticket identified by a token hash. Update checks
 * the ticket, changes the user's password and marks the ticket used, while IsTicketValid only
 * reports whether the ticket is valid. Repository failures in either method are rewrapped as
 * ServiceException.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class ResetPasswordService : BaseService, IResetPasswordService
    {
        private readonly ILogger _logger;
        private readonly IResetPasswordRepository _resetPasswordRepository;
        private readonly IUserRepository _userRepository;

        public ResetPasswordService(ILogger<ResetPasswordService> logger, IResetPasswordRepository resetPasswordRepository, IUserRepository userRepository)
        {
            _logger = logger;
            _resetPasswordRepository = resetPasswordRepository;
            _userRepository = userRepository;
        }

        public bool Update(ResetPassword ResetPassword)
        {
            _logger.LogDebug("enter in: bool Update(ResetPassword ResetPassword)");
            _logger.LogDebug("ResetPassword.UserId: [{@userId}]", ResetPassword.UserId);

            bool response;
            try
            {
                // An invalid ticket returns false without touching the password.
                if (!_resetPasswordRepository.IsTicketValid(ResetPassword.UserId, ResetPassword.TokenHash))
                {
                    response = false;
                }
                else
                {
                    // The password is changed before the ticket is marked used. The method returns
                    // the repository's result for marking the ticket, so a false here still
                    // follows a completed password change.
                    _userRepository.ChangePassword(new User() { Id = ResetPassword.UserId, Password = ResetPassword.NewPassword });
                    response = _resetPasswordRepository.UpdateTicketUsed(ResetPassword.UserId, ResetPassword.TokenHash);
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro atualizar a senha de um usuário", ex);
            }

            _logger.LogDebug("exit: bool Update(ResetPassword ResetPassword)");
            _logger.LogDebug("return: [{@response}]", response);

            return response;
        }

        public bool IsTicketValid(long userId, string tokenHash)
        {
            _logger.LogDebug("enter in: bool IsTicketValid(long userId, string tokenHash)");
            _logger.LogDebug("userId: [{@userId}]", userId);
            _logger.LogDebug("tokenHash: [{@tokenHash}]", tokenHash);

            bool response;
            try
            {
                response = _resetPasswordRepository.IsTicketValid(userId, tokenHash);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao invocar o método que verificará se há ticket mudanca de senaha valido", ex);
            }

            _logger.LogDebug("exit: bool IsTicketValid(long userId, string tokenHash)");
            _logger.LogDebug("return: [{@response}]", response);

            return response;
        }
    }
}
