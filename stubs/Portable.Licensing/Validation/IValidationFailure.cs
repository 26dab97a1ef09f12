// Stand-in for the Portable.Licensing library, written from the project's callers.

namespace Portable.Licensing.Validation
{
    /// <summary>
    /// One failed licence check.
    /// </summary>
    public interface IValidationFailure
    {
        /// <summary>What failed.</summary>
        string Message { get; }

        /// <summary>What the user can do about it.</summary>
        string HowToResolve { get; }
    }

    /// <summary>
    /// Plain failure record.
    /// </summary>
    internal class ValidationFailure : IValidationFailure
    {
        public ValidationFailure(string message, string howToResolve)
        {
            this.Message = message;
            this.HowToResolve = howToResolve;
        }

        public string Message { get; }

        public string HowToResolve { get; }
    }
}
