/*
 * Describes one query operator of a data model: an expression template with {exprN} placeholders,
 * a display format whose [[...]] part gives the main text, the data types it applies to, a default
 * operand plus per-position operands, and flags for range, case-insensitivity and condition. The
 * same state is persisted three ways: XML (SaveToXmlWriter / LoadFromXmlReader), a JsonDict
 * snapshot, and streaming JSON (WriteToJsonAsync / ReadFromJsonAsync). Loading goes through the
 * property setters, so setting Expr recounts ParamCount and setting Group overwrites AppliedTypes.
 * Order matters on load: the group fallback reads ID, and mainText edits the DisplayFormat loaded
 * so far.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Represents an operator (predicate) like '=', 'Equal', 'LessThan'
    /// </summary>
    public class Operator
    {
        /// <summary>
        /// Operands for specific positions, addressed 1-based through GetOperand; the list may stay
        /// empty, and then every position falls back to _defaultOperand.
        /// </summary>
        private OperandList _operands;
        /// <summary>
        /// Created in the constructor with DataType.Unknown and Scalar kind; supplies type, kind,
        /// default value and editor for positions without their own operand, and the obsolete
        /// ValueKind and DefaultEditor forward to it.
        /// </summary>
        private Operand _defaultOperand;

        private string displayFormat;

        /// <summary>
        /// Template with {expr1}, {expr2}... placeholders; being internal, assigning it directly
        /// skips the ParamCount recount that the Expr setter performs.
        /// </summary>
        internal string expr;
        /// <summary>
        /// Stays 2 until CalcParamCount runs, which happens only in the full constructor or when
        /// Expr changes to a different value.
        /// </summary>
        private int paramCount = 2;

        private bool isCondition;
        private OperatorGroup group;

        private DataTypeList appliedTypes;

        private bool caseInsensitive;

        private string id = "";
        private string caption = "";

        private string constValueFormat = "{const}";
        
        public Operator(DataModel model)
        {
            // Model is needed later for editor lookups and for the serializer part used during XML
            // loading and saving.
            Model = model;

            // Filled with every DataType value below, so a new operator applies to all types until
            // a Group or a loaded type list replaces them.
            appliedTypes = new DataTypeList();

            _operands = new OperandList(model);
            _defaultOperand = new Operand(model, DataType.Unknown, DataKind.Scalar, null) { Name = "Defaults" };

            IsRange = false;
            // By default on any DataType.
            appliedTypes.AddRange((DataType[])(Enum.GetValues(typeof(DataType))));
        }

        public OperandList Operands => _operands;

        public Operand DefaultOperand => _defaultOperand;

        /// <summary>
        /// Returns the specific operand by it's index. If the Index is less than 1 or it is greater than Operands.Count then default operand will be returned as 0 is by default.
        /// </summary>
        /// <param name="operandIndex"></param>
        /// <returns></returns>
        public Operand GetOperand(int operandIndex)
        {
            // Positions are 1-based: with two operands, index 2 returns Operands[1], while 0, a
            // negative value or 3 returns DefaultOperand.
            return operandIndex > 0 && operandIndex <= Operands.Count ? Operands[operandIndex - 1] : DefaultOperand;
        }

        /// <summary>
        /// Checks if an operator can be a part of a Range.
        /// </summary>
        public bool IsRange { get; set; }

        /// <summary>
        /// Returns the model Operator belongs to.
        /// </summary>
        public DataModel Model { get; set; }

        /// <summary>
        /// Initializes a new instance of the Operator for a model.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="id"></param>
        /// <param name="aCaption"></param>
        /// <param name="aExpr"></param>
        /// <param name="aDisplayFormat"></param>
        public Operator(DataModel model, string id, string aCaption, string aExpr, string aDisplayFormat) : this(model)
        {
            ID = id;
            Caption = aCaption;
            expr = aExpr;
            displayFormat = aDisplayFormat;
            // Must follow the expr assignment, since the field is written directly and no setter
            // triggers the count.
            CalcParamCount();
        }

        protected void CalcParamCount()
        {
            // The probe starts at {expr2}; {expr1} is assumed, so the result is at least 1. For
            // "{expr1} = {expr2}" the loop finds {expr2}, misses {expr3}, exits with i = 3 and
            // stores 2; for "{expr1} IS NULL" it misses {expr2} at once and stores 1. Counting
            // stops at the first missing number, so "{expr1} {expr3}" also gives 1.
            int i = 1;
            int j = -1;
            do
            {
                i++;
                j = expr.IndexOf("{expr" + i.ToString());
            }
            while (j >= 0);
            paramCount = i - 1;
        }

        /// <summary>
        /// Returns a programming ID of the operator.
        /// </summary>
        public string ID { get => id; set => id = value; }

        /// <summary>
        /// Returns a caption of the operator.
        /// </summary>
        public string Caption
        {
            get => caption;
            set
            {
                if (caption != value)
                {
                    caption = value;
                }
            }
        }

        /// <summary>
        /// Returns the display format of the operator. 
        /// </summary>
        public string DisplayFormat
        {
            get => displayFormat;
            set
            {
                if (value != displayFormat)
                {
                    displayFormat = value;
                }
            }
        }

        /// <summary>
        /// Returns the main text of the operator, which is between [[]] in the DisplayFormat.
        /// </summary>
        public string MainText
        {
            get
            {
                // Takes the text between the first [[ and the next ]]: for "{expr1} [[is equal
                // to]] {expr2}" it returns "is equal to"; empty or blank brackets fall back to
                // Caption.
                int start = displayFormat.IndexOf("[[");
                int end = displayFormat.IndexOf("]]", start + 2);
                string res = displayFormat.Substring(start + 2, end - start - 2).Trim();
                return res != "" ? res : Caption;
            }
        }

        /// <summary>
        /// Returns the number of parameters that the operator takes when performs.
        /// </summary>
        public int ParamCount => paramCount;

        /// <summary>
        /// Returns the expression (a template) of the operator.
        /// </summary>
        public string Expr
        {
            get => expr;
            set
            {
                if (expr != value)
                {
                    expr = value;
                    // Only a changed value recounts the placeholders.
                    CalcParamCount();
                }
            }
        }

        /// <summary>
        /// Template for constant values, "{const}" by default; persisted as constFmt in XML and
        /// cfmt in JSON.
        /// </summary>
        public string ConstValueFormat { get => constValueFormat; set => constValueFormat = value; }

        /// <summary>
        /// Returns the mathematical symbol of the operator for its (ID) in operations languages full format.
        /// </summary>
        public string MathSymbol
        {
            get
            {
                // Only these six IDs map to symbols, compared with case-sensitive ordinal
                // equality; any other ID, or the same ID in different casing, uses MainText.
                if (ID.Equals("Equal")) { return "="; }
                if (ID.Equals("NotEqual")) { return "<>"; }
                if (ID.Equals("LessThan")) { return "<"; }
                if (ID.Equals("LessOrEqual")) { return "<="; }
                if (ID.Equals("GreaterThan")) { return ">"; }
                if (ID.Equals("GreaterOrEqual")) { return ">="; }

                return MainText;
            }
        }

        /// <summary>
        /// Checks if the operator is a condition operator.
        /// </summary>
        public bool IsCondition { get => isCondition; set => isCondition = value; }

        public OperatorGroup Group
        {
            get => group;
            set
            {
                group = value;
                // Setting null leaves AppliedTypes unchanged; a non-null group replaces them with
                // the group's list, discarding types set before, so only a type list loaded
                // afterwards survives.
                if (group != null)
                {
                    appliedTypes.Clear();
                    appliedTypes.InsertRange(0, group.AppliedTypes);
                }
            }
        }

        public DataTypeList AppliedTypes => appliedTypes;

        /// <summary>
        /// Deprecated. Use DefaultOperand.Kind property
        /// </summary>
        [Obsolete("This property is obsolete. Use DefaultOperand.Kind instead.")]
        public DataKind ValueKind
        {
            get => DefaultOperand.Kind;
            set => DefaultOperand.Kind = value;
        }

        /// <summary>
        /// Checks if a data value is case insensitive.
        /// </summary>
        public bool CaseInsensitive { get => caseInsensitive; set => caseInsensitive = value; }

        /// <summary>
        /// Gets and sets the default value editor. <see cref="DefaultOperand.Editor"/>
        /// </summary>
        [Obsolete("This property is obsolete. Use DefaultOperand.Editor instead.")]
        public ValueEditor DefaultEditor { 
            get => DefaultOperand.Editor;
            set => DefaultOperand.Editor = value;
        }

        /// <summary>
        /// Return the ID of the operator (its programming name).
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ID;
        }

        /// <summary>
        /// Save the operator to an XML schema.
        /// </summary>
        /// <param name="writer"></param>
        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Operator");

            // Attributes go before SaveNodes because XmlWriter accepts attributes only until the
            // element's first child content is written. The serializer part resolved for this
            // operator, when there is one, adds its own attributes here.
            SaveAttributes(writer);
            Model?.XmlSerializer.ResolvePart(this)?.SavePartAttributes(this, writer);

            SaveNodes(writer);

            writer.WriteEndElement(); // Operator
        }


        protected virtual void SaveAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("id", ID);
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("expr", Expr);
            writer.WriteAttributeString("format", DisplayFormat);
            writer.WriteAttributeString("constFmt", ConstValueFormat);
            writer.WriteAttributeString("kind", DefaultOperand.Kind.ToString());
            // isRange is written only when true, so a loader keeps the constructor's false
            // otherwise; the other flags are always written as "True"/"False", which LoadAttribute
            // parses back with Boolean.Parse.
            if (IsRange)
            {
                writer.WriteAttributeString("isRange", IsRange.ToString());
            }
            writer.WriteAttributeString("caseIns", CaseInsensitive.ToString());
            // The editor and group are stored by Id and Name and resolved again on load through
            // Model.Editors and DataModel.OperatorGroups.
            if(DefaultOperand != null && DefaultOperand.Editor != null)
            {
                writer.WriteAttributeString("editor", DefaultOperand.Editor.Id);
            }
            if (Group != null)
            {
                writer.WriteAttributeString("group", Group.Name);
            }
            writer.WriteAttributeString("cond", IsCondition.ToString());
        }

        protected virtual void SaveNodes(XmlWriter writer)
        {
            string types = "";
            // Joins the applied types with commas, e.g. two types give "A,B"; an empty list writes
            // an empty Types element. LoadNodes splits this text back.
            foreach (DataType type in AppliedTypes)
            {
                if (types != "")
                {
                    types += ",";
                }
                types += type.ToString();
            }
            writer.WriteElementString("Types", types);

            writer.WriteStartElement("Operands");
            // The default operand's type and non-empty default value ride as attributes of the
            // Operands element, followed by the per-position operands as its children.
            writer.WriteAttributeString("defType", DefaultOperand.DataType.ToString());
            if (!String.IsNullOrEmpty(DefaultOperand.DefaultValue))
            {
                writer.WriteAttributeString("defVal", DefaultOperand.DefaultValue);
            }
            Operands.SaveToXmlWriter(writer);
            writer.WriteEndElement(); // Operands
        }

        /// <summary>
        /// Load the operator from an XML reader.
        /// </summary>
        /// <param name="reader"></param>
        public void LoadFromXmlReader(XmlReader reader)
        {
            // Resolved once; each attribute reaches the part after LoadAttribute, so the part sees
            // the operator with that attribute already applied.
            var part = Model?.XmlSerializer.ResolvePart(this);
            // Attributes are handled in document order, which matters: group falls back by ID, and
            // mainText rewrites the DisplayFormat loaded so far, so id and format must come before
            // them, as SaveAttributes writes id first.
            while (reader.MoveToNextAttribute())
            {
                LoadAttribute(reader.Name, reader.Value);
                part?.LoadPartAttribute(this, reader.Name, reader.Value);
            }
            
            //move back to the element with the attributes that we've read from
            reader.MoveToElement();

            //it is an element node and this element is not empty
            if (!reader.IsEmptyElement)
            {
                // An empty Operator element has no children; reading on would consume the nodes
                // after it, so types and operands keep their current values.
                LoadNodes(reader);
            }
        }


        protected virtual void LoadNodes(XmlReader reader)
        {
            // Walks the Operator element's children until the first end element this loop meets,
            // which closes the Operator element.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Replaces AppliedTypes, including those a group attribute set earlier, with
                    // the comma-separated names converted by StrToDataType.
                    if (Utils.TextEq(reader.Name, "types"))
                    {
                        char[] splitter = { ',' };

                        string[] types = Utils.GetElementContentAsString(reader).Split(splitter);

                        AppliedTypes.Clear();
                        foreach (string st in types)
                        {
                            AppliedTypes.Add(st.StrToDataType());
                        }
                    }
                    else if (Utils.TextEq(reader.Name, "Operands") || Utils.TextEq(reader.Name, "Exprs"))
                    {  
                        // Both the Operands and the Exprs element names are accepted; their
                        // defType and defVal (or defDefValue) attributes go to the default operand
                        // before the children are read.
                        while (reader.MoveToNextAttribute())
                        {
                            if (Utils.TextEq(reader.Name, "defType"))
                            {
                                DefaultOperand.DataType = reader.Value.StrToDataType();
                            }
                            else if (Utils.TextEq(reader.Name, "defVal") || Utils.TextEq(reader.Name, "defDefValue"))
                            {
                                DefaultOperand.DefaultValue = reader.Value;
                            }
                        }

                        // Returns from the attributes to the element so Operands.LoadFromXmlReader
                        // starts on the Operands element itself.
                        reader.MoveToElement();
                        Operands.LoadFromXmlReader(reader);
                    }
                    else if (Utils.TextEq(reader.Name, "Editors") && DefaultOperand.Editor == null)
                    {
                        //load editors
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Editors are read only when no editor attribute already set one.
                                // Each Default element's type attribute names the editor to
                                // create; a null from ValueEditor.Create skips it, otherwise the
                                // editor loads its settings, becomes the default operand's editor
                                // and is added to Model.Editors, so Model must be set.
                                if (Utils.TextEq(reader.Name, "Default") && Utils.MoveToAttribute(reader, "type"))
                                {
                                    ValueEditor edit = ValueEditor.Create(reader.Value);
                                    if (edit != null)
                                    {
                                        edit.LoadFromXmlReader(reader);
                                        DefaultOperand.Editor = edit;
                                        Model.Editors.Add(edit);
                                    }
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement)
                            {
                                // Ends at the Editors end element and returns to the outer loop.
                                break;
                            }
                        }
                    }
                } //endelement
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            } //next node
        }

        protected virtual void LoadAttribute(string propname, string propvalue)
        {
            // An empty id is ignored and the current ID stays. IDs of the older format that name
            // range operators mark the operator as a range; an isRange attribute later in the list
            // still overrides this.
            if (Utils.TextEq(propname, "id") && !String.IsNullOrEmpty(propvalue))
            {
                ID = propvalue;
                // support old format "xxx.NotBetween" etc.
                if (ID == "Between" || ID == "NotBetween" || ID == "DatePeriodPrecise" || ID == "TimePeriodPrecise")
                {
                    IsRange = true;
                }
            }
            else
            if (Utils.TextEq(propname, "caption"))
            {
                Caption = propvalue;
            }
            else
            if (Utils.TextEq(propname, "expr"))
            {
                Expr = propvalue;
            }
            else
            if (Utils.TextEq(propname, "format"))
            {
                DisplayFormat = propvalue;
            }
            else
            if (Utils.TextEq(propname, "kind"))
            {
                DefaultOperand.Kind = Utils.DataKindByName(propvalue);
            }
            else
            if (Utils.TextEq(propname, "mainText"))
            {
                // Turns a "{op}" placeholder into the [[...]] marker MainText reads: format
                // "{expr1} {op} {expr2}" with mainText "equals" becomes "{expr1} [[equals]]
                // {expr2}". A format without {op} stays unchanged.
                DisplayFormat = DisplayFormat.Replace("{op}", "[[" + propvalue + "]]");
            }
            else
            if (Utils.TextEq(propname, "constFmt"))
            {
                ConstValueFormat = propvalue;
            }
            else
            if (Utils.TextEq(propname, "caseIns"))
            {
                // Boolean.Parse accepts "True" or "False" in any casing and throws FormatException
                // for anything else; the same holds for isRange and cond.
                CaseInsensitive = Boolean.Parse(propvalue);
            }
            else
            if (Utils.TextEq(propname, "isRange"))
            {
                IsRange = Boolean.Parse(propvalue);
            }
            else
            if (Utils.TextEq(propname, "cond"))
            {
                IsCondition = Boolean.Parse(propvalue);
            }
            else
            if (Utils.TextEq(propname, "group"))
            {
                // An unknown group name still assigns a group: the four string-matching IDs get
                // StringOperatorGroup, every other ID CommonOperatorGroup. Either way the group's
                // types replace AppliedTypes.
                OperatorGroup g = DataModel.OperatorGroups.FindByName(propvalue);
                if (g != null)
                {
                    Group = g;
                }
                else
                {
                    if (ID == "StartsWith" || ID == "NotStartsWith" || ID == "Contains" || ID == "NotContains")
                    {
                        Group = DataModel.StringOperatorGroup;
                    }
                    else
                    {
                        Group = DataModel.CommonOperatorGroup;
                    }
                }
            }
            else
            if (Utils.TextEq(propname, "editor"))
            {
                // Looked up by Id among the editors already in Model.Editors, so those must be
                // loaded first; whatever FindByID returns is assigned.
                DefaultOperand.Editor = Model.Editors.FindByID(propvalue);
            }
        }

        /// <summary>
        /// Saves the operator to a JSON dictionary, which can be converted to JSON text.
        /// </summary>
        /// <returns></returns>
        public JsonDict SaveToJsonDict()
        {
            // Builds a flat snapshot with its own key names (caption, displayFormat, paramCount,
            // defaultOperand), which differ from the short keys WriteToJsonAsync writes and
            // ReadFromJsonAsync reads; it carries no expr, group, condition flag or type list.
            JsonDict result = new JsonDict();

            result.Add("id", ID);

            result.Add("caption", Caption);

            result.Add("displayFormat", DisplayFormat);

            result.Add("isRange", IsRange);

            result.Add("caseIns", CaseInsensitive);

            result.Add("paramCount", ParamCount);

            JsonDict defOverrides = DefaultOperand.SaveToJsonDict();
            result.Add("defaultOperand", defOverrides);

            // The operands key is left out entirely when there are none.
            if (Operands.Count > 0)
            {
                IList<JsonDict> operandsList = new List<JsonDict>();
                foreach (Operand o in Operands)
                {
                    operandsList.Add(o.SaveToJsonDict());
                }

                result.Add("operands", operandsList);
            }

            return result;
        }

        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            // The reader must already stand on the operator's StartObject; the loop then consumes
            // tokens up to its matching EndObject.
            if (reader.TokenType != JsonToken.StartObject)
            {
                throw new BadJsonFormatException(reader.Path);
            }

            while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    // Each ReadAs... call advances onto the property's value, so after a case the
                    // reader sits on that value and the next ReadAsync moves to the following
                    // property.
                    switch (reader.Value.ToString())
                    {
                        case "id":

                            ID = await reader.ReadAsStringAsync();
                            break;

                        case "cptn":

                            Caption = await reader.ReadAsStringAsync();
                            break;

                        case "expr":

                            Expr = await reader.ReadAsStringAsync();
                            break;

                        case "fmt":

                            DisplayFormat = await reader.ReadAsStringAsync();
                            break;

                        case "cfmt":

                            ConstValueFormat = await reader.ReadAsStringAsync();
                            break;

                        case "kind":

                            // kind arrives as an integer and is cast straight to DataKind;
                            // isRange, caseIns and cond arrive as booleans.
                            var kind = (await reader.ReadAsInt32Async());
                            DefaultOperand.Kind = (DataKind)kind.Value;
                            break;

                        case "isRange":

                            var isRange = (await reader.ReadAsBooleanAsync());
                            IsRange = isRange.Value;
                            break;

                        case "caseIns":

                            var caseIns = (await reader.ReadAsBooleanAsync());
                            CaseInsensitive = caseIns.Value;

                            break;

                        case "editor":

                            var edId = (await reader.ReadAsStringAsync());
                            // Needs Model with its editors already loaded; whatever FindByID
                            // returns is assigned.
                            DefaultOperand.Editor = Model.Editors.FindByID(edId);
                            break;

                        case "group":

                            // Same fallback as the XML group attribute: an unknown name picks a
                            // group by ID, so id must precede group in the object. Any group
                            // replaces AppliedTypes, and WriteToJsonAsync puts dtypes after group
                            // so the stored list wins.
                            var grName = (await reader.ReadAsStringAsync());
                            var gr = DataModel.OperatorGroups.FindByName(grName);
                            if(gr != null)
                            {
                                Group = gr;
                            }
                            else if(ID == "StartsWith" || ID == "NotStartsWith" || ID == "Contains" || ID == "NotContains")
                            {
                                Group = DataModel.StringOperatorGroup;
                            }
                            else
                            {
                                Group = DataModel.CommonOperatorGroup;
                            }

                            break;

                        case "cond":

                            var cond = await reader.ReadAsBooleanAsync();
                            IsCondition = cond.Value;
                            break;

                        case "defOperand":
                            await reader.ReadAsync(); //according to -https://github.com/JamesNK/Newtonsoft.Json/issues/642 it is needed
                            await DefaultOperand.ReadFromJsonAsync(reader);
                            break;

                        // The list read replaces the types that the constructor or a Group has
                        // filled in. Newtonsoft returns integer tokens as Int64, hence the double
                        // cast.
                        case "dtypes":

                            await reader.ReadAsync();
                            if (reader.TokenType != JsonToken.StartArray)
                            {
                                throw new BadJsonFormatException(reader.Path);
                            }

                            AppliedTypes.Clear();
                            while(await reader.ReadAsync() && reader.TokenType != JsonToken.EndArray)
                            {
                                if(reader.TokenType == JsonToken.Integer)
                                {
                                    AppliedTypes.Add((DataType)(Int64)reader.Value);
                                } else
                                {
                                    throw new BadJsonFormatException(reader.Path);
                                }
                            }
                            break;

                        case "operands":

                            // Called while the reader is still on the operands property name,
                            // without first advancing to the value as the defOperand case does.
                            await Operands.ReadFromJsonAsync(reader);
                            break;

                        default:

                            // Unknown properties are skipped together with their values; this
                            // includes pcnt, since ParamCount is derived from expr.
                            await reader.SkipAsync();
                            break;
                    }
                } else
                {
                    // Any token other than a property name at object level is rejected.
                    throw new BadJsonFormatException(reader.Path);
                }
            }
        }

        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            // Writes short keys in a fixed order: id before group and group before dtypes, which
            // ReadFromJsonAsync relies on for the group fallback and for the stored type list to
            // win.
            await writer.WriteStartObjectAsync();

            await writer.WritePropertyNameAsync("id");
            await writer.WriteValueAsync(ID);

            await writer.WritePropertyNameAsync("cptn");
            await writer.WriteValueAsync(Caption);

            await writer.WritePropertyNameAsync("expr");
            await writer.WriteValueAsync(Expr);

            await writer.WritePropertyNameAsync("fmt");
            await writer.WriteValueAsync(DisplayFormat);

            await writer.WritePropertyNameAsync("cfmt");
            await writer.WriteValueAsync(ConstValueFormat);

            await writer.WritePropertyNameAsync("kind");
            // ReadFromJsonAsync reads kind and the dtypes entries back as integers.
            await writer.WriteValueAsync(DefaultOperand.Kind);

            // isRange and caseIns are written only when true; an absent key leaves the false that
            // the constructor sets.
            if (IsRange)
            {
                await writer.WritePropertyNameAsync("isRange");
                await writer.WriteValueAsync(IsRange);
            }

            if (caseInsensitive)
            {
                await writer.WritePropertyNameAsync("caseIns");
                await writer.WriteValueAsync(CaseInsensitive);
            }

            // ReadFromJsonAsync skips pcnt and derives ParamCount from expr instead.
            await writer.WritePropertyNameAsync("pcnt");
            await writer.WriteValueAsync(ParamCount);

            if (DefaultOperand != null && DefaultOperand.Editor != null)
            {
                await writer.WritePropertyNameAsync("editor");
                await writer.WriteValueAsync(DefaultOperand.Editor.Id);
            }

            if (Group != null)
            {
                await writer.WritePropertyNameAsync("group");
                await writer.WriteValueAsync(Group.Name);
            }
            await writer.WritePropertyNameAsync("cond");
            await writer.WriteValueAsync(IsCondition);

            await writer.WritePropertyNameAsync("dtypes");

            await writer.WriteStartArrayAsync();

            foreach (DataType dtype in AppliedTypes)
            {
                await writer.WriteValueAsync(dtype);
            }

            await writer.WriteEndArrayAsync();

            // The default operand is written inline as dtype, kind and a non-empty defVal, and
            // read back by DefaultOperand.ReadFromJsonAsync.
            await writer.WritePropertyNameAsync("defOperand");

            await writer.WriteStartObjectAsync();

            await writer.WritePropertyNameAsync("dtype");
            await writer.WriteValueAsync(DefaultOperand.DataType);

            await writer.WritePropertyNameAsync("kind");
            await writer.WriteValueAsync(DefaultOperand.Kind);

            if (!String.IsNullOrEmpty(DefaultOperand.DefaultValue))
            {
                await writer.WritePropertyNameAsync("defVal");
                await writer.WriteValueAsync(DefaultOperand.DefaultValue);
            }

            await writer.WriteEndObjectAsync();

            // Operands are omitted when empty, so a reader leaves its Operands as they were.
            if (Operands.Count > 0)
            {
                await writer.WritePropertyNameAsync("operands");
                await Operands.WriteToJsonAsync(writer);
            }

            await writer.WriteEndObjectAsync();
        }
    }
}
