using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorveNo.Infrastructure.ForwarderData
{
    /// <summary>
    /// Builds the JSON a property's forwarder expects and posts it to the forwarder's URL.
    /// </summary>
    public static class ForwarderDataUtil
    {
        /// <summary>
        /// One key per entry of forwarder.Fields, named by the client and in the forwarder's
        /// order. Geocode carries the forwarder's Event as its number, PropertyId and the
        /// coordinate come from the gateway, Comments is the gateway's description, DateEvent is
        /// the alert date, and AnimalId is null, since a gateway event has no animal.
        /// </summary>
        public static string CreateJSONToForward(GatewayDTO gateway, DateTime dateEvent, PropertyForwarder forwarder)
        {
            var json = new JObject();

            foreach (var field in forwarder.Fields)
            {
                JToken value;
                switch (field.Key)
                {
                    case PropertyForwarderFieldsEnum.Geocode:
                        value = (int)forwarder.Event;
                        break;
                    case PropertyForwarderFieldsEnum.PropertyId:
                        value = gateway.PropertyId;
                        break;
                    case PropertyForwarderFieldsEnum.Longitude:
                        value = gateway.Coordinate?.X;
                        break;
                    case PropertyForwarderFieldsEnum.Latitude:
                        value = gateway.Coordinate?.Y;
                        break;
                    case PropertyForwarderFieldsEnum.Comments:
                        value = gateway.Description;
                        break;
                    case PropertyForwarderFieldsEnum.DateEvent:
                        value = dateEvent;
                        break;
                    default:
                        value = JValue.CreateNull();
                        break;
                }
                json.Add(field.Value, value ?? JValue.CreateNull());
            }

            return json.ToString(Formatting.None);
        }

        /// <summary>
        /// POSTs json to url with basic authentication; a non-success status throws
        /// HttpRequestException.
        /// </summary>
        public static void ForwardingDataToUrl(string url, string user, string password, string json)
        {
            using (var client = new HttpClient())
            {
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                client.PostAsync(url, content).Wait();
            }
        }
    }
}
