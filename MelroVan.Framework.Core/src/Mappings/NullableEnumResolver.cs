using System;
using AutoMapper;

namespace MelroVan.Framework.Core.Mappings
{
    /// <summary>
    /// Maps an optional enum onto another optional enum, keeping an absent value absent instead of
    /// forcing the destination enum's default.
    /// </summary>
    public class NullableEnumResolver<TSourceEnum, TDestinationEnum> : IValueResolver<TSourceEnum?, string, TDestinationEnum?>
        where TSourceEnum : struct, IConvertible
        where TDestinationEnum : struct, IConvertible
    {
        public TDestinationEnum? Resolve(TSourceEnum? source, string destination, TDestinationEnum? destMember, ResolutionContext context)
        {
            // Only a present value goes through the context's mapper, so a map between the two enum
            // types must be configured there.
            return !source.HasValue ? 
                default(TDestinationEnum?) : 
                context.Mapper.Map<TDestinationEnum>(source.Value);
        }
    }
}
