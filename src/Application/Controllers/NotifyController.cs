/*
 * Serves notification endpoints under api/Notify for the signed-in user. They cover a verification
 * check, marking notifications as read, and three variants of a top-50 listing wrapped in a
 * DataTableResponseDTO. Every call reads the caller's username, account or property through the
 * base controller helpers and forwards them with request values to INotifyService.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class NotifyController : BaseController
    {
        private readonly INotifyService _notifyService;

        public NotifyController(INotifyService notifyService)
        {
            _notifyService = notifyService;
        }

        [HttpGet("")]
        public string Get()
        {
            var user = GetUser();
            long accountId = GetAccount().Id;
            long propertyId = GetPropertyId();
            return _notifyService.Verify(user.Username, accountId, propertyId);
        }

        [HttpPut("readed/{id}")]
        public string UpdateRead(long id)
        {
            // Errors are not rethrown. An empty string means success, and any exception's message
            // becomes the response body, so callers must inspect the text rather than the status
            // code.
            try
            {
                _notifyService.UpdateRead(id, GetUser().Username);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Follows the same empty-string-or-message convention as the single-id version, but marks
        /// every id in the list against the caller's username.
        /// </summary>
        [HttpPost("readednotifies")]
        public string UpdateRead(List<string> notifyIds)
        {
            try
            {
                _notifyService.UpdateRead(notifyIds, GetUser().Username);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [HttpGet("gettop50geo")]
        public DataTableResponseDTO GetTop50Geo()
        {
            var user = GetUser();
            Console.Write("GetTop50Geo()");
            // Passing null for both readed and id leaves those filters unset, unlike the overload
            // below, which takes them from the route.
            var response = new DataTableResponseDTO() { Data = _notifyService.GetTop50GeoByUser(user.Username, null, null, GetPropertyId()) };
            return response;
        }

        [HttpGet("gettop50geo/{readed}/{id}")]
        public DataTableResponseDTO GetTop50Geo(bool Readed, int? id)
        {
            var user = GetUser();
            var response = new DataTableResponseDTO() { Data = _notifyService.GetTop50GeoByUser(user.Username, Readed, id, GetPropertyId()) };
            return response;
        }


        [HttpGet("search")]
        public DataTableResponseDTO GetTop50GeoSearch(DateTime? initialDate, DateTime? finalDate, AlertDeviceEnum alertType)
        {
            var user = GetUser();
            long accountId = GetAccount().Id;
            long propertyId = GetPropertyId();


            // Uses a different GetTop50GeoByUser overload that also takes the account id, the
            // optional date range and the alert type bound from the query string.
            var response = new DataTableResponseDTO() { Data = _notifyService.GetTop50GeoByUser(user.Username, accountId, propertyId, initialDate, finalDate, alertType) };
            return response;
        }
    }
}
