/*
 * Holds the outcome of a build: statement text produced by a subclass, and the parameter list
 * filled during the build. Empty is a single shared result whose statement is an empty string.
 */
namespace Korzh.EasyQuery {    
    public abstract class QueryBuilderResult {

        public QueryParamList Params { get; set; }

        /// <summary>
        /// Computed by GetStatement on every access, not stored.
        /// </summary>
        public string Statement => GetStatement();

        public QueryBuilderResult() {
            Params = new QueryParamList(); 
        }

        public override string ToString() => GetStatement();

        protected abstract string GetStatement();

        private static QueryBuilderResult _emptyResult;

        /// <summary>
        /// Created on first access and shared after that.
        /// </summary>
        public static QueryBuilderResult Empty {
            get {
                if (_emptyResult == null) {
                    _emptyResult = new EmptyQueryBuilderResult();
                }
                return _emptyResult;
            }
        }
    }

    public class EmptyQueryBuilderResult : QueryBuilderResult {
        protected override string GetStatement() {
            return "";
        }
    }

}
