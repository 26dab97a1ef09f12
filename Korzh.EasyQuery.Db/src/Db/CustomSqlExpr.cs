/*
 * Represents a free-form SQL fragment as a query expression and registers it with a creator that
 * builds it from a numeric tag or an old class name. Whenever the SQL text is set,
 * CustomSqlChanged re-analyses it through SqlUtils to refresh the referenced tables and the
 * aggregate and subquery flags. The expression requires a DbModel, which the constructor enforces.
 * It persists the SQL, display text and optional base attribute to XML and JSON.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using EasyData;
using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    internal class DbExpressionsCreator : IExpressionCreator
    {
        /// <summary>
        /// Only DbExprTag.CustomSql yields an object; every other tag falls through to null.
        /// </summary>
        public EqExpression Create(DataModel model, int tag)
        {
            switch (tag)
            {
                case DbExprTag.CustomSql: return new CustomSqlExpr(model);
            }
            return null;
        }

        public EqExpression CreateByClassName(DataModel model, string className)
        {
            // Old class names are first mapped to a tag, so both creation paths share the same
            // switch in Create.
            int tag = DbExprTag.OldClassNameToTag(className);
            return Create(model, tag);
        }
    }
    public class CustomSqlExpr : EqExpression
    {
        EntityAttr _baseAttr;
        bool _isAggregate;
        bool _hasSubQuery;
        string _sqlExpr = "";
        /// <summary>
        /// Filled by CustomSqlChanged and exposed as UsedTables; the same list instance is kept for
        /// the object's lifetime.
        /// </summary>
        TableList _tables = new TableList();

      
        public CustomSqlExpr(DataModel model)
            : base(model)
        {
            // CustomSqlChanged casts Model to DbModel, so this check ensures the table extraction
            // receives a real DbModel.
            if (!(Model is DbModel))
                throw new EqExpressionException("The model must be an instance of DbModel class");
        }

        
        internal CustomSqlExpr(DataModel model, QueryExpr expr)
            : this(model)
        {
            // Assigning through the Value property re-analyses the SQL and raises the
            // content-change event before Text is set.
            Value = expr.Value;
            Text = expr.Text;
        }


        public override int Tag { get { return DbExprTag.CustomSql; } }

        protected override string TagToOldClassName(int tag)
        {
            return DbExprTag.TagToOldClassName(tag);
        }

        /// <summary>
        /// Data type of the expression
        /// </summary>
        public override DataType DataType { get; set; }

        /// <summary>
        /// SQL expression
        /// </summary>
        public override string Value
        {
            get
            {
                return _sqlExpr;
            }

            set
            {
                // Setting the same string again does nothing: no re-analysis and no event.
                if (_sqlExpr != value)
                {
                    _sqlExpr = value;
                    // Analysis runs before the event, so handlers already see the updated
                    // UsedTables, IsAggregate and HasSubQuery.
                    CustomSqlChanged();
                    OnContentChange(EventArgs.Empty);
                }
            }
        }


        public override EntityAttr Attribute
        {
            get
            {
                return _baseAttr;
            }

            set
            {
                _baseAttr = value;
            }
        }

        public override bool IsAggregate
        {
            get { return _isAggregate; }
        }

        public override bool HasSubQuery
        {
            get { return _hasSubQuery; }
        }

        public override void SetContentSilent(string val, string txt)
        {
            // A null argument leaves that part unchanged, and no content-change event is raised.
            // The SQL is still analysed, so the derived flags stay in step with _sqlExpr.
            if (val != null)
            {
                _sqlExpr = val;
                CustomSqlChanged();
            }

            if (txt != null)
            {
                _text = txt;
            }
        }


        public TableList UsedTables
        {
            get { return _tables; }
        }

        protected virtual void CustomSqlChanged()
        {
            // The existing _tables list is passed in, so any reference to UsedTables held
            // elsewhere sees the new result.
            SqlUtils.ExtractTablesByExpr(Model as DbModel, _sqlExpr, _tables);
            _isAggregate = SqlUtils.ContainsAggregateFunctions(_sqlExpr);
            _hasSubQuery = SqlUtils.HasSelectStatement(_sqlExpr);
        }



        #region XmlReader and XmlWriter support
        public override void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                // Attributes are handled in document order. Unrecognised attribute names are
                // skipped. The "sql" attribute goes through the Value setter, so, unlike JSON
                // loading, it raises a content-change event.
                if (Utils.TextEq(reader.Name, "dtype"))
                    DataType = reader.Value.StrToDataType();
                else
                if (Utils.TextEq(reader.Name, "sql"))
                    Value = reader.Value;
                else
                if (Utils.TextEq(reader.Name, "text"))
                    Text = reader.Value;
                else
                    if (Utils.TextEq(reader.Name, "baseAttrId"))
                    _baseAttr = Model.EntityRoot.FindAttributeById(reader.Value);
            }
        }



        public override void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            // Written with ToString and read back by StrToDataType in LoadFromXmlReader.
            writer.WriteAttributeString("dtype", DataType.ToString());
            writer.WriteAttributeString("sql", _sqlExpr);
            writer.WriteAttributeString("text", _text);
            // When no base attribute is set, the attribute is omitted, and a later load leaves
            // _baseAttr as it was.
            if (_baseAttr != null)
                writer.WriteAttributeString("baseAttrId", _baseAttr.ID);
            writer.WriteEndElement();
        }

        #endregion

        #region Json I/O
        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            // Only sql, text and baseAttrId are written here; DataType is not among them.
            await writer.WritePropertyNameAsync("sql").ConfigureAwait(false);
            await writer.WriteValueAsync(_sqlExpr).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("text").ConfigureAwait(false);
            await writer.WriteValueAsync(_text).ConfigureAwait(false);
            if (Attribute != null)
            {
                await writer.WritePropertyNameAsync("baseAttrId").ConfigureAwait(false);
                await writer.WriteValueAsync(Attribute.ID).ConfigureAwait(false);
            }
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "sql":
                    // SetContentSilent loads the SQL and analyses it without raising a
                    // content-change event during deserialization.
                    var vsql = await reader.ReadAsStringAsync();
                    SetContentSilent(vsql, null);
                    break;
                case "text":
                    var vtxt = await reader.ReadAsStringAsync();
                    SetContentSilent(null, vtxt);
                    break;

                case "baseAttrId":
                    var baseAttrRoot = Model.EntityRoot;
                    var baseAttrId = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    _baseAttr = baseAttrRoot.FindAttributeById(baseAttrId);
                    break;
                default:
                    // Any property not handled here is passed to the base class reader.
                    await base.ReadOnePropFromJsonAsync(reader, propName).ConfigureAwait(false);
                    break;
            }
        }
        #endregion
    }
}
