/*
 * Configures AutoMapper conversions for report parameters between the stored ReportParam record,
 * the ReportParameter and ReportParameterViewModel shapes, the ReportParamValue saved-value row
 * and ReportParameterForGeneration. Stored records hold the control type as text and the possible
 * values as JSON. Mapping out of a record parses both, and mapping back serialises them again. For
 * generation, nested resolvers pick a DbType from the control type and turn string values into
 * typed objects. The view-model path also unprotects values of protected parameters and parses
 * dates against formats supplied by a helper.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using AutoMapper;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;

namespace MelroVan.BL
{
    public class AutoMapperProfile : Profile
    {
        #region reports region

        public AutoMapperProfile()
        {
            // Type is parsed from the stored text by MapInputEditorControlType. PossibleValues
            // stays null when no JSON is stored, and Value is left untouched by this map.
            CreateMap<ReportParam, ReportParameter>()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(x => MapInputEditorControlType(x)))
                .ForMember(dest => dest.PossibleValues,
                    opt => opt.MapFrom(src =>
                        src.PossibleValues == null ? null : PossibleValues.FromJson(src.PossibleValues)))
                .ForMember(dest => dest.Value,
                    opt => opt.Ignore());

            // Same rules as the map above, but the view model is created through the mapper's
            // service constructor, so it can receive injected dependencies.
            CreateMap<ReportParam, ReportParameterViewModel>()
                .ConstructUsingServiceLocator()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(x => MapInputEditorControlType(x)))
                .ForMember(dest => dest.PossibleValues,
                    opt => opt.MapFrom(src =>
                        src.PossibleValues == null ? null : PossibleValues.FromJson(src.PossibleValues)))
                .ForMember(dest => dest.Value,
                    opt => opt.Ignore());

            CreateMap<ReportParameter, ReportParameterForGeneration>()
                .ForMember(dest => dest.DbType, opt => opt.MapFrom<DbTypeResolver>())
                .ForMember(dest => dest.Value, opt => opt.MapFrom<ParameterValueResolver>());

            // ParameterModelValueResolver takes constructor services, so the mapper needs a
            // service constructor able to build it for this map to run.
            CreateMap<ReportParameterViewModel, ReportParameterForGeneration>()
                .ForMember(dest => dest.DbType, opt => opt.MapFrom<DbTypeModelResolver>())
                .ForMember(dest => dest.Value, opt => opt.MapFrom<ParameterModelValueResolver>());

            // Reverse of the first map: the enum is written back as its name, which
            // MapInputEditorControlType later parses case-insensitively. ReportId is not set by
            // the mapping.
            CreateMap<ReportParameter, ReportParam>()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.Type.ToString()))
                .ForMember(dest => dest.ReportId, opt => opt.Ignore())
                .ForMember(dest => dest.PossibleValues, opt => opt.MapFrom(src => src.PossibleValues.ToJson()));

            CreateMap<ReportParameterViewModel, ReportParam>()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.Type.ToString()))
                .ForMember(dest => dest.ReportId, opt => opt.Ignore())
                .ForMember(dest => dest.PossibleValues, opt => opt.MapFrom(src => src.PossibleValues.ToJson()));

            // Builds a saved value row: ReportParamId links to the parameter definition and
            // ParamValue comes from GetValues. Id and SavedReportId are left unset by the mapper.
            CreateMap<ReportParameter, ReportParamValue>()
                .ForMember(dest => dest.ReportParamId, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.ParamValue, opt => opt.MapFrom(src => src.GetValues()))
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.SavedReportId, opt => opt.Ignore());

            CreateMap<ReportParameterViewModel, ReportParamValue>()
                .ForMember(dest => dest.ReportParamId, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.ParamValue, opt => opt.MapFrom(src => src.GetValues()))
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.SavedReportId, opt => opt.Ignore())
                ;
        }

        /// <summary>
        /// Chooses the database parameter type from the control type. TextArea, String and every
        /// other type fall back to DbType.String; a CheckBox, for example, is bound as
        /// DbType.Boolean.
        /// </summary>
        private class DbTypeModelResolver : IValueResolver<ReportParameterViewModel, ReportParameterForGeneration,
            DbType>
        {
            public DbType Resolve(ReportParameterViewModel source, ReportParameterForGeneration destination,
                DbType destMember, ResolutionContext context)
            {
                if (source.Type == InputControlType.Number)
                    return DbType.Int32;
                if (source.Type == InputControlType.DatePicker)
                    return DbType.Date;
                if (source.Type == InputControlType.DateTimePicker)
                    return DbType.DateTime;
                if (source.Type == InputControlType.CheckBox)
                    return DbType.Boolean;
                return DbType.String;
            }
        }

        /// <summary>
        /// Makes the same choice as DbTypeModelResolver, for ReportParameter sources.
        /// </summary>
        private class DbTypeResolver : IValueResolver<ReportParameter, ReportParameterForGeneration, DbType>
        {
            public DbType Resolve(ReportParameter source, ReportParameterForGeneration destination, DbType destMember,
                ResolutionContext context)
            {
                if (source.Type == InputControlType.Number)
                    return DbType.Int32;
                if (source.Type == InputControlType.DatePicker)
                    return DbType.Date;
                if (source.Type == InputControlType.DateTimePicker)
                    return DbType.DateTime;
                if (source.Type == InputControlType.CheckBox)
                    return DbType.Boolean;
                return DbType.String;
            }
        }

        /// <summary>
        /// Turns a ReportParameter's string values into the object array bound at generation. It
        /// needs no services and parses dates with the current culture.
        /// </summary>
        private class ParameterValueResolver : IValueResolver<ReportParameter, ReportParameterForGeneration, object[]>
        {
            /// <summary>
            /// Delimiters for TextArea input: a carriage return, line feed, tab or comma each ends
            /// one value.
            /// </summary>
            private readonly char[] _valueSeparators = {'\r', '\n', '\t', ','};

            private object[] ConvertValueToType(string value, InputControlType type)
            {
                // Null or empty input yields a one-element array holding null, so the parameter is
                // still bound, with a null value.
                if (string.IsNullOrEmpty(value)) return new object[1];

                switch (type)
                {
                    case InputControlType.Number:
                        // Throws on text that is not an integer in the current culture, such as
                        // "12a"; the exception is not caught here.
                        return new object[1] {int.Parse(value, CultureInfo.CurrentCulture)};
                    case InputControlType.DatePicker:
                    case InputControlType.DateTimePicker:
                        return new object[1] {DateTime.Parse(value, CultureInfo.CurrentCulture)};
                    case InputControlType.TextArea:
                        // Splits into several values and drops empty pieces, so "a,,b" followed by
                        // a line break and "c" gives a, b and c.
                        return value.Split(_valueSeparators, StringSplitOptions.RemoveEmptyEntries).Cast<object>()
                            .ToArray();
                    case InputControlType.CheckBox:
                        // bool.Parse accepts only true or false, in any letter case, and throws on
                        // anything else, such as "1".
                        return new object[1] {bool.Parse(value)};
                    default:
                        return new object[1] {value};
                }
            }

            public object[] Resolve(ReportParameter source, ReportParameterForGeneration destination,
                object[] destMember, ResolutionContext context)
            {
                // A missing value becomes a single null element rather than an empty array.
                if (source.Value == null) return new object[1];

                var parameterValues = source.Value;
                if (parameterValues == null || parameterValues.Length == 0)
                    parameterValues = new string[1] {source.Value.ToString()};

                // Multi-valued parameters other than TextArea are bound as the raw string array,
                // with no type conversion.
                if (source.IsMultiValued && source.Type != InputControlType.TextArea)
                {
                    return source.Value; // Note: MultiValued is ignored for TextArea control
                }

                // A multi-valued TextArea is joined with line breaks and split again in
                // ConvertValueToType, so ["a,b", "c"] becomes a, b and c. Otherwise only the first
                // value is used.
                var valueString = source.IsMultiValued
                    ? string.Join("\n", parameterValues)
                    : parameterValues[0];

                return ConvertValueToType(valueString, source.Type);
            }
        }

        private class ParameterModelValueResolver : IValueResolver<ReportParameterViewModel,
            ReportParameterForGeneration, object[]>
        {
            /// <summary>
            /// Supplies the accepted date formats for ParseExact below.
            /// </summary>
            private readonly IDateTimeHelper dateTimeHelper;
            /// <summary>
            /// Unprotects the values of parameters marked IsProtected.
            /// </summary>
            private readonly IProtectorService protectorService;

            private readonly char[] _valueSeparators = {'\r', '\n', '\t', ','};

            public ParameterModelValueResolver(IDateTimeHelper dateTimeHelper, IProtectorService protectorService)
            {
                this.dateTimeHelper = dateTimeHelper;
                this.protectorService = protectorService;
            }

            private object[] ConvertValueToType(string value, InputControlType type)
            {
                if (string.IsNullOrEmpty(value)) return new object[1];

                switch (type)
                {
                    case InputControlType.Number:
                        return new object[1] {int.Parse(value, CultureInfo.CurrentCulture)};
                    case InputControlType.DatePicker:
                    case InputControlType.DateTimePicker:
                        // After trimming, a date must match one of the helper's formats exactly
                        // under the invariant culture; anything else throws FormatException.
                        return new object[1]
                        {
                            DateTime.ParseExact(value.Trim(), dateTimeHelper.GetPossibleFormats(),
                                CultureInfo.InvariantCulture, DateTimeStyles.None)
                        };
                    case InputControlType.TextArea:
                        return value.Split(_valueSeparators, StringSplitOptions.RemoveEmptyEntries).Cast<object>()
                            .ToArray();
                    case InputControlType.CheckBox:
                        return new object[1] {bool.Parse(value)};
                    default:
                        return new object[1] {value};
                }
            }

            public object[] Resolve(ReportParameterViewModel source, ReportParameterForGeneration destination,
                object[] destMember, ResolutionContext context)
            {
                if (source.Value == null) return new object[1];

                var parameterValues = source.Value;
                if (parameterValues == null || parameterValues.Length == 0)
                    parameterValues = new string[1] {source.Value.ToString()};

                // Values are unprotected in place. When the array has elements, parameterValues is
                // the same array as source.Value, so the view model's own values are overwritten
                // with the unprotected text. The multi-valued return below therefore passes on
                // those unprotected strings.
                if (source.IsProtected)
                {
                    for (int i = 0; i < parameterValues.Length; i++)
                    {
                        try
                        {
                            parameterValues[i] =
                                parameterValues[i] == null
                                    ? (string) null
                                    : protectorService.UnprotectParameter(parameterValues[i]);
                        }
                        catch
                        {
                            // A value that cannot be unprotected becomes null. A single-valued
                            // parameter then binds it as null instead of failing.
                            parameterValues[i] = null;
                        }
                    }
                }

                if (source.IsMultiValued && source.Type != InputControlType.TextArea)
                {
                    return source.Value; // Note: MultiValued is ignored for TextArea control
                }

                var valueString = source.IsMultiValued
                    ? string.Join("\n", parameterValues)
                    : parameterValues[0];

                return ConvertValueToType(valueString, source.Type);
            }
        }

        /// <summary>
        /// Parses the stored type name case-insensitively, and falls back to String for a null or
        /// unknown name. Enum.TryParse also accepts numeric text, so "2" yields the enum value 2
        /// even if no member has it.
        /// </summary>
        public InputControlType MapInputEditorControlType(ReportParam x)
        {
            return !Enum.TryParse(x.Type, true, out InputControlType inputEditorType)
                ? InputControlType.String
                : inputEditorType;
        }

        #endregion
    }
}
