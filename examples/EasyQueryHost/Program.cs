/*
 * Hosts EasyQuery over the SQLite database App_Data/shop.db, caching models and queries in the
 * session and storing saved queries as files in App_Data.
 */
using System.IO;
using Korzh.EasyQuery.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDistributedMemoryCache().AddSession();
builder.Services.AddEasyQuery().UseSessionCache().UseSqlManager();

var app = builder.Build();
var data = Path.Combine(app.Environment.ContentRootPath, "App_Data");
app.UseSession();
app.UseEasyQuery(options =>
{
    options.UseDbConnection<SqliteConnection>("Data Source=" + Path.Combine(data, "shop.db"));
    options.UseSqlFormats(Korzh.EasyQuery.Db.FormatType.PostgreSql); // LIMIT/OFFSET paging, as SQLite reads it
    options.UseQueryStore(services => new FileQueryStore(data));
    // Model and query caching uses the session cache registered above, which is why UseSession is
    // added before UseEasyQuery.
    options.StoreModelInCache = options.StoreQueryInCache = true;
    options.BuildQueryOnSync = true;
    // Results are fetched ten rows per page.
    options.UsePaging(10);
});
app.Run();
