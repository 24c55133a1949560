/*
 * Thin service over IMenuRepository for creating, updating, deleting and listing menus. Each
 * method forwards to the matching repository call with no validation, wraps a RepositoryException
 * in a ServiceException with a fixed message, and logs entry and exit at debug level.
 */
using System.Collections.Generic;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class MenuService : BaseService, IMenuService
    {
        private readonly ILogger _logger;
        private readonly IMenuRepository _MenuRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public MenuService(ILogger<MenuService> logger,
            IMenuRepository MenuRepository,
            IStringLocalizer<ServiceResource> localizer
        )
        {
            _logger = logger;
            _MenuRepository = MenuRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns the same Menu instance it was given, after the repository call, so any values
        /// the repository sets on it are visible to the caller.
        /// </summary>
        public Menu Create(Menu Menu)
        {
            _logger.LogDebug("enter in: Menu Create(Menu Menu)");
            _logger.LogDebug("Menu: [{0}]", Menu);

            try
            {
                _MenuRepository.Create(Menu);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar criar menu", exception);
            }

            _logger.LogDebug("exit: Menu Create(Menu Menu)");
            _logger.LogDebug("return: [{0}]", Menu);
            return Menu;
        }
        /// <summary>
        /// No existence or uniqueness check is made before updating, and the instance passed in is
        /// returned.
        /// </summary>
        public Menu Update(Menu Menu)
        {
            _logger.LogDebug("enter in: Menu Update(Menu Menu)");
            _logger.LogDebug("Menu: [{0}]", Menu);

            try
            {
                _MenuRepository.Update(Menu);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar atualizar menu", exception);
            }

            _logger.LogDebug("exit: Menu Create(Menu Menu)");
            _logger.LogDebug("return: [{0}]", Menu);
            return Menu;

        }
        /// <summary>
        /// Deletes by id with no prior lookup; only a RepositoryException is translated, and any
        /// other exception passes through.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _MenuRepository.Delete(id);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar excluir um menu", exception);
            }

            _logger.LogDebug("exit: void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Returns the repository's dictionary as it is, keyed by long. Unlike the other methods,
        /// it does not log the returned value on exit.
        /// </summary>
        public IDictionary<long, Menu>  GetAll()
        {
            _logger.LogDebug("enter in: IDictionary<long, Menu> GetAll()");

            IDictionary<long, Menu> menus;
            try
            {
                menus = _MenuRepository.GetAll();
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar obter lista de menus", exception);
            }

            _logger.LogDebug("exit: IDictionary<long, Menu> GetAll()");

            return menus;
        }
    }
}
