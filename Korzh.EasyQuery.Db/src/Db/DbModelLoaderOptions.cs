/*
 * Fluent settings for loading a DbModel from a live database connection. Each DoNot, Ignore, Add
 * and Use method changes one setting and returns the same instance, so calls can be chained. Table
 * filters, field filters and schema names are collected in private lists that callers see only as
 * read-only views.
 */
using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    public class DbConnectionModelLoaderOptions
    {
        /// <summary>
        /// Determines if singular names should be used for automatically generated entity names.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [natural language singular]; otherwise, <c>false</c>.
        /// </value>
        public bool ReplaceToSingularNames { get; private set; } = true;

        /// <summary>
        /// Determines if the table should be splitted in several enteties if it is referenced
        /// from several tables or unusued.
        /// </summary>
        /// <value>
        /// <c>true</c> if [split on multi reference]; otherwise, <c>false</c>.
        /// </value>
        public bool SplitTablesOnMultiReference { get; private set; } = true;

        public bool PrettifyNames { get; set; } = true;

        public bool HideKeyFields { get; set; } = true;

        public bool UseNameColumnsInLookups { get; set; } = true;

        /// <summary>
        /// Filter predicates are kept in the order they were added.
        /// </summary>
        private readonly List<Func<DbTableInfo, bool>> _tableFilters = new List<Func<DbTableInfo, bool>>();

        public IReadOnlyList<Func<DbTableInfo, bool>> TableFilters
        {
            get { return _tableFilters; }
        }

        private readonly List<Func<DbFieldInfo, bool>> _fieldFilters = new List<Func<DbFieldInfo, bool>>();

        public IReadOnlyList<Func<DbFieldInfo, bool>> FieldFilters
        {
            get { return _fieldFilters; }
        }

        public bool SkipSystemTables { get; set; } = true;

        private readonly List<string> _schemas = new List<string>();

        public IReadOnlyList<string> Schemas
        {
            get { return _schemas; }
        }

        /// <summary>
        /// ReplaceToSingularNames and SplitTablesOnMultiReference have private setters, so these
        /// two methods are how they are turned off; nothing here turns them back on.
        /// </summary>
        public DbConnectionModelLoaderOptions DoNotReplaceToSingularNames()
        {
            ReplaceToSingularNames = false;
            return this;
        }

        public DbConnectionModelLoaderOptions DoNotSplitTablesOnMultiReference()
        {
            SplitTablesOnMultiReference = false;
            return this;
        }


        public DbConnectionModelLoaderOptions DoNotPrettifyNames()
        {
            PrettifyNames = false;
            return this;
        }


        /// <summary>
        /// The added filter accepts only tables that are not views; it sits alongside any filters
        /// added before or after it.
        /// </summary>
        public DbConnectionModelLoaderOptions IgnoreViews()
        {
            _tableFilters.Add(tableInfo => !tableInfo.IsView);
            return this;
        }

        public DbConnectionModelLoaderOptions AddTableFilter(Func<DbTableInfo, bool> filter)
        {
            _tableFilters.Add(filter);
            return this;
        }


        public DbConnectionModelLoaderOptions AddFieldFilter(Func<DbFieldInfo, bool> filter)
        {
            _fieldFilters.Add(filter);
            return this;
        }

        /// <summary>
        /// Schema names are appended, so repeated calls accumulate and duplicates are kept.
        /// </summary>
        public DbConnectionModelLoaderOptions UseSchemas(params string[] schemas)
        {
            _schemas.AddRange(schemas);
            return this;
        }

    }

    /// <summary>
    /// Empty subclass marked obsolete; it adds nothing to DbConnectionModelLoaderOptions.
    /// </summary>
    [Obsolete("This class is obsolete and will be removed in future updates. Use DbConnectionModelLoaderOptions instead.")]
    public class DbConnectionLoaderOptions : DbConnectionModelLoaderOptions
    {
    }
}
