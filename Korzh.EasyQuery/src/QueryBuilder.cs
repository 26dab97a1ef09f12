/*
 * Declares the operator group kinds and the builder contract: a builder wraps a query, exposes
 * formats that can be copied from another instance, reports a result type, and produces its output
 * through GetResult.
 */
using System;

namespace Korzh.EasyQuery
{
    public enum OperatorGroupKind
    {
        Custom     = 99,
        Common     = 1,
        String     = 2,    
        DateTime   = 3, 
        Boolean    = 4
    }

    public interface IQueryFormats
    {
        void CopyFrom(IQueryFormats source);
    }

    public interface IQueryBuilder
    {
        Query Query { get; }

        IQueryFormats Formats { get; }

        Type ResultType { get; }

        QueryBuilderResult GetResult();
    }

}
