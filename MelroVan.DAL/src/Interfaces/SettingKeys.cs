namespace MelroVan
{
    /// <summary>
    /// Keys of the settings stored in the Setting table; each key is also the configuration key
    /// (a tenant's copy is read as "Key:tenantId").
    /// </summary>
    public static class SettingKeys
    {
        public const string CsvDelimiter = nameof(CsvDelimiter);
        public const string DateFormat = nameof(DateFormat);
        public const string TimeFormat = nameof(TimeFormat);
        public const string FaviconImage = nameof(FaviconImage);
        public const string LogoImage = nameof(LogoImage);
        public const string LastUpdated = nameof(LastUpdated);
        public const string License = nameof(License);
        public const string MaxHtmlCellsCount = nameof(MaxHtmlCellsCount);
        public const string MaxHtmlRowsCount = nameof(MaxHtmlRowsCount);
        public const string SmtpFrom = nameof(SmtpFrom);
        public const string SmtpPassword = nameof(SmtpPassword);
        public const string SmtpPort = nameof(SmtpPort);
        public const string SmtpServer = nameof(SmtpServer);
        public const string SmtpUseSsl = nameof(SmtpUseSsl);
        public const string SmtpUsername = nameof(SmtpUsername);
        public const string SubscriptionEmail = nameof(SubscriptionEmail);
        public const string SubscriptionKey = nameof(SubscriptionKey);
        public const string SubscriptionPassword = nameof(SubscriptionPassword);
        public const string WebsiteName = nameof(WebsiteName);
    }

    /// <summary>
    /// Values used where a setting is not given.
    /// </summary>
    public static class Defaults
    {
        public const string DateFormat = "dd/MM/yyyy";
        public const string TimeFormat = "HH:mm";
        public const long MaxHtmlRowsCount = 500;
    }
}
