/*
 * Holds five mutable string settings with no defaults or validation.
 */
namespace MelroVan.Configuration
{
    public class SchedulerSettings
    {
        public string DefaultEmailSubjectPrefix { get; set; }
        /// <summary>
        /// Stored as a string, so any numeric use requires parsing by the caller.
        /// </summary>
        public string RepeatCustomCommandAttempts { get; set; }
        public string EmailBodySuccess { get; set; }
        public string EmailBodyError { get; set; }
        public string FromEmailAddress { get; set; }

    }
}
