/*
 * Validates one ReportParameter. Every parameter needs an Id and a Name, and its Value is checked
 * according to its input control Type. Each typed rule first checks that the value is present
 * unless the parameter is optional, then checks that it converts to the expected type. The nested
 * Predicates class holds these checks, and most of them pass the value through the macro service
 * before testing it.
 */
using FluentValidation;
using Microsoft.Extensions.Configuration;
using MelroVan.BL;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Services;
using System;
using System.Globalization;

namespace MelroVan.Validators
{
	public class ReportParameterValidator : AbstractValidator<ReportParameter>, IReportParameterValidator
	{
		private const string ParameterIsRequiredMeesage = "The parameter '{0}' is required.";
		private const string InvalidValueMessage = "'{0}' is not a valid value for the parameter '{1}'.";

		/// <summary>
		/// Holds the predicate instance whose methods the rules pass to Must; it is built once in
		/// the constructor.
		/// </summary>
		private Predicates Be { get; set; }

		public ReportParameterValidator(IMacroService macroService, IConfigurationRoot configuration, IDateTimeHelper dateTimeHelper)
		{
			// Set before the rules are created, so in each Value rule the conversion check runs
			// only after the required check passes, giving at most one message per rule.
			CascadeMode = CascadeMode.StopOnFirstFailure;

			Be = new Predicates(macroService, dateTimeHelper);

			// These two rules apply whatever the Type is; a Type matched by no When below is
			// checked only by them.
			RuleFor(model => model.Id).NotEmpty();
			RuleFor(model => model.Name).NotEmpty();

			When(model => model.Type == InputControlType.String || model.Type == InputControlType.TextArea, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToString).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});

			When(model => model.Type == InputControlType.Number, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToNumber).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});

			When(model => model.Type == InputControlType.DatePicker || model.Type == InputControlType.DateTimePicker, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToDateTime).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});

			When(model => model.Type == InputControlType.CheckBox, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToBoolean).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});

			// DropDown and Lookup need an array, so a single non-empty plain string still fails
			// the list check.
			When(model => model.Type == InputControlType.DropDown, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToList).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});

			When(model => model.Type == InputControlType.Lookup, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToList).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});

			When(model => model.Type == InputControlType.RadioButton, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToString).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});

			When(model => model.Type == InputControlType.CheckBoxList, () =>
			{
				RuleFor(parameter => parameter.Value)
					.Must(Be.NotEmptyUnlessOptional).WithMessage(model => string.Format(ParameterIsRequiredMeesage, model.DisplayName))
					.Must(Be.ConvertibleToString).WithMessage(model => string.Format(InvalidValueMessage, model.GetValues(), model.DisplayName));
			});
		}

		/// <summary>
		/// Each check receives the whole parameter as well as the value, so it can read IsOptional
		/// from the model.
		/// </summary>
		private class Predicates
		{
			private readonly IMacroService macroService;
			private readonly IDateTimeHelper dateTimeHelper;

			public Predicates(IMacroService macroService, IDateTimeHelper dateTimeHelper)
			{
				this.macroService = macroService;
				this.dateTimeHelper = dateTimeHelper;
			}

			/// <summary>
			/// Unwrapping first means a string array counts as present when its first item resolves
			/// to a non-empty string; null, an empty array or a non-string object count as empty.
			/// </summary>
			public bool NotEmptyUnlessOptional(ReportParameter model, object value)
			{
				var str = UnwrapSingleValue(value);

				return model.IsOptional || !string.IsNullOrEmpty(str);
			}

			/// <summary>
			/// Only the runtime type is checked, not the content; null passes here because
			/// NotEmptyUnlessOptional, which runs first, decides whether null is allowed.
			/// </summary>
			public bool ConvertibleToString(ReportParameter model, object value)
			{
				return value == null || value is string || value is string[];
			}

			public bool ConvertibleToNumber(ReportParameter model, object value)
			{
				var str = UnwrapSingleValue(value);

				// int.TryParse uses the current culture, so resolved text "42" passes while "4.5"
				// or a number beyond the int range fails; empty text passes only for an optional
				// parameter.
				return int.TryParse(str, out _) || (model.IsOptional && string.IsNullOrEmpty(str));
			}

			public bool ConvertibleToDateTime(ReportParameter model, object value)
			{
				// The text is trimmed so surrounding spaces do not break the exact-format parse,
				// which tries each format from the helper under the invariant culture.
				var str = UnwrapSingleValue(value)?.Trim();

				return DateTime.TryParseExact(str, dateTimeHelper.GetPossibleFormats(), CultureInfo.InvariantCulture, DateTimeStyles.None, out _) || (model.IsOptional && string.IsNullOrEmpty(str));
			}

			public bool ConvertibleToBoolean(ReportParameter model, object value)
			{
				var str = UnwrapSingleValue(value);

				// bool.TryParse accepts "true" or "false" in any letter case, with surrounding
				// whitespace.
				return bool.TryParse(str, out _) || (model.IsOptional && string.IsNullOrEmpty(str));
			}

			public bool ConvertibleToList(ReportParameter model, object value)
			{
				return value == null || value is string[];
			}

			/// <summary>
			/// Reduces a value to one string for the typed checks: a string, or the first element
			/// of a non-empty string array, goes through the macro service's GetValue, and anything
			/// else yields null.
			/// </summary>
			private string UnwrapSingleValue(object wrapped)
			{
				if (wrapped is string)
				{
					return macroService.GetValue(wrapped as string);
				}
				else if (wrapped is string[] stringArray && stringArray.Length > 0)
				{
					return macroService.GetValue(stringArray[0]);
				}

				return null;
			}
		}
	}
}
