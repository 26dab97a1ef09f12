/*
 * Tests the query library's model and query types without a database. The helpers build a fresh
 * two-entity shop model and a query over it for each test. Most tests save to JSON or XML, load
 * into a new object and save again, so equal text shows nothing was lost in the load. Other tests
 * cover a subquery in unindented XML, a plain SQL subquery, a lookup list with a null value,
 * validation of a condition on an unknown attribute, and the file-based model loader and query
 * store in a temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Services;
using Xunit;

public class CoreTests
{
    /// <summary>
    /// Builds model "m1" with a Customer and an Order entity of two attributes each; the tests find
    /// them by IDs such as "Customer.Country", and each caption is the entity name plus the
    /// expression, e.g. "Customer Country".
    /// </summary>
    static DataModel MakeModel()
    {
        var model = new DataModel { ID = "m1", Name = "Shop" };
        // The operators go into the model before any attribute is filled from it; the round-trip
        // test expects the string attribute Country to get StartsWith and the currency attribute
        // Amount not to.
        model.AddDefaultOperators();
        var countries = new ConstListValueEditor("countries");
        countries.Values.Add("UK", "United Kingdom");
        foreach (var (entName, attrs) in new[] { ("Customer", new[] { ("Name", DataType.String), ("Country", DataType.String) }),
                                                 ("Order", new[] { ("Amount", DataType.Currency), ("Date", DataType.Date) }) })
        {
            var ent = model.CreateEntity(model.EntityRoot);
            ent.Name = entName;
            foreach (var (expr, type) in attrs)
            {
                var attr = model.CreateEntityAttr(ent);
                attr.Expr = expr;
                attr.Caption = entName + " " + expr;
                attr.DataType = type;
                model.AssignEntityAttrID(attr);
                attr.FillOperatorsWithDefaults(model);
            }
        }
        // The list editor is set after the loop, once the attribute exists; the round-trip test
        // reads its first item's text back.
        model.FindEntityAttr("Customer.Country").DefaultEditor = countries;
        return model;
    }

    /// <summary>
    /// The Country condition is added to the root first, so the group from AddConditionGroup is
    /// Root.Conditions[1], which the tests expect to link with Any.
    /// </summary>
    static Query MakeQuery(DataModel model)
    {
        var query = new Query(model) { Name = "UK orders", Description = "d" };
        query.Root.Conditions.Add(query.CreateSimpleCondition("Customer.Country", "Equal", "UK"));
        var group = query.AddConditionGroup();
        group.Conditions.Add(query.CreateSimpleCondition("Order.Amount", "GreaterThan", "100"));
        group.Conditions.Add(query.CreateSimpleCondition("Order.Date", "Between", "2024-01-01", "2024-12-31"));
        query.AddSimpleColumn("Customer.Name", "Name", SortDirection.Ascending);
        // This column gets no caption of its own, and the tests expect it to show the attribute's
        // caption "Order Date"; its parameter p1 holds "5".
        query.AddSimpleColumn("Order.Date").Params.Add(new QueryParam("p1", DataType.Int32, "5", false));
        return query;
    }

    [Fact]
    public async Task ModelRoundTripsThroughJsonAndXml()
    {
        var model = MakeModel();
        var json = await model.SaveToJsonStringAsync();
        var fromJson = new DataModel();
        await fromJson.LoadFromJsonStringAsync(json);
        // Comparing the second save with the first makes any field dropped or changed by loading
        // show up as a text difference.
        Assert.Equal(json, await fromJson.SaveToJsonStringAsync());

        var xml = model.SaveToXmlString();
        var fromXml = new DataModel();
        fromXml.LoadFromXmlString(xml);
        Assert.Equal(xml, fromXml.SaveToXmlString());

        foreach (var m in new[] { fromJson, fromXml })
        {
            Assert.Equal(2, m.EntityRoot.SubEntities.Count);
            var country = m.FindEntityAttr("Customer.Country");
            Assert.Equal("Customer Country", country.Caption);
            Assert.Equal("United Kingdom", ((ConstListValueEditor)country.DefaultEditor).Values[0].Text);
            Assert.Contains(country.Operations, op => op.ID == "StartsWith");
            Assert.DoesNotContain(m.FindEntityAttr("Order.Amount").Operations, op => op.ID == "StartsWith");
        }
    }

    [Fact]
    public void QueryRoundTripsThroughJsonAndXml()
    {
        var model = MakeModel();
        var query = MakeQuery(model);

        var json = query.SaveToJsonString();
        var fromJson = new Query(model);
        fromJson.LoadFromJsonString(json);
        Assert.Equal(json, fromJson.SaveToJsonString());

        var xml = query.SaveToXmlString();
        var fromXml = new Query(model);
        fromXml.LoadFromXmlString(xml);
        Assert.Equal(xml, fromXml.SaveToXmlString());

        foreach (var q in new[] { fromJson, fromXml })
        {
            // Expressions[0] is the attribute and [1] and [2] are the two Between bounds, so [2]
            // is the upper date.
            var group = q.Root.Conditions[1];
            Assert.True(group.IsGroup);
            Assert.Equal(Condition.LinkType.Any, group.Linking);
            Assert.Equal("2024-12-31", group.Conditions[1].Expressions[2].Value);
            Assert.Equal("UK", q.GetOneValueForAttr(model.FindEntityAttr("Customer.Country")));
            Assert.Equal(new[] { "Name", "Order Date" }, q.Columns.Select(c => c.Caption));
            // Only the Name column was given a sort direction, so it must be the single sorted
            // column.
            Assert.Same(q.Columns[0], q.SortedColumns.Single());
            Assert.Equal("5", q.Columns[1].Params.FindById("p1").Value);
        }
    }

    [Fact]
    public void UnindentedXmlKeepsSubqueryAndQueryConstant()
    {
        var model = MakeModel();
        var query = MakeQuery(model);
        // Inserting at 0 and 1 pushes the Country condition and the group down; the subquery is a
        // whole second query and the constant has the Query kind.
        query.Root.Conditions.Insert(0, query.CreateSimpleCondition("Customer.Name", "Equal", new QueryExpr(model) { Query = MakeQuery(model) }));
        query.Root.Conditions.Insert(1, query.CreateSimpleCondition("Customer.Name", "Equal", new ConstExpr(model, DataType.String, DataKind.Query, "q1")));
        // Stripping whitespace between tags gives unindented XML; the second save is stripped the
        // same way, so only content can make them differ.
        var xml = Regex.Replace(query.SaveToXmlString(), @">\s+<", "><");
        var loaded = new Query(model);
        loaded.LoadFromXmlString(xml);
        Assert.Equal(xml, Regex.Replace(loaded.SaveToXmlString(), @">\s+<", "><"));
    }

    [Fact]
    public void PlainSqlSubquerySavesToXmlAndJson()
    {
        var model = MakeModel();
        var query = new Query(model);
        // The QUERY expression has empty text and only an SQL element; both round trips must still
        // read it as plain SQL.
        query.LoadFromXmlString("<Query id=\"q1\" name=\"\"><Conditions linking=\"All\"><Condition tag=\"1\" operator=\"Equal\">"
            + "<Expr class=\"ENTATTR\" id=\"Customer.Name\" /><Expr class=\"QUERY\" type=\"String\" text=\"\"><SQL>SELECT Name FROM Vip</SQL></Expr>"
            + "</Condition></Conditions></Query>");
        var fromXml = new Query(model);
        fromXml.LoadFromXmlString(query.SaveToXmlString());
        var fromJson = new Query(model);
        fromJson.LoadFromJsonString(query.SaveToJsonString());
        foreach (var q in new[] { fromXml, fromJson })
        {
            var expr = (QueryExpr)q.Root.Conditions[0].Expressions[1];
            Assert.True(expr.IsPlainSql);
            Assert.Equal("SELECT Name FROM Vip", expr.Value);
        }
    }

    [Fact]
    public void LookupListSkipsNullValues()
    {
        // Bob comes before Ann and one name is null; the expected list drops the null and is in
        // name order.
        var rows = new[] { new { Name = "Bob" }, new { Name = (string)null }, new { Name = "Ann" } }.AsQueryable();
        var editor = new CustomListValueEditor("e1", "LOOKUP:Customer.Name", "MENU") { Model = MakeModel() };
        Assert.True(new LookupValueListResolver(_ => rows).TryGetValues(editor, out var list));
        Assert.Equal(new[] { "Ann", "Bob" }, list.Select(i => i.text));
    }

    [Fact]
    public void ValidationReportsConditionOnMissingAttribute()
    {
        var model = MakeModel();
        // Renaming the ID in the saved JSON makes the condition point to an attribute the model
        // lacks; loading still succeeds and only Validate throws.
        var json = MakeQuery(model).SaveToJsonString().Replace("Order.Amount", "Order.Ghost");
        var query = new Query(model);
        query.LoadFromJsonString(json);
        var error = Assert.Throws<Query.Error>(() => query.Validate());
        Assert.Contains("Order.Ghost", error.Message);
        // The unchanged query validates without an exception, so the error above comes from the
        // unknown ID alone.
        MakeQuery(model).Validate();
    }

    [Fact]
    public async Task FileLoaderAndStoreWorkInFolder()
    {
        // A unique folder per run keeps runs apart; the finally block deletes it with all its
        // files.
        var dir = Path.Combine(Path.GetTempPath(), "eqtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var model = MakeModel();
            // Both files hold a model whose ID is "m1", yet the test expects each loaded model's
            // ID to equal the name it was loaded by, "m2" included.
            await model.SaveToJsonFileAsync(Path.Combine(dir, "m1.json"));
            model.SaveToXmlFile(Path.Combine(dir, "m2.xml"));
            var loader = new FileModelLoader(dir);
            foreach (var id in new[] { "m1", "m2" })
            {
                var loaded = new DataModel();
                Assert.True(await loader.LoadModelAsync(loaded, id));
                Assert.Equal(id, loaded.ID);
                Assert.NotNull(loaded.FindEntityAttr("Order.Date"));
            }
            // A name with no file gives false rather than an exception.
            Assert.False(await loader.LoadModelAsync(new DataModel(), "m3"));

            var store = new FileQueryStore(dir);
            var query = MakeQuery(model);
            Assert.True(await store.SaveQueryAsync(query));
            Assert.Equal("UK orders", (await store.GetAllQueriesAsync("m1")).Single().name);
            var again = new Query(model);
            Assert.True(await store.LoadQueryAsync(again, query.ID));
            Assert.Equal(query.SaveToJsonString(), again.SaveToJsonString());
            // Removal is checked by listing the model's queries again and finding none.
            Assert.True(await store.RemoveQueryAsync("m1", query.ID));
            Assert.Empty(await store.GetAllQueriesAsync("m1"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
