/*
 * An AutoMapper value resolver that ignores its source and destination values. It returns the
 * current UTC date from the injected date service, formatted as dd/MM/yyyy.
 */
using System.Globalization;
using AutoMapper;
using MelroVan.Framework.Core.Utils;

namespace MelroVan.Framework.Core.Mappings
{
    public class DateTimeResolver : IValueResolver<string, string, string>
    {
        private readonly IDateTimeService dateTimeService;

        public DateTimeResolver(IDateTimeService dateTimeService)
        {
            this.dateTimeService = dateTimeService;
        }

        public string Resolve(string source, string destination, string destMember, ResolutionContext context)
        {
            var format = "dd/MM/yyyy";
            // The invariant culture keeps the separators as slashes whatever the thread culture
            // is.
            return dateTimeService.UtcNow.ToString(format, CultureInfo.InvariantCulture);
        }

    }
}
