/*
 * Extends ReportParameter with a display value that formats date and date-time picker input using
 * date and time formats read from configuration.
 */
using System;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using MelroVan.BL.Helpers;
using MelroVan.Interfaces;

namespace MelroVan.BL.Reports
{
    public class ReportParameterViewModel : ReportParameter
    {
		private readonly IConfigurationRoot configuration;

		public ReportParameterViewModel(IConfigurationRoot configuration)
	        {
			this.configuration = configuration;
	        }

		public bool IsReferenced {get; set;}

	    /// <summary>
	    /// Multi-valued parameters return the whole array. Date pickers whose first entry parses
	    /// are reformatted. Everything else returns the first raw entry, or null when there is no
	    /// array.
	    /// </summary>
	    public object value
	    {
		    get {

			    if (IsMultiValued)
			    {
				    return this._value;
			    }

			    if (this.Type == InputControlType.DatePicker || this.Type == InputControlType.DateTimePicker)
			    {
				    if (this._value?[0] != null && DateTime.TryParse (this._value[0], out var dtValue))
				    {
					    var dateFormat = configuration.GetSetting(SettingKeys.DateFormat)
					                     ?? Defaults.DateFormat;
					    // Seconds are added only when they are non-zero, so 10:30:15 adds ":ss"
					    // and 10:30:00 does not. Defaults apply when a setting is missing.
					    var fmt = $"{dateFormat} {configuration.GetSetting(SettingKeys.TimeFormat) ?? Defaults.TimeFormat}{(dtValue.Second != 0 ? ":ss" : "")}";
					    return this.Type != InputControlType.DatePicker
						       ? dtValue.ToString(fmt, CultureInfo.CurrentCulture)
						       : dtValue.ToString(dateFormat, CultureInfo.CurrentCulture);
				    }
			    }

			    return this._value?[0];
		    }
	    }
	}
}
