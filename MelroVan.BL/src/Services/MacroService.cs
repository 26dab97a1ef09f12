/*
 * Expands ${...} macros in text such as report and file names. Each match is split at its first
 * colon into an object and an optional format. The object is resolved to a report parameter value,
 * a property of the report object, or a date keyword, and the result is formatted with
 * string.Format. GetValue resolves without a report or parameters, GetName supplies a default
 * template for blank input, and GetFileName then replaces characters not allowed in file or path
 * names with '-'. Macros that resolve to nothing are written back in their ${...} form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MelroVan.BL.Helpers;
using MelroVan.Interfaces;
using MelroVan.BL.Reports;
using MelroVan.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace MelroVan.BL.Services
{
    public class MacroService : IMacroService
    {
        // find macros: ${Param.name:format}
        private const string MacroPattern = @"\${([^}]+)}";
        /// <summary>
        /// Split at the first colon only, so "${Now:HH:mm}" keeps "HH:mm" as its format.
        /// </summary>
        private static readonly char[] ObjectFormatSeparator = { ':' };
        private static readonly char[] ObjectPropertySeparator = { '.' };

        /// <summary>
        /// One bracketed character class of all invalid file-name and path characters, escaped so
        /// regex metacharacters among them match literally.
        /// </summary>
        private static readonly Regex InvalidFileChars = new Regex(string.Format("[{0}]", Regex.Escape(new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars()))), RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private AppSettings _appSettings;
        private readonly IConfigurationRoot configuration;

        public MacroService(IOptions<AppSettings> appSettings, IConfigurationRoot configuration)
        {
            _appSettings = appSettings.Value;
            this.configuration = configuration;
        }

        /// <summary>
        /// With no report or parameters only date keywords resolve; "${Param.Region}" and
        /// "${Report.Title}" come back as macro text.
        /// </summary>
        public string GetValue(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return source;

            return Regex.Replace(
                source,
                MacroPattern,
                (Match m) => Substitute(m, null, null),
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Blank input uses the DefaultReportFileName setting, or "${Report.Title}" when that
        /// setting is absent.
        /// </summary>
        public string GetName(string source, object report, IEnumerable<IReportParameterForGeneration> parameters)
        {
            if (string.IsNullOrWhiteSpace(source))
                source = configuration["DefaultReportFileName"] ?? "${Report.Title}";

            return Regex.Replace(
                source,
                MacroPattern,
                (Match m) => Substitute(m, report, parameters),
                RegexOptions.CultureInvariant);
        }

        public string GetFileName(string source, object report, IEnumerable<IReportParameterForGeneration> parameters)
        {
            // "Sales ${Today:yyyy/MM/dd}" would put slashes in the date, and '/' is an invalid
            // file-name character, so each becomes '-'.
            return InvalidFileChars.Replace(GetName(source, report, parameters), "-");
        }

        private string Substitute(Match match, object report, IEnumerable<IReportParameterForGeneration> parameters)
        {
            // With a limit of 2 and empty entries removed, "Now:HH:mm" gives ["Now", "HH:mm"],
            // while "Now:" gives just ["Now"], so the default format applies.
            string[] objectFormat = match.Groups[1].Value.Split(ObjectFormatSeparator, 2, StringSplitOptions.RemoveEmptyEntries);

            object sourceObject = null;
            // A dot after position 0 marks an object.property reference; any prefix other than
            // "param" (any case) reads the text after the first dot as a report property, so
            // "${X.Title}" acts like "${Report.Title}".
            if (objectFormat[0].IndexOfAny(ObjectPropertySeparator) > 0)
            {
                // get the value
                string[] objectProperty = objectFormat[0].Split(ObjectPropertySeparator, 2);
                string property = objectProperty[0].ToLowerInvariant();

                if (property == "param")
                {
                    // SingleOrDefault throws if two parameters share the name; multi-valued
                    // parameters supply their whole Values object, others their first value.
                    var parameter = parameters?.SingleOrDefault(p => p.Name == objectProperty[1]);
                    sourceObject = parameter == null ? null : (parameter.IsMultiValued ? (object)parameter.Values : parameter.Value[0]);
                }
                else
                {
                    sourceObject = GetObjectProperty(objectProperty[1], report);
                }
            }
            // check for special values
            sourceObject = sourceObject ?? GetSourceObject(objectFormat[0]);

            // The inner Format builds a format item such as "{0:yyyy-MM-dd}"; without an explicit
            // format, a DateTime gets the configured date-time pattern and anything else an empty
            // format.
            return string.Format(string.Format("{{0:{0}}}", objectFormat.Length == 2 ? objectFormat[1] : GetDefaultFormat(sourceObject)), sourceObject);
        }

        private object GetObjectProperty(string name, object source)
        {
            if (source == null)
                return null;

            // GetProperty matches only public properties with this exact, case-sensitive name; no
            // match yields null.
            var property = source.GetType().GetProperty(name);
            if (property != null)
            {
                return property.GetValue(source);
            }

            return null;
        }

        private object GetSourceObject(string name)
        {
            // Keywords match in any case and use the local clock, except utc and utcnow.
            switch (name.ToLowerInvariant())
            {
                case "yesterday":
                    return DateTime.Today.AddDays(-1);
                case "today":
                    return DateTime.Today;
                case "now":
                    return DateTime.Now;
                case "utc":
                case "utcnow":
                    return DateTime.UtcNow;

                //End time for current period
                case "yesterdayend":
                    // One tick before today's midnight: if today is the 10th, this is the 9th at
                    // 23:59:59.9999999.
                    return DateTime.Today.AddTicks(-1);

                // start of . current period
                case"thisweek":
                    return DateTimeExtensions.StartOfWeek(DateTime.Today, DayOfWeek.Monday);

                // start of previous period
                case "previousweek":
                    // Weeks start on Monday; stepping back seven days before taking the week start
                    // lands in the previous week.
                    return DateTimeExtensions.StartOfWeek(DateTime.Today.AddDays(-7), DayOfWeek.Monday);

                // end of previous period
                case "previousweekend":
                    // Each ...end keyword is one tick before the start of the current period;
                    // month, quarter and year below follow the same pattern.
                    return DateTimeExtensions.StartOfWeek(DateTime.Today, DayOfWeek.Monday).AddTicks(-1);

                // start of . current period
                case "thismonth":
                    return DateTimeExtensions.StartOfMonth(DateTime.Today);

                // start of previous period
                case "previousmonth":
                    return DateTimeExtensions.StartOfMonth(DateTime.Today.AddMonths(-1));

                // end of previous period
                case "previousmonthend":
                    return DateTimeExtensions.StartOfMonth(DateTime.Today).AddTicks(-1);

                // start of . current period
                case "thisquarter":
                    return DateTimeExtensions.StartOfQuarter(DateTime.Today);

                // start of previous period
                case "previousquarter":
                    return DateTimeExtensions.StartOfQuarter(DateTime.Today.AddMonths(-3));

                // end of previous period
                case "previousquarterend":
                    return DateTimeExtensions.StartOfQuarter(DateTime.Today).AddTicks(-1);

                // start of . current period
                case "thisyear":
                    return DateTimeExtensions.StartOfYear(DateTime.Today);

                // start of previous period
                case "previousyear":
                    return DateTimeExtensions.StartOfYear(DateTime.Today.AddYears(-1));

                // end of previous period
                case "previousyearend":
                    return DateTimeExtensions.StartOfYear(DateTime.Today).AddTicks(-1);

                default:
                    // Unknown names are rebuilt as macro text, so they pass to the output
                    // unexpanded.
                    return "${" + name + '}';
            }
        }

        private string GetDefaultFormat(object sourceObject)
        {
            // Settings are read on every call, falling back to Defaults; for example, "dd/MM/yyyy"
            // and "HH:mm" give DateTime values the format "dd/MM/yyyy HH:mm:ss".
            string timeFormat = (configuration.GetSetting(SettingKeys.TimeFormat) ?? Defaults.TimeFormat );
            string dateFormat = (configuration.GetSetting(SettingKeys.DateFormat) ?? Defaults.DateFormat);

            var fullTimeFormat = timeFormat + ":ss";

            var localDateTimeFormat = string.Concat(dateFormat, " ", timeFormat);

            var localDateTimeFullFormat = dateFormat + " " + fullTimeFormat;

            if (sourceObject is DateTime)
            {
                return localDateTimeFullFormat;
            }

            return string.Empty;
        }
    }
}
