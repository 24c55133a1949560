/*
 * Reads Profile records through the profile repository, by id or as a full list, rethrowing
 * repository failures as ServiceException with the original kept as the inner exception.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class ProfileService : BaseService, IProfileService
    {
        private readonly ILogger _logger;
        private readonly IProfileRepository _profileRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public ProfileService(ILogger<AreaService> logger,
                            IProfileRepository profileRepository,
                            IStringLocalizer<ServiceResource> localizer)
        {

            _logger = logger;
            _profileRepository = profileRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns whatever the repository yields for the id, with no null check of its own.
        /// </summary>
        public Profile GetById(long id)
        {
            _logger.LogDebug("enter in: Area GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Profile profile;

            try
            {
                profile = _profileRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Profile", e);
            }

            _logger.LogDebug("exit: Area GetById(long id)");
            _logger.LogDebug("return: [{0}]", profile);
            return profile;
        }
        /// <summary>
        /// Returns the repository's collection as is, with no sorting or filtering; its contents
        /// are not logged.
        /// </summary>
        public ICollection<Profile> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Profile> GetAll()");
            
            ICollection<Profile> lstProfile;

            try
            {
                lstProfile = _profileRepository.GetAll();
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de Profile", e);
            }

            _logger.LogDebug("exit: ICollection<Profile> GetAll()");
            return lstProfile;
        }
    }
}
