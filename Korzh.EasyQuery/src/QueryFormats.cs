/*
 * Holds the settings that control how query text is formatted: which value types are quoted, date
 * and time formats, boolean literals, wildcards, alias handling and the end-of-line symbol. It can
 * copy these settings from another instance and persist them to XML, to a JsonDict or to a JSON
 * stream. Each persistence path is a public entry point that calls a protected virtual worker, so
 * a subclass can add its own settings. QuoteBool and QuoteTime have no fields of their own; they
 * read and edit quotedTypes, so saving and loading that list also carries both flags.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Korzh.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Korzh.EasyQuery
{
  public class QueryFormats : IQueryFormats
  {
    /// <summary>
    /// The set of DataType values whose literals are quoted. It is stored as CommaText in every
    /// format, and QuoteBool and QuoteTime are views over it.
    /// </summary>
    protected DataTypeList quotedTypes = null;
    private bool quoteColumnAlias;
    private OrderByStyles orderByStyle;
    private string dateFormat;
    private string timeFormat;
    private string dateTimeFormat;
    private ColumnAliasesUsage useColumnAliases = ColumnAliasesUsage.IfNecessary;
    private bool alphaAlias;
    private string falseValue = "false";
    private string trueValue = "true";
    private bool filterMode;
    /// <summary>
    /// A value of 0 means no limit is set. All three save paths omit it then, so loading leaves the
    /// current value in place.
    /// </summary>
    private int _maxIdentLen;
    private char _wildcardAny = '%';
    private char _wildcardSingle = '_';
    private string _escapeSymbol = "";
    private string lowerFuncName = "LOWER";
    private EOLSymbol eol = EOLSymbol.CRLF;

    [DefaultValue(true)]
    public bool UseUtcTime { get; set; } = true;

    public QueryFormats()
    {
      // The default list includes Bool, Date, Time and DateTime, so QuoteBool and QuoteTime both
      // read true on a new instance, matching their DefaultValue attributes.
      this.quotedTypes = new DataTypeList();
      this.quotedTypes.CommaText = "String, WideString, FixedChar, Memo, Bool, Date, Time, DateTime";

      this.dateTimeFormat = "yyyy-MM-dd HH:mm:ss";
      this.dateFormat = "yyyy-MM-dd";
      this.timeFormat = "HH:mm:ss";
      this.MoneySuffix = string.Empty;
    }

    public void CopyFrom(IQueryFormats source)
    {
      // Copying happens only when the source is a QueryFormats. Any other IQueryFormats
      // implementation, or null, leaves this instance unchanged.
      if (source is QueryFormats)
        CopyFromCore(source as QueryFormats);
    }

    /// <summary>
    /// Virtual so that a subclass can copy its extra settings after calling this method. It also
    /// copies EOL, wildcards, UseUtcTime and UseTimezoneOffset, which no storage method writes.
    /// </summary>
    protected virtual void CopyFromCore(QueryFormats source)
    {
      if (source == null)
        return;
      this.AlphaAlias = source.AlphaAlias;
      this.DateFormat = source.DateFormat;
      this.DateTimeFormat = source.DateTimeFormat;
      this.EOL = source.EOL;
      this.FalseValue = source.FalseValue;
      this.FilterMode = source.FilterMode;
      this.LowerFuncName = source.LowerFuncName;
      this.MaxIdentLen = source.MaxIdentLen;
      this.MoneySuffix = source.MoneySuffix;
      this.OrderByStyle = source.OrderByStyle;
      // The quoted types are copied only through the two flag setters, not as a list. Types other
      // than Bool, Date, Time and DateTime stay as they are in this instance. If the source lists
      // Time but not Date, its QuoteTime reads false, so all three date types are removed here.
      this.QuoteBool = source.QuoteBool;
      this.QuoteTime = source.QuoteTime;
      this.QuoteColumnAlias = source.QuoteColumnAlias;
      this.TimeFormat = source.TimeFormat;
      this.TrueValue = source.TrueValue;
      this.UseColumnAliases = source.UseColumnAliases;
      this.UseUtcTime = source.UseUtcTime;
      this.UseTimezoneOffset = source.UseTimezoneOffset;
      this.WildcardAny = source.WildcardAny;
      this.WildcardSingle = source.WildcardSingle;
    }

    public string MoneySuffix { get; set; }

    //-----------------------------------------------
    #region Storage stuff
    //-----------------------------------------------
    public void SaveToXmlWriter(XmlWriter writer, string rootNodeName)
    {
      // Wraps the settings in one element named rootNodeName. LoadFromXmlReader expects the reader
      // to be positioned on that element.
      writer.WriteStartElement(rootNodeName);
      SaveNodes(writer);
      writer.WriteEndElement();
    }

    /// <summary>
    /// Writes one child element per setting through ToString. Booleans come out as "True" or
    /// "False", which bool.Parse accepts on load, and enums are written by name, which LoadNode
    /// parses ignoring case.
    /// </summary>
    protected virtual void SaveNodes(XmlWriter writer)
    {
      writer.WriteElementString("AlphaAlias", AlphaAlias.ToString());
      writer.WriteElementString("DateFormat", dateFormat);
      writer.WriteElementString("DateTimeFormat", dateTimeFormat);
      writer.WriteElementString("FalseValue", this.falseValue);
      writer.WriteElementString("FilterMode", FilterMode.ToString());
      writer.WriteElementString("LowerFuncName", this.lowerFuncName);
      if (MaxIdentLen > 0)
        writer.WriteElementString("MaxIdentLen", MaxIdentLen.ToString());
      if (!string.IsNullOrEmpty(this.MoneySuffix))
        writer.WriteElementString("MoneySuffix", this.MoneySuffix);
      writer.WriteElementString("OrderByStyle", orderByStyle.ToString());
      writer.WriteElementString("QuoteBool", QuoteBool.ToString());
      writer.WriteElementString("QuoteColumnAlias", QuoteColumnAlias.ToString());
      writer.WriteElementString("QuoteTime", QuoteTime.ToString());
      // QuoteBool and QuoteTime are also written above, but LoadNode restores both through this
      // list only.
      writer.WriteElementString("QuotedTypes", this.quotedTypes.CommaText);
      writer.WriteElementString("TimeFormat", timeFormat);
      writer.WriteElementString("TrueValue", this.trueValue);
      writer.WriteElementString("UseColumnAliases", useColumnAliases.ToString());
    }

    /// <summary>
    /// Uses the same key names as the XML nodes, with every value converted to a string.
    /// LoadFromJsonDict turns them back with the matching Parse calls.
    /// </summary>
    public virtual void SaveToJsonDict(JsonDict dict)
    {
      dict["AlphaAlias"] = AlphaAlias.ToString();
      dict["DateFormat"] = dateFormat;
      dict["DateTimeFormat"] = dateTimeFormat;
      dict["FalseValue"] = falseValue;
      dict["FilterMode"] = FilterMode.ToString();
      dict["LowerFuncName"] = lowerFuncName;
      if (MaxIdentLen > 0)
        dict["MaxIdentLen"] = MaxIdentLen.ToString();
      if (!string.IsNullOrEmpty(MoneySuffix))
        dict["MoneySuffix"] = MoneySuffix;
      dict["OrderByStyle"] = orderByStyle.ToString();
      dict["QuoteBool"] = QuoteBool.ToString();
      dict["QuoteColumnAlias"] = QuoteColumnAlias.ToString();
      dict["QuoteTime"] = QuoteTime.ToString();
      dict["QuotedTypes"] = quotedTypes.CommaText;
      dict["TimeFormat"] = timeFormat;
      dict["TrueValue"] = trueValue;
      dict["UseColumnAliases"] = useColumnAliases.ToString();
    }

    /// <summary>
    /// Compares each key with Utils.TextEq against the names SaveToJsonDict writes and ignores keys
    /// that match none of them. A value that bool.Parse, int.Parse or Enum.Parse rejects throws,
    /// and the settings applied from earlier keys stay applied.
    /// </summary>
    public virtual void LoadFromJsonDict(JsonDict dict)
    {
      foreach (var pair in dict)
      {
        if (Utils.TextEq("AlphaAlias", pair.Key))
          AlphaAlias = bool.Parse(pair.Value.ToString());
        else if (Utils.TextEq("dateFormat", pair.Key))
          dateFormat = pair.Value.ToString();
        else if (Utils.TextEq("dateTimeFormat", pair.Key))
          dateTimeFormat = pair.Value.ToString();
        else if (Utils.TextEq("falseValue", pair.Key))
          falseValue = pair.Value.ToString();
        else if (Utils.TextEq("FilterMode", pair.Key))
          FilterMode = bool.Parse(pair.Value.ToString());
        else if (Utils.TextEq("lowerFuncName", pair.Key))
          lowerFuncName = pair.Value.ToString();
        else if (Utils.TextEq("MaxIdentLen", pair.Key))
          MaxIdentLen = int.Parse(pair.Value.ToString());
        else if (Utils.TextEq("MoneySuffix", pair.Key))
          MoneySuffix = pair.Value.ToString();
        else if (Utils.TextEq("orderByStyle", pair.Key))
          orderByStyle = (OrderByStyles)System.Enum.Parse(typeof(OrderByStyles), pair.Value.ToString(), true);
        else if (Utils.TextEq("QuoteBool", pair.Key))
          QuoteBool = bool.Parse(pair.Value.ToString());
        else if (Utils.TextEq("QuoteColumnAlias", pair.Key))
          QuoteColumnAlias = bool.Parse(pair.Value.ToString());
        else if (Utils.TextEq("QuoteTime", pair.Key))
          QuoteTime = bool.Parse(pair.Value.ToString());
        else if (Utils.TextEq("quotedTypes", pair.Key))
          quotedTypes.CommaText = pair.Value.ToString();
        else if (Utils.TextEq("timeFormat", pair.Key))
          timeFormat = pair.Value.ToString();
        else if (Utils.TextEq("trueValue", pair.Key))
          trueValue = pair.Value.ToString();
        else if (Utils.TextEq("useColumnAliases", pair.Key))
          useColumnAliases = (ColumnAliasesUsage)System.Enum.Parse(typeof(ColumnAliasesUsage), pair.Value.ToString(), true);
      }
    }

    public async Task ReadFromJsonAsync(JsonReader reader)
    {
      // The caller must already have read the object's opening token. A reader on any other token
      // throws, and the exception carries the reader's path.
      if (reader.TokenType != JsonToken.StartObject)
        throw new BadJsonFormatException(reader.Path);

      // Each ReadAsync moves to the next property name. This works only because
      // ReadOnePropFromJsonAsync consumes that property's value. The loop ends at the closing
      // brace or at the end of input.
      while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndObject)
      {
        string propName = reader.Value.ToString();
        await ReadOnePropFromJsonAsync(reader, propName);
      }
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively against the camelCase names
    /// WriteContentToJsonAsync writes. For an unknown name, SkipAsync consumes its whole value,
    /// including nested objects, so the loop stays aligned.
    /// </summary>
    protected virtual async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
    {
      switch (propName)
      {
        case "alphaAlias":
          // Taking .Value means a JSON null for a boolean or integer property throws instead of
          // leaving the setting unchanged.
          AlphaAlias = (await reader.ReadAsBooleanAsync()).Value;
          break;
        case "dateFormat":
          DateFormat = await reader.ReadAsStringAsync();
          break;
        case "dateTimeFormat":
          DateTimeFormat = await reader.ReadAsStringAsync();
          break;
        case "falseValue":
          FalseValue = await reader.ReadAsStringAsync();
          break;
        case "filterMode":
          FilterMode = (await reader.ReadAsBooleanAsync()).Value;
          break;
        case "lowerFuncName":
          LowerFuncName = await reader.ReadAsStringAsync();
          break;
        case "maxIdentLen":
          MaxIdentLen = (await reader.ReadAsInt32Async()).Value;
          break;
        case "moneySuffix":
          MoneySuffix = await reader.ReadAsStringAsync();
          break;
        case "orderByStyle":
          // Read as an integer and cast, so the stored value must be the enum's numeric value
          // rather than its name.
          OrderByStyle = (OrderByStyles)(await reader.ReadAsInt32Async()).Value;
          break;
        case "quoteBool":
          QuoteBool = (await reader.ReadAsBooleanAsync()).Value;
          break;
        case "quoteColumnAlias":
          QuoteColumnAlias = (await reader.ReadAsBooleanAsync()).Value;
          break;
        case "quoteTime":
          QuoteTime = (await reader.ReadAsBooleanAsync()).Value;
          break;
        case "quotedTypes":
          // Assigning the list here also sets QuoteBool and QuoteTime, since those flags only read
          // quotedTypes.
          quotedTypes.CommaText = await reader.ReadAsStringAsync();
          break;
        case "timeFormat":
          timeFormat = await reader.ReadAsStringAsync();
          break;
        case "trueValue":
          trueValue = await reader.ReadAsStringAsync();
          break;
        case "useColumnAliases":
          UseColumnAliases = (ColumnAliasesUsage)(await reader.ReadAsInt32Async()).Value;
          break;
        default:
          await reader.SkipAsync();
          break;
      }
    }

    /// <summary>
    /// Produces one JSON object that ReadFromJsonAsync can read back once the reader is on its
    /// opening brace.
    /// </summary>
    public async Task WriteToJsonAsync(JsonWriter writer)
    {
      await writer.WriteStartObjectAsync();
      await WriteContentToJsonAsync(writer);
      await writer.WriteEndObjectAsync();
    }

    /// <summary>
    /// Virtual so that a subclass can append its own properties inside the same object. maxIdentLen
    /// and moneySuffix are omitted when unset, so reading such output leaves those settings
    /// untouched.
    /// </summary>
    protected virtual async Task WriteContentToJsonAsync(JsonWriter writer)
    {
      await writer.WritePropertyNameAsync("alphaAlias");
      await writer.WriteValueAsync(AlphaAlias);

      await writer.WritePropertyNameAsync("dateFormat");
      await writer.WriteValueAsync(dateFormat);

      await writer.WritePropertyNameAsync("dateTimeFormat");
      await writer.WriteValueAsync(dateTimeFormat);

      await writer.WritePropertyNameAsync("falseValue");
      await writer.WriteValueAsync(falseValue);

      await writer.WritePropertyNameAsync("filterMode");
      await writer.WriteValueAsync(FilterMode);

      await writer.WritePropertyNameAsync("lowerFuncName");
      await writer.WriteValueAsync(lowerFuncName);

      if (MaxIdentLen > 0)
      {
        await writer.WritePropertyNameAsync("maxIdentLen");
        await writer.WriteValueAsync(MaxIdentLen);
      }

      if (!string.IsNullOrEmpty(this.MoneySuffix))
      {
        await writer.WritePropertyNameAsync("moneySuffix");
        await writer.WriteValueAsync(MoneySuffix);
      }

      await writer.WritePropertyNameAsync("orderByStyle");
      await writer.WriteValueAsync(orderByStyle);

      await writer.WritePropertyNameAsync("quoteBool");
      await writer.WriteValueAsync(QuoteBool);

      await writer.WritePropertyNameAsync("quoteColumnAlias");
      await writer.WriteValueAsync(QuoteColumnAlias);

      await writer.WritePropertyNameAsync("quoteTime");
      await writer.WriteValueAsync(QuoteTime);

      await writer.WritePropertyNameAsync("quotedTypes");
      await writer.WriteValueAsync(quotedTypes.CommaText);

      await writer.WritePropertyNameAsync("timeFormat");
      await writer.WriteValueAsync(timeFormat);

      await writer.WritePropertyNameAsync("trueValue");
      await writer.WriteValueAsync(trueValue);

      await writer.WritePropertyNameAsync("useColumnAliases");
      await writer.WriteValueAsync(useColumnAliases);
    }

    public override bool Equals(object obj)
    {
      // Compares exactly the settings the save methods persist. Two instances that differ only in
      // EOL, wildcards, EscapeSymbol, UseUtcTime, UseTimezoneOffset or SupportPaging are equal.
      var target = obj as QueryFormats;
      if (target == null) return false;

      return AlphaAlias == target.AlphaAlias
        && dateFormat == target.dateFormat
        && dateTimeFormat == target.dateTimeFormat
        && falseValue == target.falseValue
        && FilterMode == target.FilterMode
        && lowerFuncName == target.lowerFuncName
        && MaxIdentLen == target.MaxIdentLen
        && MoneySuffix == target.MoneySuffix
        && orderByStyle == target.orderByStyle
        && QuoteBool == target.QuoteBool
        && QuoteColumnAlias == target.QuoteColumnAlias
        && QuoteTime == target.QuoteTime
        && quotedTypes.CommaText == target.quotedTypes.CommaText
        && timeFormat == target.timeFormat
        && trueValue == target.trueValue
        && useColumnAliases == target.useColumnAliases;
    }

    public override int GetHashCode()
    {

      // XORs the hashes of the same members Equals compares, so equal instances produce equal hash
      // codes.
      return
        AlphaAlias.GetHashCode()
      ^ dateFormat.GetHashCode()
      ^ dateTimeFormat.GetHashCode()
      ^ falseValue.GetHashCode()
      ^ FilterMode.GetHashCode()
      ^ lowerFuncName.GetHashCode()
      ^ MaxIdentLen.GetHashCode()
      ^ MoneySuffix.GetHashCode()
      ^ orderByStyle.GetHashCode()
      ^ QuoteBool.GetHashCode()
      ^ QuoteColumnAlias.GetHashCode()
      ^ QuoteTime.GetHashCode()
      ^ quotedTypes.CommaText.GetHashCode()
      ^ timeFormat.GetHashCode()
      ^ trueValue.GetHashCode()
      ^ useColumnAliases.GetHashCode()
      ;
    }

    public virtual void LoadFromXmlReader(XmlReader reader)
    {
      // An empty root element holds no settings, so the method returns without moving the reader.
      if (reader.IsEmptyElement) return;
      // Each child element's name and text go to LoadNode. The loop stops at the first EndElement
      // it meets, taken to be the root's closing tag.
      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.Element)
        {
          string nodeName = reader.Name;
          string nodeValue = Utils.GetElementContentAsString(reader);
          LoadNode(nodeName, nodeValue);
        }
        else if (reader.NodeType == XmlNodeType.EndElement)
          break;
      }
    }

    /// <summary>
    /// Only the node names listed here are applied; any other node is ignored. The QuoteBool and
    /// QuoteTime nodes written by SaveNodes are not matched, and both flags come back through
    /// QuotedTypes. A non-numeric MaxIdentLen value sets the limit to 0, because TryParse writes 0
    /// on failure.
    /// </summary>
    protected virtual void LoadNode(string nodeName, string nodeValue)
    {
      if (Utils.TextEq(nodeName, "AlphaAlias"))
        AlphaAlias = bool.Parse(nodeValue);
      else if (Utils.TextEq(nodeName, "DateFormat"))
        DateFormat = nodeValue;
      else if (Utils.TextEq(nodeName, "TimeFormat"))
        TimeFormat = nodeValue;
      else if (Utils.TextEq(nodeName, "DateTimeFormat"))
        DateTimeFormat = nodeValue;
      else if (Utils.TextEq(nodeName, "QuotedTypes"))
        this.quotedTypes.CommaText = nodeValue;
      else if (Utils.TextEq(nodeName, "LowerFuncName"))
        LowerFuncName = nodeValue;
      else if (Utils.TextEq(nodeName, "MaxIdentLen"))
        int.TryParse(nodeValue, out _maxIdentLen);
      else if (Utils.TextEq(nodeName, "MoneySuffix"))
        this.MoneySuffix = nodeValue;
      else if (Utils.TextEq(nodeName, "TrueValue"))
        this.TrueValue = nodeValue;
      else if (Utils.TextEq(nodeName, "FalseValue"))
        this.FalseValue = nodeValue;
      else if (Utils.TextEq(nodeName, "OrderByStyle"))
        this.OrderByStyle = (OrderByStyles)System.Enum.Parse(typeof(OrderByStyles), nodeValue, true);
      else if (Utils.TextEq(nodeName, "UseColumnAliases"))
        this.UseColumnAliases = (ColumnAliasesUsage)System.Enum.Parse(typeof(ColumnAliasesUsage), nodeValue, true);
      else if (Utils.TextEq(nodeName, "FilterMode"))
        this.FilterMode = bool.Parse(nodeValue);
      else if (Utils.TextEq(nodeName, "QuoteColumnAlias"))
        this.QuoteColumnAlias = bool.Parse(nodeValue);
    }

    #endregion

    public bool IsQuotedType(DataType type)
    {
      return this.quotedTypes.Contains(type);
    }

    /// <summary>
    /// Kept as an alias that reads and writes WildcardAny.
    /// </summary>
    [System.Obsolete("Use WildcardAny instead")]
    public char WildSymbol { get => WildcardAny; set => WildcardAny = value; }

    public char WildcardAny
    {
      get => _wildcardAny;
      set => _wildcardAny = value;
    }

    public char WildcardSingle
    {
      get => _wildcardSingle;
      set => _wildcardSingle = value;
    }

    [DefaultValue(EOLSymbol.CRLF)]
    public EOLSymbol EOL
    {
      get => this.eol;
      set => this.eol = value;
    }

    /// <summary>
    /// Maps EOL to its characters. Any value other than CRLF, LF or CR yields a single space.
    /// </summary>
    public string GetEolSymbol()
    {
      if (this.eol == EOLSymbol.CRLF)
        return "\r\n";
      else if (this.eol == EOLSymbol.LF)
        return "\n";
      else if (this.eol == EOLSymbol.CR)
        return "\r";
      else
        return " ";
    }

    [DefaultValue(true)]
    public bool QuoteBool
    {
      // True exactly when Bool is in quotedTypes, so a list loaded from storage decides this flag.
      get => IsQuotedType(DataType.Bool);
      set
      {
        if (value)
          this.quotedTypes.Add(DataType.Bool);
        else
          this.quotedTypes.Remove(DataType.Bool);
      }
    }


    [DefaultValue(true)]
    public bool QuoteTime
    {
      // Only Date is checked, so a list holding Time and DateTime but not Date reads false.
      // Setting the flag adds or removes all three date types together.
      get => IsQuotedType(DataType.Date);
      set
      {
        if (value)
        {
          this.quotedTypes.Add(DataType.Date);
          this.quotedTypes.Add(DataType.Time);
          this.quotedTypes.Add(DataType.DateTime);
        }
        else
        {
          this.quotedTypes.Remove(DataType.Date);
          this.quotedTypes.Remove(DataType.Time);
          this.quotedTypes.Remove(DataType.DateTime);
        }
      }
    }

    public bool QuoteColumnAlias { get => quoteColumnAlias; set => quoteColumnAlias = value; }

    [DefaultValue(OrderByStyles.Numbers)]
    public OrderByStyles OrderByStyle { get => orderByStyle; set => orderByStyle = value; }

    [DefaultValue("yyyy-MM-dd")]
    public string DateFormat { get => dateFormat; set => dateFormat = value; }

    [DefaultValue("HH:mm:ss")]
    public string TimeFormat { get => timeFormat; set => timeFormat = value; }

    [DefaultValue("yyyy-MM-dd HH:mm:ss")]
    public string DateTimeFormat { get => dateTimeFormat; set => dateTimeFormat = value; }

    [DefaultValue(ColumnAliasesUsage.IfNecessary)]
    public ColumnAliasesUsage UseColumnAliases { get => useColumnAliases; set => useColumnAliases = value; }

    [DefaultValue(false)]
    public bool AlphaAlias { get => alphaAlias; set => alphaAlias = value; }

    [DefaultValue("false")]
    public string FalseValue { get => falseValue; set => falseValue = value; }

    [DefaultValue("true")]
    public string TrueValue { get => trueValue; set => trueValue = value; }

    public string EscapeSymbol { get => _escapeSymbol; set => _escapeSymbol = value; }

    [DefaultValue("LOWER")]
    public string LowerFuncName { get => lowerFuncName; set => lowerFuncName = value; }
    
    [DefaultValue(false)]
    public bool FilterMode { get => filterMode; set => filterMode = value; }

    /// <summary>
    /// Stored in the same field that LoadNode parses into directly.
    /// </summary>
    [DefaultValue(0)]
    public int MaxIdentLen { get => _maxIdentLen; set => _maxIdentLen = value; }

    [DefaultValue(false)]
    public bool SupportPaging { get; set; }
    
    [DefaultValue(false)]
    public bool UseTimezoneOffset { get; set; }

  }
}
