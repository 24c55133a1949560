/*
 * Turns an incoming gateway status event into stored notification records, alert emails and a
 * forwarded JSON payload. InformStatus ignores latency alerts, finds the gateway by MAC, and goes
 * on only when the gateway exists and has StatusAlert enabled. It then converts the event date
 * with the gateway's UTC offset and writes a Notify first, because the NotifyGateway and
 * UserNotify rows written next need its id. After those writes it sends emails through
 * CreateGatewayAlertEmail and hands the event to the property's forwarder through
 * InitDataForwarder. Any exception is wrapped in a plain Exception, and this code does nothing to
 * roll back rows already written when a later step fails.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Email;
using LorveNo.Infrastructure.ForwarderData;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class GatewayStatusService : BaseService, IGatewayStatusService
    {
        private readonly ILogger _logger;
        private readonly IGatewayRepository _gatewayRepository;
        private readonly INotifyRepository _notifyRepository;
        private readonly INotifyGatewayRepository _notifyGatewayRepository;
        private readonly IUserRepository _userRepository;
        private readonly IUserNotifyRepository _userNotifyRepository;
        private readonly IPropertyForwarderRepository _propertyForwarderRepository;

        public GatewayStatusService(ILogger<GatewayStatusService> logger,
            IGatewayRepository gatewayRepository,
            INotifyRepository notifyRepository,
            INotifyGatewayRepository notifyGatewayRepository, 
            IUserRepository userRepository,
            IUserNotifyRepository userNotifyRepository,
            IPropertyForwarderRepository propertyForwarderRepository)
        {
            _logger = logger;
            _gatewayRepository = gatewayRepository;
            _notifyRepository = notifyRepository;
            _notifyGatewayRepository = notifyGatewayRepository;
            _userRepository = userRepository;
            _userNotifyRepository = userNotifyRepository;
            _propertyForwarderRepository = propertyForwarderRepository;
        }

        /// <summary>
        /// Skips silently, with debug logs only, for latency alerts, unknown MACs and gateways
        /// whose StatusAlert is off.
        /// </summary>
        public void InformStatus(GatewayLoriotStatusDTO gatewayStatus)
        {
            _logger.LogDebug("enter in: void InformStatus(GatewayLoriotStatusDTO gatewayStatus)");
            _logger.LogDebug("gatewayStatus: [{0}]", gatewayStatus);

            try
            {
                _logger.LogDebug("Alert type: " + gatewayStatus.AlertType);
                _logger.LogDebug("MAC: " + gatewayStatus.Gateway.MAC);

                // Only the latency alert type is filtered out; every other type, including
                // unrecognized ones, goes on to the gateway lookup.
                if (!(gatewayStatus.AlertType == "gateway-latency-too-high"))
                {
                    GatewayDTO gateway = _gatewayRepository.GetByMacAddress(gatewayStatus.Gateway.MAC);
                    if(gateway != null)
                    {
                        if(gateway.StatusAlert)
                        {
                            // The event date is overwritten in place, so the notification, the
                            // email text and the forwarded payload all carry the converted value;
                            // CreationDate goes through the same conversion starting from the
                            // server's DateTime.Now.
                            gatewayStatus.Date = DateTimeUtil.ConvertToTimezone(gatewayStatus.Date, (short)gateway.OffsetUTC);
                            Notify notify = new Notify
                            {
                                Type = AlertEnum.Gateway,
                                PropertyId = gateway.PropertyId,
                                Date = gatewayStatus.Date,
                                CreationDate = DateTimeUtil.ConvertToTimezone(DateTime.Now, (short)gateway.OffsetUTC)
                            };
                            // The returned object replaces the local one so that notify.Id, used
                            // by both link records below, is the value the repository produced.
                            notify = _notifyRepository.Create(notify);

                            NotifyGateway notifyGateway = new NotifyGateway
                            {
                                NotifyId = notify.Id,
                                GatewayId = gateway.Id
                            };
                            
                            // Only these two alert strings set Status; for any other non-latency
                            // type it keeps NotifyGateway's initial value, which the email treats
                            // as offline and the forwarder treats as online.
                            if (gatewayStatus.AlertType.Equals("gateway-offline"))
                            {
                                notifyGateway.Status = GatewayStatusEnum.Offline;
                            }

                            if (gatewayStatus.AlertType.Equals("gateway-online"))
                            {
                                notifyGateway.Status = GatewayStatusEnum.Online;
                            }

                            _notifyGatewayRepository.Create(notifyGateway);

                            // One UserNotify row is written per user allowed to view notifications
                            // for the property; an empty collection writes none.
                            ICollection<long> userIds = _userRepository.GetUsersIdWhoCanViewNotifies(notify.PropertyId);
                            if(userIds.Count > 0)
                            {
                                foreach(long userId in userIds)
                                {
                                    UserNotify userNotify = new UserNotify
                                    {
                                        NotifyId = notify.Id,
                                        UserId = userId
                                    };
                                    _userNotifyRepository.Create(userNotify);
                                }
                            }

                            // Email and forwarding run after all records are written, so a failure
                            // in either still leaves the notification rows stored while
                            // InformStatus throws.
                            CreateGatewayAlertEmail(gateway, gatewayStatus.Gateway.MAC, gatewayStatus.Date, notifyGateway.Status);

                            InitDataForwarder(gateway, gatewayStatus.Date, notifyGateway.Status);
                        }
                        else
                        {
                            _logger.LogDebug("O atributo \"Alerta de Status\" do Gateway de MAC " +
                                                gatewayStatus.Gateway.MAC + " está desativado.");
                        }
                    }   
                    else
                    {
                        _logger.LogDebug("O Gateway de MAC " + gatewayStatus.Gateway.MAC +
                                            " não foi encontrado no sistema.");
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Erro atualizar o status do Gateway", e);
            }

            _logger.LogDebug("exit: void InformStatus(GatewayLoriotStatusDTO gatewayStatus)");
        }

        /// <summary>
        /// Sends one email per alert recipient of the property, choosing subject and body text by
        /// each user's DefaultLanguage.
        /// </summary>
        private void CreateGatewayAlertEmail(GatewayDTO gateway, 
                                             string mac,
                                             DateTime dateAlert,
                                             GatewayStatusEnum gatewayStatusEnum)
        {
            _logger.LogDebug("enter in: void CreateGatewayAlertEmail(GatewayDTO gateway, string mac, DateTime dateAlert, GatewayStatusEnum gatewayStatusEnum)");
            _logger.LogDebug("gateway: [{0}]", gateway);
            _logger.LogDebug("mac: [{0}]", mac);
            _logger.LogDebug("dateAlert: [{0}]", dateAlert);
            _logger.LogDebug("gatewayStatusEnum: [{0}]", gatewayStatusEnum);

            try
            {
                var listUsersEmail = _notifyRepository.GetUsersReceiveAlerts(gateway.PropertyId);
                if(listUsersEmail.Count == 0)
                {
                    _logger.LogDebug("Nenhum email cadastrado pra receber alertas de gateway da propriedade "+
                        gateway.PropertyId);
                }
                else
                {
                    string subject;
                    string body;
                    string statusName;

                    // Only Online gets the online label; every other status value gets the offline
                    // label.
                    if(gatewayStatusEnum == GatewayStatusEnum.Online)
                    {
                        statusName = "Online";
                    }
                    else
                    {
                        statusName = "Offilne";
                    }

                    foreach(var user in listUsersEmail)
                    {
                        // Users with a null or empty DefaultLanguage get no email; any other code
                        // besides ES and PT falls through to the English text.
                        if(!String.IsNullOrEmpty(user.DefaultLanguage))
                        {
                            // Montando o email traduzido de acordo com lingua padrao do usuario
                            switch(user.DefaultLanguage)
                            {
                                case "ES":
                                    subject = "Alerta de Gateway " + statusName;
                                    // The body mixes an HTML bold tag and entity with newline
                                    // characters; a null Description concatenates as empty text.
                                    body = "<b>Gateway est&aacute; " + statusName + 
                                           ".</b>\n";
                                    body = body + "Fecha y Hora de la Alerta: " + dateAlert.ToString() +
                                           "\n";
                                    body = body + "Dispositivo: " + gateway.Description + 
                                           "\n";
                                    body = body + "MAC: " + mac;
                                    break;
                                case "PT":
                                    subject = "Alerta de Gateway " + statusName;
                                    body = "<b>Gateway est&aacute; " + statusName +
                                           ".</b>\n";
                                    body = body + "Data e Hora do Alerta: " + dateAlert.ToString() + 
                                           "\n";
                                    body = body + "Aparelho: " + gateway.Description + 
                                           "\n";
                                    body = body + "MAC: " + mac;
                                    break;
                                default:
                                    // ENGLISH
                                    subject = "Gateway " + statusName + " Alert";
                                    body = "<b>Gateway is " + statusName +
                                           ".</b>\n";
                                    body = body + "Alert Date and Time: " + dateAlert.ToString() + 
                                           "\n";
                                    body = body +  "Device: " + gateway.Description + 
                                           "\n";
                                    body = body + "MAC: " + mac;
                                    break;
                            }

                            // Each recipient gets a separate SendEmails call with a one-address
                            // list, which lets the language differ per user.
                            List<string> emailsFrom = new List<string>();
                            emailsFrom.Add(user.Email);
                        
                            EmailUtil.SendEmails(body, subject, emailsFrom);
                        }
                        else
                        {
                            _logger.LogDebug("Nenhuma linguagem padrao cadastrada para o usuario " + user.Name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only e.Message is carried into the new exception, which InformStatus then
                // catches and wraps again.
                throw new Exception(e.Message);
            }

            _logger.LogDebug("exit: void CreateGatewayAlertEmail(GatewayDTO gateway, string mac, DateTime dateAlert, GatewayStatusEnum gatewayStatusEnum)");
        }

        /// <summary>
        /// Loads the property's forwarder settings, sets Event from the status, builds JSON from
        /// the gateway, alert date and settings, and hands it to ForwardingDataToUrl with the
        /// stored URL and credentials.
        /// </summary>
        private void InitDataForwarder(GatewayDTO gateway, DateTime dateAlert, GatewayStatusEnum gatewayStatusEnum)
        {
            PropertyForwarder propertyForwarder = 
                _propertyForwarderRepository.GetByPropertyId(gateway.PropertyId);

            // Event is set before the settings object is passed to CreateJSONToForward; only
            // Offline maps to the offline event, and every other status maps to the online one.
            if(gatewayStatusEnum == GatewayStatusEnum.Offline)
            {
                propertyForwarder.Event = EventEnum.GatewayOffilne;
            }
            else
            {
                propertyForwarder.Event = EventEnum.GatewayOnline;
            }

            string json = ForwarderDataUtil.CreateJSONToForward(gateway,
                                                                dateAlert,
                                                                propertyForwarder);
            
            ForwarderDataUtil.ForwardingDataToUrl(propertyForwarder.Url, 
                                                  propertyForwarder.User, 
                                                  propertyForwarder.Password, 
                                                  json);
        }
    }
}
