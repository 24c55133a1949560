/*
 * Manages user accounts on top of a user repository, a reset-token repository and an audit-log
 * repository. Each public method logs its inputs at debug level, delegates to the repository, and
 * rethrows any RepositoryException as a ServiceException. Rule breaches surface as
 * ValidationException with localized text. Create and Update first pass the user through
 * ValidateSave, which trims fields in place and checks that the username and email are unique.
 * Create then mails a token link through SendFirstPassword, and RecoveryPassword builds the same
 * kind of link, both choosing among three mail languages by DefaultLanguage. Account-changing
 * writes finish with an audit entry.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Email;
using LorveNo.Infrastructure.Security;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Holds no mutable state of its own: the five readonly fields are set once in the constructor
    /// and only read afterwards.
    /// </summary>
    public class UserService : BaseService, IUserService
    {
        private readonly IUserRepository _userRepository;
        private readonly IResetPasswordRepository _resetPasswordRepository;
        private readonly ILogger<UserService> _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        private readonly IAuditLogRepository _auditLogRepository;

        public UserService(ILogger<UserService> logger, IUserRepository userRepository, IResetPasswordRepository resetPasswordRepository, IStringLocalizer<ServiceResource> localizer, IAuditLogRepository auditLogRepository)
        {
            _logger = logger;
            _userRepository = userRepository;
            _resetPasswordRepository = resetPasswordRepository;
            _localizer = localizer;
            _auditLogRepository = auditLogRepository;
        }

        /// <summary>
        /// ValidateSave runs before the insert, so a duplicate username or email is rejected before
        /// the repository is touched. The welcome mail follows the insert because its link needs
        /// the Id the repository assigns. SendFirstPassword wraps its own repository failures, so
        /// its ServiceException and any ValidationException pass through the catch below unchanged.
        /// </summary>
        public User Create(User user, long propertyId, User callingUser)
        {
            _logger.LogDebug("enter in: User Create(User user, long propertyId)");
            _logger.LogDebug("user: [{0}]", user);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            try
            {
                ValidateSave(user);
                // The returned object replaces the argument, so SendFirstPassword and the audit
                // entry see whatever the repository filled in, including the Id.
                user = _userRepository.Create(user, propertyId);

                SendFirstPassword(user);

                // This entry is written last, so if it fails the user row and the welcome mail
                // already exist when the ServiceException surfaces.
                _auditLogRepository.Create(new AuditLog(callingUser, propertyId, "User", user.Id, "USER_CREATED"));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar criar um usuario", ex);
            }

            _logger.LogDebug("exit: User Create(User user, long propertyId)");
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Returns the same instance it was given, which ValidateSave may have altered by trimming
        /// Name, Username and Email. Unlike Create, the audit entry carries no property id.
        /// </summary>
        public User Update(User user, User callingUser)
        {
            _logger.LogDebug("enter in: User Update(User user)");
            _logger.LogDebug("user: [{0}]", user);

            try
            {
                ValidateSave(user);
				_userRepository.Update(user);

                _auditLogRepository.Create(new AuditLog(callingUser, null, "User", user.Id, "USER_UPDATED"));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar um usuario", ex);
            }

            _logger.LogDebug("exit: User Create(User user)");
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// id is the account to remove and user is the caller; the caller is the actor in the audit
        /// entry.
        /// </summary>
        public void Delete(long id, User user)
        {
            _logger.LogDebug("enter in: void Delete(long id, User user)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("user: [{0}]", user);

            try
            {
                // The caller is reloaded by username, and the stored Id is compared with the
                // target. For example, a caller whose record has Id 7 asking to delete id 7 gets a
                // ValidationException before anything is removed.
                if (_userRepository.GetByUsername(user.Username).Id == id)
                {
                    throw new ValidationException(_localizer["User.DeleteYourUser"]);
                }

                _userRepository.GetById(id);
                _userRepository.Delete(id);

                // Written only after Delete returns, with the deleted id as the affected record.
                _auditLogRepository.Create(new AuditLog(user, null, "User", id, "USER_DELETED"));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar excluir usu&aacute;rio", ex);
            }

            _logger.LogDebug("exit: void Delete(long id, User user)");
            _logger.LogDebug("return: [{0}]", id);
            return;
        }

        /// <summary>
        /// The terms flag is updated first. The user is then reloaded by name only to obtain an Id
        /// and an actor, so the audit entry names the same user as both actor and subject.
        /// </summary>
        public void AcceptanceTerms(string Username)
        {
            _logger.LogDebug("enter in: void AcceptanceTerms(string Username)");
            _logger.LogDebug("Username: [{0}]", Username);

            try
            {
                _userRepository.AcceptanceTerms(Username);

                var user = _userRepository.GetByUsername(Username);
                _auditLogRepository.Create(new AuditLog(user, null, "User", user.Id, "ACCEPTED_TERMS"));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao atualizar o atributo termos de uso", ex);
            }

            _logger.LogDebug("exit: void AcceptanceTerms(User user)");
            return;
        }

        /// <summary>
        /// Ids of zero or below skip the repository and yield null. For example, GetById(0) returns
        /// null without a query.
        /// </summary>
        public User GetById(long id)
        {
            _logger.LogDebug("enter in: User GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            User user = null;

            try
            {
                if (id > 0)
                    user = _userRepository.GetById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter Usu&aacute;rio", ex);
            }

            _logger.LogDebug("exit: User GetById(long id)");
            _logger.LogDebug("return: [{0}]", user);
            return user;
        }

        /// <summary>
        /// Applies the same positive-id guard as GetById. RecoveryPassword uses this lookup to find
        /// the address to mail.
        /// </summary>
        public User GetEmailById(long id)
        {
            _logger.LogDebug("enter in: User GetEmailById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            User user = null;

            try
            {
                if (id > 0)
                    user = _userRepository.GetEmailById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter dados de email do Usu&aacute;rio", ex);
            }

            _logger.LogDebug("exit: User GetEmailById(long id)");
            _logger.LogDebug("return: [{0}]", user);
            return user;
        }

        /// <summary>
        /// The repository does the credential check. Only the username is written to the debug log,
        /// never the password. ChangePassword treats a null result from the same repository call as
        /// a wrong password.
        /// </summary>
        public User AuthenticatedUser(string username, string password)
        {
            _logger.LogDebug("enter in: User AuthenticatedUser(string username, string password)");
            _logger.LogDebug("username: [{0}]", username);
            User user;

            try
            {
                user = _userRepository.AuthenticatedUser(username, password);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter Usu&aacute;rio autenticado", ex);
            }

            _logger.LogDebug("exit: User AuthenticatedUser(string username, string password)");
            _logger.LogDebug("return: [{0}]", user);
            return user;
        }

        /// <summary>
        /// lenght and start go to the repository unchanged. ListDataTable fills them from the
        /// request's Length and Start.
        /// </summary>
        public ICollection<User> List(string search, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in: User List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<User> users;

            try
            {
                users = _userRepository.List(search, lenght, start, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar os usuários relacionados a propriedade", ex);
            }

            _logger.LogDebug("exit: ICollection<User> List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("return: [{0}]", users);
            return users;
        }

        /// <summary>
        /// A plain pass-through. Unlike the other readers, it does not log the returned collection.
        /// </summary>
        public ICollection<User> GetAllActive(long propertyId, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<User> GetAllActive(long propertyId, long accountId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("accountId: [{0}]", accountId);
            ICollection<User> users;

            try
            {
                users = _userRepository.GetAllActive(propertyId, accountId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de usuarios", ex);
            }

            _logger.LogDebug("exit: ICollection<User> GetAllActive(long propertyId, long accountId)");
            return users;
        }

        /// <summary>
        /// The initial empty User is always overwritten by the repository result, so callers
        /// receive exactly what the repository returns.
        /// </summary>
        public User GetByEmail(string email)
        {
            _logger.LogDebug("enter in: User List(string email)");
            _logger.LogDebug("email: [{0}]", email);
            var user = new User();

            try
            {
                user = _userRepository.GetByEmail(email);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar os usuarios", ex);
            }

            _logger.LogDebug("exit: User List(string email)");
            _logger.LogDebug("return: [{0}]", user);
            return user;
        }

        /// <summary>
        /// Draw is copied from the request into the response before any validation. Data holds only
        /// the requested page, while RecordsFiltered holds the count of all matches for the search.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)
        {
            _logger.LogDebug("enter in: DataTableResponse ListDataTable(DataTableRequest dtRequest, long propertyId)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            var dtRsp = new DataTableResponseDTO
            {
                Draw = dtRequest.Draw
            };

            // Length later divides RecordsFiltered, so zero is rejected before any query is made.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                // List already converts repository failures into ServiceException, so the catch
                // below only handles a failure from Count.
                dtRsp.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId);
                // Count is queried only when a page came back; a null page leaves the total at
                // zero.
                if (dtRsp.Data != null)
                {
                    dtRsp.RecordsFiltered = _userRepository.Count(dtRequest.Search, propertyId);
                }
                else
                {
                    dtRsp.RecordsFiltered = 0;
                }

                // Rounds up so that a partial last page still counts. For example, 23 matches with
                // Length 10 gives 23 / 10 = 2.3, then ceiling 3, so PagesTotal is 3.
                dtRsp.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dtRsp.RecordsFiltered / (double)dtRequest.Length));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar os usuarios", ex);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long propertyId)");
            _logger.LogDebug("return: [{0}]", dtRsp);
            return dtRsp;
        }

        /// <summary>
        /// Has no logging or wrapping, so a RepositoryException reaches the caller unchanged.
        /// </summary>
        public bool IsOwner(string username, long accountId)
        {
            return _userRepository.IsOwner(username, accountId);
        }

        /// <summary>
        /// Mutates the user it checks: Name, Username and Email are trimmed in place and saved that
        /// way. Checks run in a fixed order (name, username, username clash, email format, email
        /// clash, profile), so the first failure decides which message the caller sees.
        /// </summary>
        private void ValidateSave(User user)
        {
            if (string.IsNullOrEmpty(user.Name))
            {
                throw new ValidationException(_localizer["User.NameEmpty"]);
            }

            // Trimmed in place, so the repository receives the trimmed value.
            user.Name = user.Name.Trim();

            if (string.IsNullOrEmpty(user.Username))
            {
                throw new ValidationException(_localizer["User.UserEmpty"]);
            }

            // Trimmed before the lookup, so " ann " and "ann" are treated as the same username.
            user.Username = user.Username.Trim();
            var userByUsername = _userRepository.GetByUsername(user.Username);

            // A match counts as a clash only when it belongs to a different Id, so an update that
            // keeps its own username passes.
            if (userByUsername != null && user.Id != userByUsername.Id)
            {
                throw new ValidationException(_localizer["User.UserAlreadyUsed"]);
            }

            // This result is consulted only in the clash check further down, after the format
            // check.
            var userByEmail = _userRepository.GetByEmail(user.Email);

            // Email is optional: a null or empty value skips the format check. ValidateEmail is
            // not defined in this class.
            if (!string.IsNullOrEmpty(user.Email) && !ValidateEmail(user.Email))
            {
                throw new ValidationException(_localizer["User.InvalidEmail"]);
            }

            // The null-conditional keeps a null email null instead of throwing.
            user.Email = user.Email?.Trim();

            // A clash is reported when another user holds the address.
            if (!string.IsNullOrEmpty(user.Email) && userByEmail != null && user.Id != userByEmail.Id)
            {
                throw new ValidationException(_localizer["User.EmailUsed"]);
            }

            // ProfileId 0 counts as missing. Because this check comes last, any earlier error
            // takes priority.
            if (user.ProfileId == 0)
            {
                throw new ValidationException(_localizer["Profile.MissingId"]);
            }
        }
        /// <summary>
        /// Generates a token, embeds it with the user id in a link, mails the link, and then
        /// records the token. The token in the query string and the stored ResetPassword row share
        /// one value, which is what ties a later reset request back to this user.
        /// </summary>
        public void RecoveryPassword(long userId)
        {
            _logger.LogDebug("enter in: string RecoveryPassword(int userId)");
            _logger.LogDebug("userId: [{0}]", userId);

            try
            {
                var user = GetEmailById(userId);
                var url = "http://platform.example/";
                var resetPassword = new ResetPassword()
                {
                    UserId = user.Id,
                    TokenHash = HashUtil.GenerateToken(16)
                };
                url += "recoverPassword.html?userid=" + resetPassword.UserId + "&tokenhash=" + resetPassword.TokenHash;

                string subject, body;

                // Matching is exact and case-sensitive: only "ES" and "PT" select those texts. Any
                // other value, including null, falls to the English default.
                switch (user.DefaultLanguage)
                {
                    case "ES":
                        subject = "Cambio de Contraseña";
                        // The body is HTML, so the user-supplied name is encoded before being
                        // inserted. The rest of the text already uses HTML entities.
                        body = "Hola, " + WebUtility.HtmlEncode(user.Name) + ".\n\n";
                        body += "Para cambiar su contrase&ntilde;a, anterior, acceda al siguiente link: <a href='" + url + "'>Lorveno (Cambiar Contrase&ntilde;a)</a>.\n\n";
                        body += "El enlace de cambio de contrase&ntilde;a estar&aacute; activo durante las pr&oacute;ximas 24 horas.";
                        break;
                    case "PT":
                        subject = "Mudança de Senha";
                        body = "Ol&aacute;, " + WebUtility.HtmlEncode(user.Name) + ".\n\n ";
                        body += "Para alterar a sua senha antiga, por favor acesse o seguinte link: <a href='" + url + "'>Lorveno (Alterar Senha)</a>.\n\n";
                        body += "O link para a mudan&ccedil;a de senha estar&aacute; ativo pelas pr&oacute;ximas 24 horas.";
                        break;
                    default:
                        subject = "Password Reset";
                        body = "Hello, " + WebUtility.HtmlEncode(user.Name) + ".\n\n";
                        body += "To change your old password, please access the following link: <a href='" + url + "'>Lorveno (Reset Password)</a>.\n\n";
                        body += "The password change link will be active for the next 24 hours.";
                        break;
                }

                // The mail has a single recipient, the address loaded by GetEmailById.
                var emails = new List<string>();
                emails.Add(user.Email);
                EmailUtil.SendEmails(body, subject, emails);

                // This runs before Create, so it marks the ticket that existed before this request
                // rather than the one just generated.
                _resetPasswordRepository.UpdateLastTicketAsUsed(resetPassword.UserId);
                _resetPasswordRepository.Create(resetPassword);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar recuperar a senha.", ex);
            }

            _logger.LogDebug("exit: string RecoveryPassword(int userId)");
            return;
        }

        /// <summary>
        /// Both new-password fields are checked before any repository call. The current password is
        /// then verified by re-authenticating, and a null result becomes a WrongPassword validation
        /// error. The method returns the argument, not the reloaded record that received the new
        /// password.
        /// </summary>
        public User ChangePassword(User user, string currentPassword, string newPassword, string confirmPassword)
        {
            _logger.LogDebug("enter in: ChangePassword(User user)");
            _logger.LogDebug("user: [{0}]", user);

            try
            {
                // Either field being null or empty fails here, before the match check.
                if (string.IsNullOrEmpty(newPassword) || string.IsNullOrEmpty(confirmPassword))
                {
                    throw new ValidationException(_localizer["User.PasswordEmpty"]);
                }

                // Uses ordinal, case-sensitive equality, so "Secret" and "secret" do not match.
                if (!newPassword.Equals(confirmPassword))
                {
                    throw new ValidationException(_localizer["User.PasswordNotMatch"]);
                }

                var updatedUser = _userRepository.AuthenticatedUser(user.Username, currentPassword);

                if (updatedUser != null)
                {
                    // The new password is set on the record returned by authentication, and that
                    // record is what the repository saves.
                    updatedUser.Password = newPassword;
                    _userRepository.ChangePassword(updatedUser);

                    string subject, body;
                    switch (updatedUser.DefaultLanguage)
                    {
                        case "ES":
                            subject = "Nueva Contraseña";
                            body = "Hola, " + WebUtility.HtmlEncode(updatedUser.Name) + ".\n\nSu nueva contrase&ntilde;a el sistema Lorveno se ha cambiado correctamente. ";
                            body += "(su nombre de acesso es <b>" + WebUtility.HtmlEncode(updatedUser.Username) + "</b>).\n\n";
                            body += "Si no cambi&oacute; la contrase&ntilde;a, comun&iacute;quese con nuestro equipo de soporte.";
                            break;
                        case "PT":
                            subject = "Nova Senha";
                            body = "Ol&aacute;, " + WebUtility.HtmlEncode(updatedUser.Name) + ".\n\nSua nova senha no Sistema Lorveno foi alterada com sucesso. ";
                            body += "(seu nome de usu&aacute;rio &eacute; <b>" + WebUtility.HtmlEncode(updatedUser.Username) + "</b>).\n\n";
                            body += "Caso n&atilde;o tenha sido voc&ecirc; que alterou a senha, por favor entre em contato com nossa equipe de suporte.";
                            break;
                        default:
                            subject = "New Password";
                            body = "Hello, " + WebUtility.HtmlEncode(updatedUser.Name) + ".\n\nYour new password on the Lorveno System has been successfully changed. ";
                            body += "(your login is <b>" + WebUtility.HtmlEncode(updatedUser.Username) + "</b>).\n\n";
                            body += "If you didn't change the password, please contact our support team.";
                            break;
                    }

                    var emails = new List<string>();
                    emails.Add(updatedUser.Email);
                    // The confirmation mail goes out only after the repository write returns. It
                    // goes to the stored address of the reloaded record.
                    EmailUtil.SendEmails(body, subject, emails);
                }
                else
                {
                    throw new ValidationException(_localizer["User.WrongPassword"]);
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar a senha.", ex);
            }

            _logger.LogDebug("exit: ChangePassword(User user)");
            _logger.LogDebug("return: [{0}]", user);
            return user;
        }

        /// <summary>
        /// Builds the same kind of token link as RecoveryPassword for a freshly created user, but
        /// does not retire an earlier ticket first. It wraps its own repository failures, so Create
        /// receives a ServiceException.
        /// </summary>
        private void SendFirstPassword(User user)
        {
            _logger.LogDebug("enter in: void SendFirstPassword(User user)");
            _logger.LogDebug("user: [{0}]", user);

            try
            {
                var url = "http://platform.example/";
                var resetPassword = new ResetPassword()
                {
                    UserId = user.Id,
                    TokenHash = HashUtil.GenerateToken(16)
                };
                url += "recoverPassword.html?userid=" + resetPassword.UserId + "&tokenhash=" + resetPassword.TokenHash;

                string subject, body;

                // Uses the same language selection as RecoveryPassword: exact "ES" or "PT",
                // otherwise English.
                switch (user.DefaultLanguage)
                {
                    case "ES":
                        subject = "Usuario creado el Sistema Chipsfer";
                        // Both name and username are HTML-encoded because they are inserted into
                        // HTML markup.
                        body = "Hola, " + WebUtility.HtmlEncode(user.Name) + ".\n\nSu cuenta fue creada en Lorveno System y su nombre de usuario fue definido como <b>" + WebUtility.HtmlEncode(user.Username) + "</b>).\n\n";
                        body += "Para generar su contrase&ntilde;a, ingrese al siguiente link:  <a href='" + url + "'>Lorveno (Cambiar Contrase&ntilde;a)</a>.";
                        body += "El enlace de cambio de contrase&ntilde;a estar&aacute; activo durante las pr&oacute;ximas 24 horas.";
                        break;
                    case "PT":
                        subject = "Usuário criado no Sistema Chipsfer";
                        body = "Ol&aacute;, " + WebUtility.HtmlEncode(user.Name) + ".\n\n Sua conta foi criada no Sistema Lorveno e seu usu&aacute;rio ficou definido como <b>" + WebUtility.HtmlEncode(user.Username) + "</b>).\n\n";
                        body += "Para gerar a sua senha, entre no seguinte link: <a href='" + url + "'>Lorveno (Alterar Senha)</a>.";
                        body += "O link para a mudan&ccedil;a de senha estar&aacute; ativo pelas pr&oacute;ximas 24 horas.";
                        break;
                    default:
                        subject = "User created on Chipsfer System";
                        body = "Hello, " + WebUtility.HtmlEncode(user.Name) + ".\n\nYour account was created in Lorveno System and your username was defined as <b>" + WebUtility.HtmlEncode(user.Username) + "</b>).\n\n";
                        body += "To generate your password, enter the following link: <a href='" + url + "'>Lorveno (Reset Password)</a>.";
                        body += "The password change link will be active for the next 24 hours.";
                        break;
                }


                var emails = new List<string>();
                emails.Add(user.Email);
                EmailUtil.SendEmails(body, subject, emails);

                // The token row is stored only after the mail call returns.
                _resetPasswordRepository.Create(resetPassword);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar enviar a senha.", ex);
            }

            _logger.LogDebug("exit: void SendFirstPassword(User user)");
        }
    }
}
