/*
 * Wraps the notify repository as a service layer: it creates, updates and marks notifications as
 * read, and returns them per user, logging entry and exit of each call. Callers pass a username,
 * which is resolved to a user id through the user repository before the notify repository is
 * queried or updated. When notifications are shown to a user, CreateMessage turns each into a
 * localized text, looking up animal and area names through their own repositories. Repository
 * failures are rethrown as ServiceException with the original as inner exception, in the methods
 * that catch them.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Text;


namespace LorveNo.Domain.Services.Implementation
{
    public class NotifyService : BaseService, INotifyService
    {

        private readonly ILogger _logger;
        private readonly INotifyRepository _notifyRepository;
        private readonly IAnimalRepository _animalRepository;
        private readonly IAreaRepository _areaRepository;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Holds the localized message templates that CreateMessage fills with device, animal, area
        /// or gateway details.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public NotifyService(ILogger<LotService> logger,
                            INotifyRepository notifyRepository,
                            IAnimalRepository animalRepository,
                            IAreaRepository areaRepository,
                            IUserRepository userRepository,
                            IStringLocalizer<ServiceResource> localizer)
        {

            _logger = logger;
            _notifyRepository = notifyRepository;
            _animalRepository = animalRepository;
            _areaRepository = areaRepository;
            _userRepository = userRepository;
            _localizer = localizer;
        }


        /// <summary>
        /// Returns the same object it received, not a new one read back from the repository.
        /// </summary>
        public Notify Create(Notify not)
        {
            _logger.LogDebug("enter in: Notify Create(Notify not)");
            _logger.LogDebug("not: [{0}]", not);

            try
            {
                _notifyRepository.Create(not);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar notify", e);
            }

            _logger.LogDebug("exit: Notify Create(Notify not)");
            _logger.LogDebug("return: [{0}]", not);
            return not;
        }


        public Notify Update(Notify not)
        {
            _logger.LogDebug("enter in: Notify Update(Notify not)");
            _logger.LogDebug("not: [{0}]", not);

            try
            {
                _notifyRepository.Update(not);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar notify", e);
            }

            _logger.LogDebug("exit: Notify Update(Notify not)");
            _logger.LogDebug("return: [{0}]", not);
            return not;
        }

        /// <summary>
        /// Marks a single notification as read for the user named by username.
        /// </summary>
        public void UpdateRead(long notifyId, String username)
        {
            _logger.LogDebug("enter in: void UpdateRead(long notifyId, string username)");
            _logger.LogDebug("notifyId: [{0}]", notifyId);
            _logger.LogDebug("username: [{0}]", username);

            // The username must resolve to a user, because user.Id is read with no null check.
            var user = _userRepository.GetByUsername(username);
            _notifyRepository.UpdateRead(notifyId, user.Id);

            _logger.LogDebug("exit: void UpdateRead(long notifyId, string username)");
        }

        /// <summary>
        /// Batch form of UpdateRead: ids arrive as strings and are marked one at a time, all for
        /// the same user.
        /// </summary>
        public void UpdateRead(List<string> notifyIds, String username)
        {
            _logger.LogDebug("enter in: void UpdateRead(List<string> notifyIds, string username)");
            _logger.LogDebug("notifyIds: [{0}]", notifyIds);
            _logger.LogDebug("username: [{0}]", username);

            // The user is looked up once and reused for every id in the list.
            var user = _userRepository.GetByUsername(username);
            int notifyCount = notifyIds.Count;
            for (int i = 0; i < notifyCount; i++)
            {
                // Convert.ToInt64 turns a null entry into 0 and throws FormatException on text
                // that is not a number; ids before the bad one are already marked by then.
                _notifyRepository.UpdateRead(Convert.ToInt64(notifyIds[i]), user.Id);
            }
            _logger.LogDebug("exit: void UpdateRead(List<string> notifyIds, string username)");
        }



        /// <summary>
        /// Returns the single NotifyDTO the repository gives for this user id; Verify depends on it
        /// and treats a null result as nothing to show.
        /// </summary>
        public NotifyDTO GetByUser(long userId)
        {
            _logger.LogDebug("enter in: NotifyDTO GetByUser(long userId)");
            _logger.LogDebug("userId: [{0}]", userId);

            NotifyDTO notifyDTO;
            try
            {
                notifyDTO = _notifyRepository.GetByUser(userId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter notify", e);
            }

            _logger.LogDebug("exit: NotifyDTO GetByUser(long userId)");
            _logger.LogDebug("return: [{0}]", notifyDTO);
            return notifyDTO;
        }

        /// <summary>
        /// Returns up to what the repository selects for the user, with each item's Message filled
        /// in, or an empty list if the user has notifications turned off.
        /// </summary>
        public ICollection<NotifyDTO> GetTop50GeoByUser(String username, bool? readed, int? id, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<NotifyDTO> GetTop50GeoByUser(string username, bool? readed, int? id,  long propertyId)");
            _logger.LogDebug("username: [{0}]", username);
            _logger.LogDebug("readed: [{0}]", readed);
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<NotifyDTO> lstNotifiesDTO = new List<NotifyDTO>();
            
            // The user lookup sits outside the try, so exceptions it raises reach the caller as
            // they are.
            var user = _userRepository.GetByUsername(username);
            try
            {

                // When ViewNotifies is false, the empty list created above is returned and the
                // repository is not queried.
                if (user.ViewNotifies)
                {
                    lstNotifiesDTO = _notifyRepository.GetTop50GeoByUser(user.Id, readed, id, propertyId);

                    // Builds the display text per item; for animal alerts each item costs extra
                    // repository lookups in CreateMessage.
                    foreach (NotifyDTO notify in lstNotifiesDTO)
                    {
                        notify.Message = CreateMessage(notify);
                    }
                }
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Error when getting the last 50 geo notifications. ", e);
            }

            _logger.LogDebug("exit: ICollection<NotifyDTO> GetTop50GeoByUser(string username, bool? readed, int? id,  long propertyId)");
            _logger.LogDebug("return: [{0}]", lstNotifiesDTO);
            return lstNotifiesDTO;
        }
        /// <summary>
        /// Returns what the repository found for the user, dates and alert type.
        /// </summary>
        public ICollection<NotifyDTO> GetTop50GeoByUser(String username, long accountId, long propertyId, DateTime? initialDate, DateTime? finalDate, AlertDeviceEnum alertType)
        {
            _logger.LogDebug("enter in: ICollection<NotifyDTO> GetTop50GeoByUser(string username, long accountId, long propertyId)");
            _logger.LogDebug("username: [{0}]", username);
            _logger.LogDebug("accountId: [{0}]", accountId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // This overload does not call CreateMessage, so Message keeps whatever the repository
            // put in the DTOs.
            ICollection<NotifyDTO> lstNotifiesDTO;
            var user = _userRepository.GetByUsername(username);

            try
            {
                lstNotifiesDTO = _notifyRepository.GetTop50GeoByUser(user.Id, accountId, propertyId,  initialDate,  finalDate, alertType);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Error when getting the last 50 geo notifications. ", e);
            }

            _logger.LogDebug("exit: ICollection<NotifyDTO> GetTop50GeoByUser(string username, long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", lstNotifiesDTO);
            return lstNotifiesDTO;
        }

        /// <summary>
        /// Builds the message for the user's notification and marks that notification as read,
        /// returning an empty string when there is none; accountId and propertyId appear only in
        /// the log.
        /// </summary>
        public String Verify(String username, long accountId, long propertyId)
        {
            _logger.LogDebug("enter in: string Verify(string username, long accountId, long propertyId)");
            _logger.LogDebug("username: [{0}]", username);
            _logger.LogDebug("accountId: [{0}]", accountId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            String message = "";

            var user = _userRepository.GetByUsername(username);

            NotifyDTO notify = GetByUser(user.Id);
            if (notify != null)
            {
                message = CreateMessage(notify);

                // Runs only after the message is built, so the notification is marked read only
                // when it had text to show.
                _notifyRepository.UpdateRead(notify.Id, user.Id);
            }

            _logger.LogDebug("exit: string Verify(string username, long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", message);
            return message;

        }


        /// <summary>
        /// Chooses a localized template from the notify type, then from the device alert type or
        /// gateway status, and fills it in; returns an empty string for a null notify or a device
        /// type with no branch below.
        /// </summary>
        private String CreateMessage(NotifyDTO notify)
        {
            _logger.LogDebug("enter in: string CreateMessage(NotifyDTO notify)");
            _logger.LogDebug("notify: [{0}]", notify);


            String message = "";

            if (notify != null)
            {

                if (notify.Type == AlertEnum.Device)
                {
                    NotifyDeviceDTO notifyDevice = notify.NotifyDevice;
                    if (notifyDevice.Type == AlertDeviceEnum.Battery)
                    {
                        // Example: BatteryPercentage 40 or 60 gives GettingLow, while 15 or 10
                        // gives AlmostEmpty.
                        if ((notifyDevice.BatteryPercentage <= 60) && (notifyDevice.BatteryPercentage > 15))
                        {
                            message = String.Format(_localizer["Notify.Alert.Device.GettingLow"], notifyDevice.Code);
                        }
                        else
                        {
                            message = String.Format(_localizer["Notify.Alert.Device.AlmostEmpty"], notifyDevice.Code);

                        }
                    }
                    else if (notifyDevice.Type == AlertDeviceEnum.AnimalOutArea)
                    {
                        // Both the animal and the area are resolved by id here, so each such
                        // message costs two repository calls.
                        var animal = _animalRepository.GetByGeolocationId(notifyDevice.GeolocationId);
                        var area = _areaRepository.GetNameById(notifyDevice.AreaId);

                        // Example: code "A12" with nickname "Bella" becomes "A12 - Bella"; without
                        // a nickname, only "A12".
                        StringBuilder animalCode = new StringBuilder(animal.Code);
                        if (!String.IsNullOrEmpty(animal.NickName))
                        {
                            animalCode.Append(" - " + animal.NickName);
                        }

                        message = String.Format(_localizer["Notify.Alert.Device.AnimalOutArea"], animalCode.ToString(), area);

                    }
                    else if (notifyDevice.Type == AlertDeviceEnum.AnimalOutProperty)
                    {
                        // The property variant needs only the animal, so no area name is looked
                        // up.
                        var animal = _animalRepository.GetByGeolocationId(notifyDevice.GeolocationId);

                        StringBuilder animalCode = new StringBuilder(animal.Code);
                        if (!String.IsNullOrEmpty(animal.NickName))
                        {
                            animalCode.Append(" - " + animal.NickName);
                        }

                        message = String.Format(_localizer["Notify.Alert.Device.AnimalOutProperty"], animalCode.ToString());
                    }
                    else if (notifyDevice.Type == AlertDeviceEnum.AnomalyOnDevice)
                    {
                        // The anomaly, SD card, cable, reset and fallen branches all fill their
                        // template with the device code alone.
                        message = String.Format(_localizer["Notify.Alert.Device.Anomaly"], notifyDevice.Code);
                    }
                    else if (notifyDevice.Type == AlertDeviceEnum.SDCardDiskSpace)
                    {
                        message = String.Format(_localizer["Notify.Alert.Device.SDCardAlmostFull"], notifyDevice.Code);
                    }
                    else if (notifyDevice.Type == AlertDeviceEnum.SecurityCableTampered)
                    {
                        message = String.Format(_localizer["Notify.Alert.Device.SecurityCableTampered"], notifyDevice.Code);
                    }
                    else if (notifyDevice.Type == AlertDeviceEnum.DeviceReset)
                    {
                        message = String.Format(_localizer["Notify.Alert.Device.Reset"], notifyDevice.Code);
                    }
                    else if (notifyDevice.Type == AlertDeviceEnum.FallenDevice)
                    {
                        message = String.Format(_localizer["Notify.Alert.Device.FallenDevice"], notifyDevice.Code);
                    }
                }
                else
                {
                    // Any type other than Device is read as a gateway notification, so
                    // NotifyGateway is expected to be set.
                    NotifyGatewayDTO notifyGateway = notify.NotifyGateway;
                    if (notifyGateway.Status == GatewayStatusEnum.Offline)
                    {
                        // The template gets one argument, the description followed by the MAC in
                        // parentheses, such as "Barn (AA:BB:CC:DD:EE:FF)".
                        message = String.Format(_localizer["Notify.Alert.Gateway.Offline"], (notifyGateway.GatewayDescription + " (" + notifyGateway.GatewayMAC + ")"));
                    }
                    else
                    {
                        // Every status other than Offline produces the Online message.
                        message = String.Format(_localizer["Notify.Alert.Gateway.Online"], (notifyGateway.GatewayDescription + " (" + notifyGateway.GatewayMAC + ")"));
                    }
                }
            }


            _logger.LogDebug("exit: string CreateMessage(Notify notify)");
            _logger.LogDebug("return: [{0}]", message);
            return message;
        }
    }
}
