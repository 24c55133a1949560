/*
 * Manages property records for an account. Create and Update validate a property, save its
 * georeferencing through the georeferencing service, and then persist the property through the
 * property repository. The read methods fetch single properties, per-user lists, coordinates and
 * UTC offsets. The user-scoped lists first resolve the username to a user through the user
 * repository, then query properties by that user's Id. ListDataTable builds a paged response from
 * List plus a separate repository count. Repository exceptions raised inside the try blocks are
 * rewrapped as ServiceException with the original as inner exception, and rule violations surface
 * as ValidationException carrying a localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using TimeZoneNames;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Every public method follows the same shape. It logs on entry with its arguments, does the
    /// work inside a try that turns RepositoryException into ServiceException, and logs the result
    /// on exit. GetTimezones is the one method that catches any exception.
    /// </summary>
    public class PropertyService : BaseService, IPropertyService
    {
        private readonly ILogger _logger;
        private readonly IPropertyRepository _propertyRepository;
        private readonly IUserRepository _userRepository;
        private readonly IGeoreferencingService _georeferencingService;
        /// <summary>
        /// Supplies the localized messages for ValidationException, looked up by keys such as
        /// Property.NameEmpty.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public PropertyService(ILogger<PropertyService> logger, IPropertyRepository propertyRepository, IUserRepository userRepository, IGeoreferencingService georeferencingService, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _propertyRepository = propertyRepository;
            _userRepository = userRepository;
            _georeferencingService = georeferencingService;
            _localizer = localizer;
        }

        public Property Create(Property property)
        {
            _logger.LogDebug("enter in: Property Create(Property property)");
            _logger.LogDebug("property: [{@property}]", property);

            // Validation runs first and trims Name in place, so the trimmed name is the one
            // checked for duplicates and stored; nothing is written if validation throws.
            ValidateSave(property);

            // The georeferencing is saved before the property is created, so if the property
            // insert then fails, the georeferencing stays saved.
            if (property.Georeferencing != null)
            {
                _georeferencingService.Save(property.Georeferencing);
            }

            try
            {
                _propertyRepository.Create(property);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar criar Propriedade", ex);
            }

            _logger.LogDebug("exit: Property Create(Property property)");
            _logger.LogDebug("return: [{@property}]", property);

            // Returns the caller's own instance rather than a new object.
            return property;
        }

        public Property Update(Property property)
        {
            _logger.LogDebug("enter in: Property Update(Property property)");
            _logger.LogDebug("property: [{@property}]", property);

            // Uses the same validation as Create. The duplicate-name check ignores a match with
            // this property's own Id, so saving without renaming passes.
            ValidateSave(property);

            // The georeferencing always goes through Save here, whatever its Id, unlike
            // ResourceAreaService.Update, which chooses between Update and Save.
            if (property.Georeferencing != null)
            {
                _georeferencingService.Save(property.Georeferencing);
            }

            try
            {
                _propertyRepository.Update(property);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar atualizar Propriedade", ex);
            }

            _logger.LogDebug("exit: Property Create(Property property)");
            _logger.LogDebug("return: [{@property}]", property);

            return property;
        }

        public void Delete(long id, long accountId)
        {
            _logger.LogDebug("enter in: void Delete(long id, long accountId)");
            _logger.LogDebug("id: [{@id}]", id);

            try
            {
                // Deletes only when the stored property belongs to accountId. A missing property
                // gives null and another account gives a different Id, so in both cases the method
                // returns without deleting and without error. Example: property 7 owned by account
                // 3, called with accountId 4, does nothing.
                if (_propertyRepository.GetById(id)?.Account?.Id == accountId)
                    _propertyRepository.Delete(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar excluir Propriedade", ex);
            }

            _logger.LogDebug("exit: void Delete(long id, long accountId)");
            _logger.LogDebug("return: [{@id}]", id);
        }

        public Property GetById(long id)
        {
            _logger.LogDebug("enter in: Property GetById(long id)");
            _logger.LogDebug("id: [{@id}]", id);

            Property property;

            try
            {
                // Whatever the repository returns, including null, is passed back unchanged.
                property = _propertyRepository.GetById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar obter Propriedade", ex);
            }

            _logger.LogDebug($"exit: Property GetById(long id)");
            _logger.LogDebug("return: [{@property}]", property);

            return property;
        }

        public ICollection<Property> GetAll(string username)
        {
            _logger.LogDebug("enter in: ICollection<Property> GetAll(string username)");
            _logger.LogDebug("username: [{@username}]", username);

            ICollection<Property> properties;

            // The username is resolved to a user before the try, so a RepositoryException from
            // this lookup is not rewrapped as ServiceException. The properties are then queried by
            // that user's Id.
            User user = _userRepository.GetByUsername(username);

            try
            {
                properties = _propertyRepository.GetAll(user.Id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar obter lista de Propriedades", ex);
            }

            _logger.LogDebug($"exit: ICollection<Property> GetAll(string username)");

            return properties;
        }

        public ICollection<PropertyDTO> GetAllDTO(string username)
        {
            _logger.LogDebug("enter in: ICollection<PropertyDTO> GetAllDTO(string username)");
            _logger.LogDebug("username: [{@username}]", username);

            ICollection<PropertyDTO> properties;

            // Same flow as GetAll, but the repository is asked for PropertyDTO projections instead
            // of full Property entities.
            User user = _userRepository.GetByUsername(username);

            try
            {
                properties = _propertyRepository.GetAllDTO(user.Id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar obter lista de Propriedades", ex);
            }

            _logger.LogDebug($"exit: ICollection<PropertyDTO> GetAllDTO(string username)");

            return properties;
        }

        public Georeferencing GetGeoreferencingById(long id)
        {
            _logger.LogDebug("enter in: Georeferencing GetGeoreferencingById(long id)");
            _logger.LogDebug("id: [{@id}]", id);

            Georeferencing georeferencing;

            try
            {
                georeferencing = _propertyRepository.GetGeoreferencingById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar obter as coordenadas de uma Propriedade", ex);
            }

            _logger.LogDebug("exit: Georeferencing GetGeoreferencingById(long id)");
            _logger.LogDebug("return: [{@georeferencing}]", georeferencing);

            return georeferencing;
        }

        /// <summary>
        /// search, lenght and start go straight to the repository with no range checks here;
        /// ListDataTable passes the request's Length and Start into them.
        /// </summary>
        public ICollection<Property> List(string search, int lenght, long start, long accountId)
        {
            _logger.LogDebug("enter in: Property List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{@search}]", search);
            _logger.LogDebug("lenght: [{@lenght}]", lenght);
            _logger.LogDebug("start: [{@start}]", start);
            _logger.LogDebug("accountId: [{@accountId}]", accountId);

            // The empty list is replaced by the repository result, so a caller can still get null
            // if the repository returns it; ListDataTable checks for that.
            ICollection<Property> properties = new List<Property>();

            try
            {
                properties = _propertyRepository.List(search, lenght, start, accountId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar listar Propriedade", ex);
            }

            _logger.LogDebug("exit: ICollection<Property> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{@searchResult}]", properties);

            return properties;
        }

        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)");
            _logger.LogDebug("dtRequest: [{@dtRequest}]", dtRequest);
            _logger.LogDebug("accountId: [{@accountId}]", accountId);

            var result = new DataTableResponseDTO();

            // Draw is echoed back unchanged so the client can match this response to its request.
            result.Draw = dtRequest.Draw;

            // A zero page size is rejected before any query, which also keeps the page-count
            // division below from dividing by zero.
            if (dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);

            try
            {
                result.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, accountId);

                // RecordsFiltered comes from a separate Count query with the same search and
                // account, not from the size of the returned page.
                if (result.Data != null)
                {
                    // Total records
                    result.RecordsFiltered = _propertyRepository.Count(dtRequest.Search, accountId);
                }
                else
                {
                    result.RecordsFiltered = 0;
                }

                // Pages are rounded up: 23 matching records with Length 10 give 23 / 10.0 = 2.3,
                // ceiling 3.
                result.PagesTotal = Convert.ToInt32(Math.Ceiling(((double)result.RecordsFiltered / dtRequest.Length)));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar listar Propriedade", ex);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long accountId)");
            _logger.LogDebug("return: [{@searchResult}]", result);

            return result;
        }

        public ICollection<Timezone> GetTimezones(string languageCode)
        {
            ICollection<Timezone> timezones = new List<Timezone>();

            _logger.LogDebug("enter in: IDictionary<string,string> Timezones(string languageCode)");
            _logger.LogDebug("languageCode: [{@languageCode}]", languageCode);

            try
            {
                // The country code is taken from the last two characters of languageCode, so
                // "pt-BR" asks for the zones of country BR named in pt-BR. A null code, or one
                // shorter than two characters, throws inside the try and comes back as
                // ServiceException.
                var timezonesDictionary = TimeZoneNames.TZNames.GetTimeZonesForCountry(
                                                                languageCode.Substring(languageCode.Length - 2, 2),
                                                                languageCode);

                // Each dictionary entry becomes one Timezone, with the zone id as id and its
                // localized name as name, in the dictionary's key order.
                foreach (var timezone in timezonesDictionary.Keys)
                {
                    Timezone t = new Timezone();
                    t.id = timezone;
                    t.name = timezonesDictionary[timezone];
                    timezones.Add(t);
                }

            }
            catch (Exception ex)
            {
                // This catches any exception, not only RepositoryException, since nothing in the
                // try touches a repository.
                throw new ServiceException(@"Erro ao listar Timezones", ex);
            }

            _logger.LogDebug("exit: IDictionary<string,string> Timezones(string languageCode)");
            _logger.LogDebug("return: [{@timezones}]", timezones);

            return timezones;
        }


        public int GetOffsetUTCById(long propertyId)
        {
            _logger.LogDebug("enter in: int GetOffsetUTCById(long propertyId)");
            _logger.LogDebug("propertyId: [{@propertyId}]", propertyId);

            int offset;

            try
            {
                // The offset is the integer the repository returns for the property; no conversion
                // is applied here.
                offset = _propertyRepository.GetOffsetUTCById(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar obter o offset da Propriedade", ex);
            }

            _logger.LogDebug("exit: int GetOffsetUTCById(long propertyId)");
            _logger.LogDebug("return: [{@offset}]", offset);

            return offset;
        }

        // Private methods
        private void ValidateSave(Property property)
        {
            //Conta é nulo?
            if (property.Account == null)
                throw new ValidationException(_localizer["Property.AccountEmpty"]);

            //Nome está vazio?
            if (String.IsNullOrEmpty(property.Name))
                throw new ValidationException(_localizer["Property.NameEmpty"]);

            //Trim nos itens
            property.Name = property.Name.Trim();

            //Nome repetido?
            var homonymousProperty = _propertyRepository.GetByName(property.Name, property.Account.Id);
            // A same-name match in the same account is allowed only when it is this very property,
            // so renaming to a name used by another property of the account fails.
            if (homonymousProperty != null && homonymousProperty.Id != property.Id)
                throw new ValidationException(_localizer["Property.NameAlreadyUsed"]);

            // Street and city must be given together. Street "Main" with no CityId fails with
            // CityEmpty, and Street "" with a CityId fails with AddressEmpty. A null Street is not
            // equal to "", so it takes the first branch and requires a CityId.
            if (property.Address != null)
            {
                if (property.Address.Street != "")
                {
                    //A cidade está vazia?
                    if (property.Address.CityId == null)
                        throw new ValidationException(_localizer["Property.CityEmpty"]);
                }

                if (property.Address.Street == "")
                {
                    //Cidade informada sem endereço?
                    if (property.Address.CityId != null)
                        throw new ValidationException(_localizer["Property.AddressEmpty"]);
                }
            }
        }
    }
}
