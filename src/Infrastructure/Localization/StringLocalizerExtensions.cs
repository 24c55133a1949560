using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Localization;

namespace LorveNo
{
    /// <summary>
    /// Stands in for IStringLocalizer.WithCulture, which ASP.NET Core no longer has.
    /// </summary>
    public static class StringLocalizerExtensions
    {
        /// <summary>
        /// A localizer that looks strings up in culture, whatever the request's culture is.
        /// </summary>
        public static IStringLocalizer WithCulture(this IStringLocalizer localizer, CultureInfo culture)
        {
            return new CultureStringLocalizer(localizer, culture);
        }

        /// <summary>
        /// Sets CurrentUICulture to the culture for the length of each lookup, then puts it back.
        /// </summary>
        private class CultureStringLocalizer : IStringLocalizer
        {
            private readonly IStringLocalizer _localizer;
            private readonly CultureInfo _culture;

            public CultureStringLocalizer(IStringLocalizer localizer, CultureInfo culture)
            {
                _localizer = localizer;
                _culture = culture;
            }

            public LocalizedString this[string name] => Lookup(() => _localizer[name]);

            public LocalizedString this[string name, params object[] arguments] => Lookup(() => _localizer[name, arguments]);

            public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
            {
                return Lookup(() => _localizer.GetAllStrings(includeParentCultures).ToList());
            }

            private T Lookup<T>(Func<T> lookup)
            {
                CultureInfo previous = CultureInfo.CurrentUICulture;
                CultureInfo.CurrentUICulture = _culture;
                try
                {
                    return lookup();
                }
                finally
                {
                    CultureInfo.CurrentUICulture = previous;
                }
            }
        }
    }
}
