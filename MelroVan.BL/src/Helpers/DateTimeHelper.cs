using Microsoft.Extensions.Configuration;

namespace MelroVan.BL.Helpers
{
    /// <summary>
    /// The date and date-time formats that parameter values are accepted in, from the settings.
    /// </summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        private readonly IConfigurationRoot configuration;

        public DateTimeHelper(IConfigurationRoot configuration)
        {
            this.configuration = configuration;
        }

        public string[] GetPossibleFormats()
        {
            var dateFormat = configuration.GetSetting(SettingKeys.DateFormat) ?? Defaults.DateFormat;
            var dateTimeFormat = dateFormat + " " + (configuration.GetSetting(SettingKeys.TimeFormat) ?? Defaults.TimeFormat);
            return new[] { dateFormat, dateTimeFormat, dateTimeFormat + ":ss" };
        }
    }
}
