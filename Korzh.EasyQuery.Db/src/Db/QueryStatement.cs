using System;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A statement built by a query builder, with its parameters.
    /// </summary>
    public interface IQueryStatement
    {
        QueryParamList Params { get; set; }

        string Statement { get; }
    }

    /// <summary>
    /// The base of the statements of the database query builders (the core's builder result).
    /// </summary>
    public abstract class QueryStatement : QueryBuilderResult, IQueryStatement
    {
    }

    /// <summary>
    /// The options of one build: parameters or literals, paging and the client's time zone.
    /// </summary>
    public class QueryBuilderOptions
    {
        public int TimezoneOffset { get; set; }

        public bool UseTimezoneOffset { get; set; }

        public bool UseUtcTime { get; set; }

        public bool UseParams { get; set; }

        public long Offset { get; set; }

        public long Limit { get; set; }
    }
}
