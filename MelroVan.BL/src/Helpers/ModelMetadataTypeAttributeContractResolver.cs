using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MelroVan.BL.Helpers
{
    /// <summary>
    /// Applies the [JsonIgnore] attributes of an entity's [ModelMetadataType] class to the entity's
    /// same-named properties, so that back-references such as Report or ParentNode are not written.
    /// </summary>
    public class ModelMetadataTypeAttributeContractResolver : DefaultContractResolver
    {
        public ModelMetadataTypeAttributeContractResolver(bool useCamelCase)
        {
            if (useCamelCase)
            {
                this.NamingStrategy = new CamelCaseNamingStrategy();
            }
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            var metadataType = member.DeclaringType.GetCustomAttributes<ModelMetadataTypeAttribute>(true).FirstOrDefault()?.MetadataType;
            var metadataProperty = metadataType?.GetProperty(member.Name);
            if (metadataProperty != null && metadataProperty.IsDefined(typeof(JsonIgnoreAttribute), true))
            {
                property.Ignored = true;
            }
            return property;
        }
    }
}
