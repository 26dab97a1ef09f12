/*
 * Checks how ODataQueryBuilder turns an EasyQuery condition tree into an OData filter string.
 * MakeQuery builds a fresh model with two entities on each call, so each test adds conditions to
 * its own Query root and then compares or probes the text that Build returns.
 */
using Korzh.EasyQuery;
using Xunit;

public class ODataTests
{
    class Book { public string Title { get; set; } public int Pages { get; set; } public System.DateTime Published { get; set; } }
    class Author { public string Surname { get; set; } public int Born { get; set; } }

    static Query MakeQuery()
    {
        var model = new DataModel { ID = "books", Name = "Books" };
        model.AddDefaultOperators();
        // Each pair gives an entity class and the attribute expressions with their data types; the
        // entities all go directly under the model's root.
        foreach (var (type, attrs) in new[] { (typeof(Book), new[] { ("Title", DataType.String), ("Pages", DataType.Int32), ("Published", DataType.Date) }),
                                              (typeof(Author), new[] { ("Surname", DataType.String), ("Born", DataType.Int32) }) })
        {
            var ent = model.CreateEntity(model.EntityRoot);
            ent.Name = type.Name;
            ent.ObjType = type;
            foreach (var (expr, dataType) in attrs)
            {
                var attr = model.CreateEntityAttr(ent);
                attr.Expr = expr;
                attr.DataType = dataType;
                // The attribute gets its ID and default operators only after Expr and DataType are
                // set; the tests look attributes up by IDs such as "Book.Pages".
                model.AssignEntityAttrID(attr);
                attr.FillOperatorsWithDefaults(model);
            }
        }
        return new Query(model);
    }

    [Fact]
    public void NestedGroupKeepsItsParentheses()
    {
        var query = MakeQuery();
        query.Root.Conditions.Add(query.CreateSimpleCondition("Book.Pages", "GreaterThan", "300"));
        var group = query.AddConditionGroup();
        group.Linking = Condition.LinkType.Any;
        group.Conditions.Add(query.CreateSimpleCondition("Author.Surname", "StartsWith", "Tol"));
        group.Conditions.Add(query.CreateSimpleCondition("Author.Born", "Between", "1800", "1900"));

        // Root conditions join with and, and the Any group joins with or inside its own
        // parentheses. StartsWith "Tol" becomes a range, ge 'Tol' and lt 'Tom', with the last
        // letter raised by one. Between 1800 and 1900 becomes ge 1800 and le 1900, so both ends
        // are included.
        Assert.Equal("Pages gt 300 and ((Surname ge 'Tol') and (Surname lt 'Tom') or (Born ge 1800) and (Born le 1900))",
            new ODataQueryBuilder(query).Build());
    }

    [Fact]
    public void DateWithinTodayExcludesNextDayStart()
    {
        var query = MakeQuery();
        // The test registers this operator itself before a condition can use it.
        query.Model.Operators.Add(query.Model.CreateOperator(OperatorID.DateWithinToday, "is today", "{expr1}", "{expr1} [[is today]]"));
        query.Root.Conditions.Add(query.CreateSimpleCondition("Book.Published", OperatorID.DateWithinToday, new string[0]));
        // Only the start of the exclusive upper bound is checked, because the date inside it
        // changes with the day the test runs.
        Assert.Contains("(Published lt datetime'", new ODataQueryBuilder(query).Build());
    }

    [Fact]
    public void IsNullComparesWithNull()
    {
        var query = MakeQuery();
        query.Root.Conditions.Add(query.CreateSimpleCondition("Book.Title", OperatorID.IsNull, new string[0]));
        Assert.Equal("Title eq null", new ODataQueryBuilder(query).Build());
    }

    [Fact]
    public void UnparsableDateThrows()
    {
        var query = MakeQuery();
        query.Root.Conditions.Add(query.CreateSimpleCondition("Book.Published", "Equal", "not a date"));
        // The bad value is accepted when the condition is created and only fails inside Build.
        Assert.Throws<System.FormatException>(() => new ODataQueryBuilder(query).Build());
    }

    [Fact]
    public void BuildWithAllConditionsDisabledGivesNoFilter()
    {
        var query = MakeQuery();
        query.Root.Conditions.Add(query.CreateSimpleCondition("Book.Pages", "GreaterThan", "300"));
        var builder = new ODataQueryBuilder(query);
        // The same builder is built twice, so the second result must reflect the disabled
        // condition rather than the first output.
        builder.Build();
        query.Root.Conditions[0].Enabled = false;
        Assert.Null(builder.Build());
    }
}
