/*
 * These tests drive the EasyQuery HTTP endpoints of the example host in memory, through
 * WebApplicationFactory. The host runs on a temporary copy of the example's App_Data, so saving
 * and deleting queries leaves the checked-in files as they are. One Host fixture serves every test
 * of the class, so queries saved by one test stay visible to the others. The last two tests build
 * their own small test-server apps instead, one to check the default auth provider and one to call
 * EqOkResult directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Korzh.EasyQuery.AspNetCore;
using Korzh.EasyQuery.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The example host (examples/EasyQueryHost) over HTTP, with its App_Data copied to a temp folder.
/// </summary>
public class MiddlewareTests : IClassFixture<MiddlewareTests.Host>
{
    /// <summary>
    /// From bin/&lt;configuration&gt;/&lt;framework&gt;, five levels up is the repository root.
    /// </summary>
    static readonly string Data = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../examples/EasyQueryHost/App_Data"));

    public class Host : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Each factory gets a unique folder, so parallel runs do not share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "eqhost-" + Guid.NewGuid().ToString("N"));

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            var data = Path.Combine(Root, "App_Data");
            Directory.CreateDirectory(data);
            foreach (var file in Directory.GetFiles(Data))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            // The host runs with Root as its content root, where the copied App_Data sits.
            builder.UseContentRoot(Root);
        }

        protected override void Dispose(bool disposing)
        {
            // The host is stopped first, and then its folder is deleted.
            base.Dispose(disposing);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }

    const string Base = "/api/easyquery/models/shop";

    // UK customers' order amounts, sorted by name.
    const string UkOrders = @"{""id"":""{0}"",""name"":""{1}"",
        ""cols"":[{""cptn"":""Name"",""srt"":1,""expr"":{""tag"":2,""id"":""Customers.Name""}},{""cptn"":""Amount"",""expr"":{""tag"":2,""id"":""Orders.Amount""}}],
        ""root"":{""tag"":51,""linking"":0,""conds"":[{""tag"":1,""op"":""Equal"",""exprs"":[{""tag"":2,""id"":""Customers.Country""},{""tag"":1,""dtype"":14,""val"":""UK""}]}]}}";

    readonly HttpClient _client;

    public MiddlewareTests(Host host)
    {
        _client = host.CreateClient();
    }

    /// <summary>
    /// Plain Replace is used because string.Format would choke on the JSON's own braces.
    /// </summary>
    static string Query(string id, string name)
    {
        return UkOrders.Replace("{0}", id).Replace("{1}", name);
    }

    async Task<JObject> Send(HttpMethod method, string path, string body = null, HttpStatusCode status = HttpStatusCode.OK)
    {
        var request = new HttpRequestMessage(method, Base + path);
        if (body != null) request.Content = new StringContent(body);
        var response = await _client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The message carries the status and the body, so a failure shows the server's error.
        Assert.True(status == response.StatusCode, response.StatusCode + " " + text);
        // An empty body, as some replies have, gives null and not a parse error.
        return text.Length > 0 ? JObject.Parse(text) : null;
    }

    [Fact]
    public async Task ServesTheModelMadeFromTheDatabase()
    {
        var model = (await Send(HttpMethod.Get, ""))["model"];
        Assert.Equal("shop", (string)model["id"]);
        Assert.Equal(new[] { "Customer", "Order" }, model["entroot"]["ents"].Select(e => (string)e["name"]));
    }

    [Fact]
    public async Task CreatesSavesListsReadsSyncsAndRemovesAQuery()
    {
        // Posting a query with only a name makes the server give it an id.
        var id = (string)(await Send(HttpMethod.Post, "/queries", "{\"query\":{\"name\":\"new\"}}"))["query"]["id"];
        Assert.False(string.IsNullOrEmpty(id));
        await Send(HttpMethod.Put, "/queries/" + id, "{\"query\":" + Query(id, "UK orders") + "}");
        var list = (await Send(HttpMethod.Get, "/queries"))["queries"];
        Assert.Equal("UK orders", (string)list.Single(q => (string)q["id"] == id)["name"]);
        // The path with a trailing slash must list the same queries.
        Assert.Equal(list.Count(), (await Send(HttpMethod.Get, "/queries/"))["queries"].Count());
        Assert.Equal(2, (await Send(HttpMethod.Get, "/queries/" + id))["query"]["cols"].Count());

        // A sync keeps the query in the session and returns its SQL; the store keeps the saved one.
        var sync = await Send(HttpMethod.Post, "/queries/" + id + "/sync", "{\"query\":" + Query(id, "UK orders (draft)") + "}");
        Assert.Contains("Customers.Country = 'UK'", (string)sync["statement"]);
        Assert.Equal("UK orders (draft)", (string)(await Send(HttpMethod.Get, "/queries/" + id))["query"]["name"]);
        Assert.Equal("UK orders", (string)(await Send(HttpMethod.Get, "/queries"))["queries"].Single(q => (string)q["id"] == id)["name"]);

        await Send(HttpMethod.Delete, "/queries/" + id);
        Assert.DoesNotContain((await Send(HttpMethod.Get, "/queries"))["queries"], q => (string)q["id"] == id);
        // An unknown id gives 404.
        await Send(HttpMethod.Get, "/queries/nosuch", null, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task ExecutesAQueryAPageAtATime()
    {
        // This query has one column, Orders.Id, and no conditions, so it returns all 25 orders.
        var all = "{\"cols\":[{\"expr\":{\"tag\":2,\"id\":\"Orders.Id\"}}]}";
        var reply = await Send(HttpMethod.Post, "/queries/q/execute", "{\"query\":" + all + ",\"options\":{\"page\":3}}");
        // Page 3 starting at row 21 means 10 rows a page, so 25 rows make ceil(25/10) = 3 pages
        // and the last page holds 21 to 25.
        Assert.Equal(new[] { 21, 22, 23, 24, 25 }, reply["resultSet"]["rows"].Select(r => (int)r["c"][0]["v"]));
        Assert.Equal(25, (int)reply["paging"]["totalRecords"]);
        Assert.Equal(3, (int)reply["paging"]["pageCount"]);

        reply = await Send(HttpMethod.Post, "/queries/q/execute", "{\"query\":" + Query("q", "UK orders") + "}");
        Assert.Equal(10, (int)reply["paging"]["totalRecords"]);
        // Sorted by name, the first UK row is Alder Ltd.
        Assert.Equal("Alder Ltd", (string)reply["resultSet"]["rows"][0]["c"][0]["v"]);
    }

    [Fact]
    public async Task FillsAValueListBySql()
    {
        var values = (await Send(HttpMethod.Get, "/valuelists/countries"))["values"];
        Assert.Equal(new[] { "France", "Germany", "UK", "USA" }, values.Select(v => (string)v["id"]));
    }

    [Fact]
    public async Task ExportNamesTheMissingExporter()
    {
        // No exporter is registered for csv, so the request fails with 400 and the message names
        // the format.
        var reply = await Send(HttpMethod.Post, "/queries/q/export/csv", "{\"query\":" + Query("q", "UK orders") + "}", HttpStatusCode.BadRequest);
        Assert.Equal("Can't find exporter for format type: csv", (string)reply["message"]);
    }

    [Fact]
    public async Task DefaultAuthProviderRefusesAnActionOfTheManagerRole()
    {
        // This is a separate app, so it can use the default auth provider without touching the
        // shared fixture.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddEasyQuery().UseSqlManager();
        await using var app = builder.Build();
        app.Use((context, next) =>
        {
            // A name claim with an authentication type makes the user authenticated, but with no
            // roles.
            context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "reader") }, "Test"));
            return next();
        });
        app.UseEasyQuery(options =>
        {
            // This app only reads the model, so it loads it straight from the example's App_Data.
            options.UseModelLoader(services => new FileModelLoader(Data));
            options.UseDefaultAuthProvider();
        });
        await app.StartAsync();
        var client = app.GetTestClient();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(Base)).StatusCode);
        // Reading the model is allowed, but creating a query is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync(Base + "/queries", new StringContent("{}"))).StatusCode);
    }

    [Fact]
    public async Task EqOkWritesAWholeReplyOfAModel()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        await using var app = builder.Build();
        var model = new Korzh.EasyQuery.Db.DbModel();
        model.LoadFromXmlFile(Path.Combine(Data, "shop.xml"));
        // EqOkResult is run on a bare ActionContext, outside MVC routing, to show it writes the
        // whole reply alone.
        app.MapGet("/ok", context => new EqOkResult(new { Model = model, Count = 2 })
            .ExecuteResultAsync(new ActionContext(context, new RouteData(), new ActionDescriptor())));
        await app.StartAsync();

        var body = await app.GetTestClient().GetByteArrayAsync("/ok");
        // The reply must start with '{', with nothing before the JSON.
        Assert.Equal((byte)'{', body[0]);
        var reply = JObject.Parse(System.Text.Encoding.UTF8.GetString(body));
        // The anonymous object's member names come out in camel case, as count and model.
        Assert.Equal(2, (int)reply["count"]);
        Assert.Equal("Shop", (string)reply["model"]["name"]);
    }
}
