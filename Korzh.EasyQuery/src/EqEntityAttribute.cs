/*
 * Attributes that mark a model class or property for inclusion and say whether it may be used in
 * results, conditions and sorting.
 */
using System;

namespace Korzh.EasyQuery
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EqEntityAttribute: Attribute
    {
        public string DisplayName { get; set; }

        public bool UseInResult { get; set; }
        public bool UseInConditions { get; set; }
        public bool UseInSorting { get; set; }
        public bool Ignore { get; set; }

        /// <summary>
        /// Passing false only sets Ignore; the three usage flags still start as true and
        /// DisplayName starts as empty.
        /// </summary>
        public EqEntityAttribute(bool include)
        {
            DisplayName = "";
            UseInConditions = true;
            UseInResult = true;
            UseInSorting = true;
            Ignore = !include;
        }

        /// <summary>
        /// The parameterless form includes the class, and the obsolete EntityAttribute subclass
        /// gets this behaviour too.
        /// </summary>
        public EqEntityAttribute(): this(true)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    [Obsolete("Use EqEntityAttribute instead")]
    public class EntityAttribute : EqEntityAttribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class EqEntityAttrAttribute : Attribute
    {
        public bool UseInResult { get; set; }
        public bool UseInConditions { get; set; }
        public bool UseInSorting { get; set; }
        public bool Ignore {get; set; }

        /// <summary>
        /// Same defaults as the class-level attribute: all usages are on, and Ignore is set only
        /// when include is false.
        /// </summary>
        public EqEntityAttrAttribute(bool include)
        {
            UseInConditions = true;
            UseInResult = true;
            UseInSorting = true;
            Ignore = !include;
        }

        public EqEntityAttrAttribute() : this(true)
        {
        }
    }
}
