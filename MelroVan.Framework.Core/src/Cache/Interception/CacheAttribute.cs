using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.InterceptionExtension;
using MelroVan.Framework.Core.Cache.Key;
using MelroVan.Framework.Core.Cache.Services;
using MelroVan.Framework.Core.Configuration;

namespace MelroVan.Framework.Core.Cache.Interception
{
    /// <summary>
    /// Define un atributo que permite interceptar un metodo y determinar como se realiza el cache.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CacheAttribute : HandlerAttribute, ICachePolicyContainer
    {
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="CacheAttribute"/>.
        /// </summary>
        /// <param name="cacheProfile">Perfil.</param>
        /// <param name="isPersonalized">Es personalizado o no.</param>
        /// <param name="cacheKeyGenerator">Generador de Keys.</param>
        /// <param name="personalizationProvider">Provedor de personalizacion.</param>
        /// <param name="group">Grupo.</param>
        public CacheAttribute(CacheProfile cacheProfile = CacheProfile.Custom, bool isPersonalized = false, Type cacheKeyGenerator = null, Type personalizationProvider = null, string group = "")
        {
            // Handler order 1 among Unity handlers on the same member.
            this.Order = 1;
            this.CacheProfile = cacheProfile;
            this.IsPersonalized = isPersonalized;
            this.CacheKeyGenerator = cacheKeyGenerator ?? typeof(DefaultCacheKeyGenerator);
            this.PersonalizationProvider = personalizationProvider ?? typeof(DefaultPersonalizationProvider);
            // A null group becomes empty, and that value is used as the resolution name of the
            // cache service.
            this.Group = group ?? string.Empty;
        }

        /// <summary>
        /// Obtiene o establece un generador de key personalizado, el tipo debe implementar ICacheKeyGenerator.
        /// </summary>
        public Type CacheKeyGenerator { get; set; }

        /// <summary>
        /// Obtiene o establece el proveedor de personalizacion, el tipo debe implementar IPersonalizationProvider.
        /// </summary>
        public Type PersonalizationProvider { get; set; }

        /// <summary>
        /// Obtiene o establece el perfil del cache.
        /// </summary>
        public CacheProfile CacheProfile { get; set; }

        /// <summary>
        /// Obtiene o establece el grupo que permite eliminar en cache de manera agrupada.
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Obtiene o establece si el cache es personalizado o no.
        /// </summary>
        public bool IsPersonalized { get; set; }

        /// <inheritdoc />
        public override ICallHandler CreateHandler(IUnityContainer container)
        {
            // Dependencies are resolved from the container each time a handler is created; the
            // Group picks the named ICacheManagerService registration.
            return new CacheHandler(container.Resolve<ISettingsManager>(), container.Resolve<ICacheManagerService>(this.Group), this);
        }
    }
}
