/*
 * Record holding a URL with a user and password, an EventEnum event, owner, property and area
 * names, and a Fields dictionary keyed by PropertyForwarderFieldsEnum.
 */
using LorveNo.Domain.Enums;
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class PropertyForwarder
    {
        public long Id { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public EventEnum Event { get; set; }
        public string PropertyOwner { get; set; }
        public string PropertyName { get; set; }
        public string AreaName { get; set; }
        public Dictionary<PropertyForwarderFieldsEnum, string> Fields { get; set; }
    }
}
