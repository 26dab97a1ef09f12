/*
 * Holds the start offset and row limit of a slice of a result set. The parameterless constructor
 * sets both to zero.
 */
namespace Korzh.EasyQuery.Db {
    public class ResultSetPortion {
        public ResultSetPortion() : this(0, 0) {}

        public ResultSetPortion(long offset, long limit) {
            Offset = offset;
            Limit = limit;
        } 
        public long Offset { get; set; }
        public long Limit { get; set; }
    }
}
