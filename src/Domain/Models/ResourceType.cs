/*
 * Account-scoped resource category with a name, a measurement label, its resources and a geometry
 * kind.
 */
using LorveNo.Domain.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class ResourceType : BaseModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Measurement { get; set; }
        public ICollection<Resource> Resource { get; set; }
        public Account Account { get; set; }
        /// <summary>
        /// Newtonsoft.Json writes GeometryType as the enum member name instead of its number, and
        /// reads names back.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public GeometryTypeEnum GeometryType { get; set; }
    }
}
