/*
 * Returns every language from the repository sorted by Description. Repository failures are
 * wrapped in a ServiceException, and entry and result are logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    

    public class LanguageService : BaseService, ILanguageService
    {
        private readonly ILogger _logger;
        private readonly ILanguageRepository _languageRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public LanguageService(ILogger<LanguageService> logger, 
            ILanguageRepository languageRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _languageRepository = languageRepository;
            _localizer = localizer;
        }



        public ICollection<Language> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Language> GetAll()");

            ICollection<Language> languages  = new List<Language>();
            try
            {
                // The result is turned into a List because Sort needs one. The comparison uses
                // string.CompareTo, which follows the current culture. List.Sort is not stable, so
                // languages with equal descriptions can come back in any order.
                List<Language> list = _languageRepository.GetAll().ToList();

                //Ordenando pela tradução
                list.Sort(delegate (Language x, Language y)
                {
                    return x.Description.CompareTo(y.Description);
                });


                // The returned collection is a new list holding the sorted items.
                languages = new List<Language>(list);
                
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os idiomas", e);
            }

            _logger.LogDebug("exit: ICollection<Language> GetAll()");
            _logger.LogDebug("return: [{0}]", languages);
            return languages;

        }
    }
}
