/*
 * Adds settable SQL and CountSQL texts to a query statement.
 */
using EasyData;


namespace Korzh.EasyQuery.Db
{
    public interface ISqlStatement: IQueryStatement
    {
		string SQL { get; set; }
		
		string CountSQL { get; set; }
	
    }
 
}
