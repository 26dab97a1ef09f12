/*
 * Gives operator IDs as string constants so code can name operators without writing literals; each
 * value equals its constant's name, except IsNotNull. Because they are const, their values are
 * copied into calling assemblies when those are compiled, so changing a value takes effect there
 * only after a rebuild.
 */
namespace Korzh.EasyQuery
{
    /// <summary>
    /// The IDs of the usual operators (those of DataModel.AddDefaultOperators and the date ones
    /// that ODataQueryBuilder knows).
    /// </summary>
    public static class OperatorID
    {
        /// <summary>
        /// A constant's name can change without changing its value; changing the value means any
        /// text holding the old ID no longer matches.
        /// </summary>
        public const string Equal = "Equal";
        public const string NotEqual = "NotEqual";
        public const string LessThan = "LessThan";
        public const string LessOrEqual = "LessOrEqual";
        public const string GreaterThan = "GreaterThan";
        public const string GreaterOrEqual = "GreaterOrEqual";
        public const string Between = "Between";
        public const string StartsWith = "StartsWith";
        public const string NotStartsWith = "NotStartsWith";
        public const string Contains = "Contains";
        public const string NotContains = "NotContains";
        public const string InList = "InList";
        public const string NotInList = "NotInList";
        public const string ListContains = "ListContains";
        /// <summary>
        /// Code that compares values must test for "NotNull" here, not "IsNotNull".
        /// </summary>
        public const string IsNull = "IsNull";
        /// <summary>
        /// "NotNull", the ID that EqListValueEditorAttribute gives attributes.
        /// </summary>
        public const string IsNotNull = "NotNull";
        /// <summary>
        /// IsTrue and NotTrue keep their names as values, unlike IsNotNull.
        /// </summary>
        public const string IsTrue = "IsTrue";
        public const string NotTrue = "NotTrue";
        /// <summary>
        /// Special and Precise forms are distinct strings, so matching by ID must use the exact
        /// form.
        /// </summary>
        public const string DatePeriodPrecise = "DatePeriodPrecise";
        public const string DateBeforeSpecial = "DateBeforeSpecial";
        public const string DateBeforePrecise = "DateBeforePrecise";
        public const string DateAfterSpecial = "DateAfterSpecial";
        public const string DateAfterPrecise = "DateAfterPrecise";
        public const string TimeBeforeSpecial = "TimeBeforeSpecial";
        public const string TimeBeforePrecise = "TimeBeforePrecise";
        public const string TimeAfterSpecial = "TimeAfterSpecial";
        public const string TimeAfterPrecise = "TimeAfterPrecise";
        public const string DateWithinThisWeek = "DateWithinThisWeek";
        public const string DateWithinPrevWeek = "DateWithinPrevWeek";
        /// <summary>
        /// DateWithinToday has no Prev counterpart, unlike the week, month and year IDs.
        /// </summary>
        public const string DateWithinToday = "DateWithinToday";
        public const string DateWithinThisMonth = "DateWithinThisMonth";
        public const string DateWithinPrevMonth = "DateWithinPrevMonth";
        public const string DateWithinThisYear = "DateWithinThisYear";
        public const string DateWithinPrevYear = "DateWithinPrevYear";
    }
}
