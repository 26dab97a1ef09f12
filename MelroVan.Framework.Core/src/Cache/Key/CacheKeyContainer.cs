namespace MelroVan.Framework.Core.Cache.Key
{
    /// <summary>
    /// Representa el container de cache keys.
    /// </summary>
    public class CacheKeyContainer
    {
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="CacheKeyContainer"/>.
        /// </summary>
        /// <param name="cacheKeyBase">Base de la clave de cache.</param>
        /// <param name="cacheKeyFull">Clave de cache completa.</param>
        public CacheKeyContainer(string cacheKeyBase, string cacheKeyFull)
        {
            // The base is "Type.Method" without prefix or parameters; the full key is the complete
            // stored key.
            this.CacheKeyBase = cacheKeyBase;
            this.CacheKeyFull = cacheKeyFull;
        }

        /// <summary>
        /// Obtiene o establece la base de la clave de cache.
        /// </summary>
        public string CacheKeyBase { get; set; }

        /// <summary>
        /// Obtiene o establece el clave de cache completa.
        /// </summary>
        public string CacheKeyFull { get; set; }
    }
}
