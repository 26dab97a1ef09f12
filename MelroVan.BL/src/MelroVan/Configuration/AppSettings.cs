namespace MelroVan.Configuration
{
    /// <summary>
    /// The "AppSettings" section of appsettings.json.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Folder for generated files; the system temp folder when not given.
        /// </summary>
        public string TempFolderLocation { get; set; }
        public string TempFolderCleanupIntervalDays { get; set; }
    }

    /// <summary>
    /// The "SystemSettings" section of appsettings.json.
    /// </summary>
    public class SystemSettings
    {
        public bool DemoMode { get; set; }
        /// <summary>
        /// "sqlserver" for an external SQL Server database; anything else means the SQLite file.
        /// </summary>
        public string DatabaseType { get; set; }
        public string DatabaseConnectionString { get; set; }
        public string ServerHostname { get; set; }
        public string ServerPort { get; set; }
    }
}
