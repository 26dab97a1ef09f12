using System;
using AutoMapper;
using MelroVan.Framework.Core.Utils;

namespace MelroVan.Framework.Core.Mappings
{
    /// <summary>
    /// This class maps a Nullable Source Enum into its localized name.
    /// </summary>
    /// <typeparam name="TSourceEnum">A Nullable Enum of a non-nullable struct we will use as a source.</typeparam>
    /// <typeparam name="TTargetEnum">The destination type of the mapping.</typeparam>
    public class LocalizedEnumResolver<TSourceEnum, TTargetEnum> : IValueResolver<TSourceEnum?, TTargetEnum, string>
        where TSourceEnum : struct, IConvertible
        where TTargetEnum : struct
    {
        /// <summary>
        /// Used by AutoMapper as a member value resolver; the destination object and member are
        /// ignored, only the nullable source decides the result.
        /// </summary>
        public string Resolve(TSourceEnum? source, TTargetEnum destination, string destMember, ResolutionContext context)
        {
            // A missing source value yields null rather than a default enum name, so unset fields
            // stay empty after mapping.
            return !source.HasValue ? null : EnumHelpers<TSourceEnum>.GetLocalizedName(source.Value);
        }
    }
}
