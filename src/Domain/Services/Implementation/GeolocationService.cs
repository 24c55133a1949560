/*
 * Records an animal's position and, when the geolocation repository reports the animal out of its
 * property, creates a device alert for the users allowed to see it and emails the property's
 * addresses. It also builds a property for display: its animals loaded with the user's trajectory
 * access limit date, its gateways, and an area tree cut down around one selected area. ClearArea
 * and its three helpers change the Area objects from the dictionary in place. Repository failures
 * are rethrown as ServiceException, and problems shown to the user as ValidationException with
 * localized messages.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Email;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveNo.Domain.Services.Implementation
{
    public class GeolocationService : BaseService, IGeolocationService
    {
        private readonly IAnimalRepository _animalRepository;
        private readonly IAreaRepository _areaRepository;
        private readonly IGeolocationRepository _geolocationRepository;
        private readonly IPropertyRepository _propertyRepository;
        private readonly IUserRepository _userRepository;
        private readonly IResourceAreaRepository _resourceRepository;
        private readonly INotifyRepository _notifyRepository;
        private readonly INotifyDeviceRepository _notifyDeviceRepository;
        private readonly IUserNotifyRepository _userNotifyRepository;
        private readonly IGatewayRepository _gatewayRepository;
        private readonly IUserAccessControlRepository _userAccessControlRepository;
        private readonly ILogger<GeolocationService> _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public GeolocationService(ILogger<GeolocationService> logger, IAnimalRepository animalRepository, IAreaRepository areaRepository, IGeolocationRepository geolocationRepository, IPropertyRepository propertyRepository, IUserRepository userRepository, INotifyRepository notifyRepository, IResourceAreaRepository resourceRepository, IGatewayRepository gatewayRepository, IUserAccessControlRepository userAccessControlRepository, INotifyDeviceRepository notifyDeviceRepository, IUserNotifyRepository userNotifyRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _animalRepository = animalRepository;
            _areaRepository = areaRepository;
            _userRepository = userRepository;
            _geolocationRepository = geolocationRepository;
            _propertyRepository = propertyRepository;
            _resourceRepository = resourceRepository;
            _notifyRepository = notifyRepository;
            _notifyDeviceRepository = notifyDeviceRepository;
            _userNotifyRepository = userNotifyRepository;
            _gatewayRepository = gatewayRepository;
            _userAccessControlRepository = userAccessControlRepository;
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// The caller only has to supply the device code in geolocation.Animal.Device.Code. The
        /// posted Animal is replaced by the stored one before saving. The alert runs only after the
        /// geolocation row exists, because the out-of-property check uses the animal's Id and the
        /// NotifyDevice refers to this geolocation.
        /// </summary>
        public Geolocation Create(Geolocation geolocation, string propertyName)
        {
            _logger.LogDebug("enter in: Geolocation Create(Geolocation geolocation)");
            _logger.LogDebug("geolocation: [{0}]", geolocation);

            try
            {
                Property property = _propertyRepository.GetByName(propertyName, 0);

                long accountId = property.AccountId;

                //Buscando animal pelo código do dispositivo associado a ele
                Animal animal = _animalRepository.GetByDeviceCode(geolocation.Animal.Device.Code, property.Id);

                // An unmatched device code stops the call before any geolocation or alert is
                // written.
                if (animal == null)
                {
                    throw new ServiceException(_localizer["Geolocation.AnimalNotFound"]);
                }
                // Using the stored animal gives the saved row, the out-of-property check and the
                // email the real Id, Code, NickName and Device.
                geolocation.Animal = animal;
                //Adicionando Geolocalização
                _geolocationRepository.Create(geolocation);

                //Exibindo alerta de entrada no gateway
                if (_geolocationRepository.VerifyOutProperty(geolocation.Animal.Id))
                {
                    // One device notification for the property, linked to each user allowed to
                    // view the property's notifications.
                    Notify notify = _notifyRepository.Create(new Notify() {
                        Type = AlertEnum.Device,
                        PropertyId = property.Id,
                        Date = geolocation.DateTimeEvent,
                        CreationDate = DateTime.Now
                    });
                    _notifyDeviceRepository.Create(new NotifyDevice { Notify = notify, Type = AlertDeviceEnum.AnimalOutProperty, Device = animal.Device, Geolocation = geolocation });

                    // notify.Id is read from the object that _notifyRepository.Create returned, so
                    // the Notify must be created before this loop. A property with no such users
                    // still gets the Notify and NotifyDevice, but no per-user links.
                    foreach (long userId in _userRepository.GetUsersIdWhoCanViewNotifies(property.Id))
                    {
                        _userNotifyRepository.Create(new UserNotify { NotifyId = notify.Id, UserId = userId });
                    }

                    //Enviando alerta para emails cadastrados na propriedade
                    var nickName = "";
                    // The nickname becomes the second format argument after the animal code,
                    // wrapped with a leading space: Mimosa gives " (Mimosa)". With no nickname the
                    // argument is an empty string.
                    if (!String.IsNullOrEmpty(animal.NickName))
                    {
                        nickName = String.Format(" ({0})", animal.NickName);
                    }

                    var subject = String.Format(_localizer["Alert.EmailSubject"], property.Name);
                    var body = String.Format(_localizer["Alert.EmailBody"], animal.Code, nickName);

                    var to = new List<string>();
                    if (!String.IsNullOrEmpty(property.Email))
                    {
                        foreach (var email in property.Email.Split(';'))
                        {
                            if (!String.IsNullOrEmpty(email) && ValidateEmail(email))
                            {
                                to.Add(email);
                            }
                        }
                    }

                    // SendEmails is reached even when no address survived, and then gets an empty
                    // list. It runs after the geolocation and notifications are written, so a
                    // failure here leaves them in place.
                    EmailUtil.SendEmails(body, subject, to);
                }
            }
            catch (DuplicateKeyRepositoryException e)
            {
                // A duplicate key is reported as a localized ValidationException, not the generic
                // ServiceException. This handler is checked before the RepositoryException one.
                throw new ValidationException(_localizer["Geolocation.AlreadyExistsForAnimalAndDateTime"], e);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar geolocaliza&ccedil;&atilde;o", e);
            }

            _logger.LogDebug("exit: Geolocation Create(Geolocation geolocation)");
            _logger.LogDebug("return: [{0}]", geolocation);

            return geolocation;
        }

        /// <summary>
        /// Fills the property with animals, gateways and a pruned area tree. A null result from the
        /// animal, gateway or area repository leaves that part of the property as it was loaded.
        /// </summary>
        public Property GetProperty(long propertyId, long areaId, string username)
        {
            _logger.LogDebug("enter in: Property GetProperty(long propertyId, long areaId, string username)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("areaId: [{0}]", areaId);
            _logger.LogDebug("username: [{0}]", username);

            Property property = null;

            try
            {
                var dateRemoveTrajectory = _userAccessControlRepository.GetDateTrajectoryAccessLimit(username);

                property = _propertyRepository.GetById(propertyId);

                var animais = _animalRepository.GetAllGeolocationByPropertyId(propertyId, dateRemoveTrajectory);

                if (animais != null)
                {
                    property.Animal = animais;
                }

                var gateways = _gatewayRepository.GetAll(propertyId);

                if (gateways != null)
                {
                    property.Gateway = gateways;
                }

                // The areas are keyed by id and linked through AreaFather and AreaChildren.
                // ClearArea walks those links and cuts them in place.
                var areaDict = _areaRepository.GetHierarquicalArea(propertyId);

                if (areaDict != null)
                {
                    // An unknown areaId is rejected. A null dictionary skips all area handling.
                    if (areaDict.ContainsKey(areaId))
                    {
                        // Resources are attached only to the selected area, before pruning, so
                        // they stay on a node that is kept in the result.
                        areaDict[areaId].Resource = _resourceRepository.GetByArea(areaId);

                        Area area = this.ClearArea(areaDict, areaId);

                        // property.Area gets the children of the top node, not the top node
                        // itself. Example: for R > A > B at levels 1, 2 and 3 with B selected,
                        // ClearArea returns R, whose children are pruned to A alone. If the
                        // selected area has no father, property.Area is its own children, with
                        // their children cleared.
                        property.Area = area.AreaChildren;
                    }
                    else
                    {
                        throw new ValidationException(_localizer["Geolocation.AreaNotFound"]);
                    }
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar geolocalizacao", ex);
            }


            _logger.LogDebug("exit: Property GetProperty(long propertyId, long areaId)");
            _logger.LogDebug("return: [{0}]", property);

            return property;
        }

        /// <summary>
        /// The count and property id go to the repository unchanged, and its result is returned as
        /// is, null included.
        /// </summary>
        public ICollection<Geolocation> GetLastGeolocations(long NumberOfGeolocations, long PropertyId)
        {
            _logger.LogDebug("enter in: ICollection<Geolocation> GetLastGeolocations(long NumberOfGeolocations)");
            _logger.LogDebug("NumberOfGeolocations: [{0}]", NumberOfGeolocations);

            ICollection<Geolocation> geoLocations = new List<Geolocation>();
            try
            {
                geoLocations = _geolocationRepository.GetLastGeolocations(NumberOfGeolocations, PropertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as últimas " + NumberOfGeolocations.ToString() + " coordenenadas recebidas pelo sistema", ex);
            }

            _logger.LogDebug("exit: ICollection<Geolocation> GetLastGeolocations(long NumberOfGeolocations)");
            _logger.LogDebug("return: [{0}]", geoLocations);

            return geoLocations;
        }

        /// <summary>
        /// Passes false as the repository's second argument. A successful result replaces the
        /// initial empty list.
        /// </summary>
        public ICollection<Geolocation> GetGeoLocations(long trajectoryId)
        {
            _logger.LogDebug("enter in: ICollection<Geolocation> GetGeoLocations(long trajectoryId)");
            _logger.LogDebug("trajectoryId: [{0}]", trajectoryId);

            ICollection<Geolocation> geoLocations = new List<Geolocation>();
            try
            {
                geoLocations = _geolocationRepository.GetGeoLocations(trajectoryId, false);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as coordenadas de uma trajetória", ex);
            }

            _logger.LogDebug("exit: ICollection<Geolocation> GetGeoLocations(long trajectoryId)");
            _logger.LogDebug("return: [{0}]", geoLocations);

            return geoLocations;
        }

        /// <summary>
        /// Returns the top of the pruned hierarchy. Each ancestor keeps only the child on the path
        /// to areaId. The selected area keeps its direct children, and those children lose their
        /// own.
        /// </summary>
        private Area ClearArea(IDictionary<long, Area> dicArea, long areaId)
        {
            Area currentArea = null;

            if (dicArea.ContainsKey(areaId))
            {
                //Setar os nodes da Area
                currentArea = dicArea[areaId];

                //Pais
                this.RemoveNodeUpLevel(currentArea, currentArea.LevelHierarquical, areaId);

                //Filhos
                this.RemoveNodeDownLevel(currentArea, currentArea.LevelHierarquical, areaId);

                //Mesmo Nivel
                this.RemoveNodeSameLevel(currentArea, currentArea.LevelHierarquical, areaId);
            }
            else
            {
                throw new ValidationException(_localizer["Geolocation.AreaNotFound"]);
            }

            // Climbs AreaFather to the node with no father. A selected area without a father is
            // itself returned.
            if (currentArea.AreaFather != null)
            {
                do
                {
                    currentArea = currentArea.AreaFather;
                } while (currentArea.AreaFather != null);
            }

            return currentArea;
        }

        /// <summary>
        /// Recurses to the top first, then prunes on the way back, passing each node's Id to its
        /// father so the father knows which child lies on the path. Only nodes at least two levels
        /// above the selected one are pruned; the direct father is left to RemoveNodeSameLevel.
        /// Example: a level-3 selection prunes its level-1 ancestor.
        /// </summary>
        private void RemoveNodeUpLevel(Area area, int level, long areaId)
        {
            if (area.AreaFather != null)
            {
                this.RemoveNodeUpLevel(area.AreaFather, level, area.Id);
            }

            if (area.AreaChildren != null && area.LevelHierarquical + 2 <= level)
            {
                // Removes the first child, or the second when the first is on the path, until one
                // child is left. Example: [X, P, Y] with P on the path loses X, then Y, leaving
                // [P].
                while (area.AreaChildren.Count > 1)
                {
                    var removeArea = area.AreaChildren.ElementAt(0);

                    if (removeArea.Id == areaId)
                    {
                        removeArea = area.AreaChildren.ElementAt(1);
                    }

                    area.AreaChildren.Remove(removeArea);
                }
            }
        }

        /// <summary>
        /// The returned tree reaches exactly one level below the selected area.
        /// </summary>
        private void RemoveNodeDownLevel(Area area, int level, long areaId)
        {
            if (area.AreaChildren != null)
            {
                foreach (var child in area.AreaChildren)
                {
                    child.AreaChildren = null;
                }
            }
        }

        /// <summary>
        /// Reduces the father's children to the selected area alone with the same first-or-second
        /// loop, which drops its siblings. An area with no father is left unchanged.
        /// </summary>
        private void RemoveNodeSameLevel(Area area, int level, long areaId)
        {
            if (area.AreaFather != null)
            {
                var areaFather = area.AreaFather;

                if (areaFather.AreaChildren != null)
                {
                    while (areaFather.AreaChildren.Count > 1)
                    {
                        var removeArea = areaFather.AreaChildren.ElementAt(0);

                        if (removeArea.Id == areaId)
                        {
                            removeArea = areaFather.AreaChildren.ElementAt(1);
                        }

                        areaFather.AreaChildren.Remove(removeArea);
                    }
                }
            }
        }
    }
}
