/*
 * Defines a method-only attribute that stores the name passed to its constructor.
 */
using System;

namespace MelroVan.Attributes
{
    /// <summary>
    /// AllowMultiple stays at its default of false, so each method takes one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DataUpdaterAttribute : Attribute
    {
        public string Name { get; set; }
        public DataUpdaterAttribute(string name)
        {
            Name = name;
        }
    }
}
