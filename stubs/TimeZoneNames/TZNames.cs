// Stand-in for the TimeZoneNames package (not served here): the one member LorveNo calls,
// answered from this machine's tz data (zone.tab) and .NET's own time-zone display names.
using System;
using System.Collections.Generic;
using System.IO;

namespace TimeZoneNames
{
    public static class TZNames
    {
        private const string ZoneTab = "/usr/share/zoneinfo/zone.tab";

        public static IDictionary<string, string> GetTimeZonesForCountry(string countryCode, string languageCode)
        {
            var zones = new SortedDictionary<string, string>(StringComparer.Ordinal);

            foreach (var line in File.ReadLines(ZoneTab))
            {
                if (line.StartsWith("#"))
                    continue;

                var fields = line.Split('\t');
                if (fields.Length < 3 || !string.Equals(fields[0], countryCode, StringComparison.OrdinalIgnoreCase))
                    continue;

                var id = fields[2];
                zones[id] = TimeZoneInfo.FindSystemTimeZoneById(id).DisplayName;
            }

            return zones;
        }
    }
}
