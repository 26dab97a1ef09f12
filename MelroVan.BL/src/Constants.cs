/*
 * Shared string constants: names used to look up configuration values, fixed default values,
 * report parameter names that carry the current user's identity, and the two permission update
 * kinds.
 */
namespace MelroVan.BL
{
    public static class Constants
    {
        /// <summary>
        /// Unlike most members here, this is a value in its own right, a path that begins with a
        /// backslash, rather than a name to look something up by.
        /// </summary>
        public const string TaskSchedulerFolderPathName = "\\MelroVan";
        public const string TaskSchedulerTaskNameKey = "TaskSchedulerTaskName";
        public const string TaskSchedulerTaskDescriptionKey = "TaskSchedulerTaskDescription";
        public const string EmailSubjectKey = "EmailSubject";
        public const string TaskSchedulerUserNameKey = "taskSchedulerUserName";
        public const string TaskSchedulerPasswordKey = "taskSchedulerPassword";
        public const string CustomScriptsPath = "customScriptsPath";
        /// <summary>
        /// This is a folder name value, while CustomScriptsPath above is a setting name.
        /// </summary>
        public const string CustomScriptsDefaultPath = "App_Scripts";
        public const string TaskSchedulerActionCommand = "TaskActionCommand";
        public const string TaskSchedulerActionArgs = "TaskActionArgs";
        public const string TempFolderNameKey = "TempFolderName";
        public const string DefaultFilenameKey = "DefaultReportFileName";
        public const string TempFilesCleanupDays = "TempFilesCleanupDays";
        public const string RepeatCustomCommandsDelayKey = "RepeatCustomCommandsDelayMinutes";
        public const string TaskSchedulerRepeatCommandsKey = "TaskSchedulerRepeatFailedTaskName";
        public const string EmailBodySuccess = "EmailBodySuccess";
        public const string EmailBodyError = "EmailBodyError";
        public const string MaxHtmlRowsCountKey = "MaxHtmlRowsCount";
        public const string MaxHtmlCellsCountKey = "MaxHtmlCellsCount";
        public const string MaxHtmlRowsLimitedMessageKey = "MaxHtmlRowsLimitedMessage";
        /// <summary>
        /// Report generation auditing searches the report parameters for CURRENT_USER to find who
        /// ran a report when neither a user object nor an HTTP identity is available.
        /// </summary>
        public const string CurrentUserParameterName = "CURRENT_USER";
        public const string CurrentRolesParameterName = "CURRENT_ROLES";
        public const string CurrentEmailParameterName = "CURRENT_EMAIL";
        public const string CurrentTenantParameterName = "CURRENT_TENANT";

        /// <summary>
        /// The two permission update kinds, Grant and Revoke, are kept as plain strings.
        /// </summary>
        public static class ReportPermissionUpdateType
        {
            public const string Grant = "Grant";
            public const string Revoke = "Revoke";
        }

    }
}
