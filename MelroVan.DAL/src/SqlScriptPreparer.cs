/*
 * Base class for provider-specific SQL builders. It expands $name placeholders in user scripts
 * into DbParameter references and builds UPDATE, DELETE and INSERT statements from string values.
 * Column names are wrapped in square brackets and values become N'...' literals unless a subclass
 * overrides QuoteName or SqlValue; WrapSql and the primary-key overload of SqlValue add nothing
 * here.
 */
using MelroVan.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelroVan.DAL
{
	public abstract class SqlScriptPreparer : ISqlScriptPreparer
	{
		public virtual string Provider { get; }

		public virtual string InsertParameterValues(string sqlScript, ILookup<string, DbParameter> parameters, string sqlComment)
		{
			var conditionalMatches = Regex.Matches(sqlScript, @"\$(\${0,1})(\w+)([\s\n]+)IS([\s\n]+)NULL", RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

			foreach (Match match in conditionalMatches)
			{
				var name = match.Groups[2].Value;
				var paramNames = parameters[name].Select(p => "@" + p.ParameterName);

				if (!paramNames.Any())
					throw new ApplicationException("Unknown parameter \"" + name + "\".");

				var replacement = string.Format("{0} IS NULL", paramNames.First());
				// The name is built into the pattern without escaping; since it came from a \w+
				// match, it holds no regex metacharacters.
				sqlScript = Regex.Replace(sqlScript, @"\$\${0,1}(" + name + @")([\s\n]+)IS([\s\n]+)NULL", replacement, RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
			}

			var matches = Regex.Matches(sqlScript, @"\$(\${0,1})(\w+)");

			foreach (Match match in matches)
			{
				var name = match.Groups[2].Value;
				var hasDollars = match.Groups[1].Value == "$";

				if (!parameters.Contains(name))
				{

					if (!hasDollars)
					{
						// The \b boundary means that replacing $id leaves $idx untouched.
						sqlScript = Regex.Replace(sqlScript, @"\$(" + name + @")\b", "NULL");
					}
					else
					{
						sqlScript = Regex.Replace(sqlScript, @"\$\$(" + name + @")\b", "");
					}

					continue;
				}

				string replacement;

				if (!hasDollars)
				{
					var vals = parameters[name].Select(p => "@" + p.ParameterName);
					replacement = string.Join(", ", vals);
					sqlScript = Regex.Replace(sqlScript, @"\$(" + name + @")\b", replacement);
				}
				else
				{
					// $$name inserts the value without quoting; a null Value throws at ToString.
					replacement = parameters[name].First().Value.ToString();
					sqlScript = Regex.Replace(sqlScript, @"\$\$(" + name + @")\b", replacement);
				}
			}

			return string.Format("/* {0} */\r\n{1}", sqlComment, sqlScript);
		}

		/// <summary>
		/// The new value goes through SqlValue with its field type, and the key goes through the
		/// primary-key overload, which here gives the same N'...' literal.
		/// </summary>
		public virtual string GetColumnValueUpdateScript(string tableName, string columnName, string pkColumnName, string pkValue, string newValue, string fieldType)
		{
			return string.Format("UPDATE {0} SET {1} = {2} WHERE {3} = {4}", tableName, QuoteName(columnName), SqlValue(newValue, fieldType), QuoteName(pkColumnName), SqlValue(pkValue, true));
		}

		public virtual string GetRowDeleteScript(string tableName, string pkColumnName, string pkValue)
		{
			return string.Format("DELETE FROM {0} WHERE {1} = {2}", tableName, QuoteName(pkColumnName), SqlValue(pkValue, true));
		}

		public virtual string GetRowInsertScript(string tableName, IEnumerable<string> columnNames, IEnumerable<string> columnValues, IDictionary<string, string> fieldTypes)
		{
			string valStr = "";
			// Values are paired with names by index, and each name must appear exactly once in
			// fieldTypes or Single throws; Substring(1) drops the leading comma, so an empty
			// column list throws.
			var colValues = columnValues.ToArray(); var colNames = columnNames.ToArray();

			for (int i = 0; i < columnNames.Count(); i++)
			{
				valStr += "," + SqlValue(colValues[i], fieldTypes.Single(x => x.Key == colNames[i]).Value);
			}

			return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", tableName, string.Join(",", columnNames.Select(QuoteName)), valStr.Substring(1));
		}

		public virtual string GetRowUpdateScript(string tableName, string pkColumnName, string pkColumnValue, IDictionary<string, string> updateColumnsData, IDictionary<string, string> fieldTypes)
		{
			return string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", tableName, string.Join(",", updateColumnsData.Select(x => QuoteName(x.Key) + " = " + SqlValue(x.Value, fieldTypes.Single(f => f.Key == x.Key).Value))), QuoteName(pkColumnName), SqlValue(pkColumnValue, true));
		}

		public virtual string WrapSql(string sql)
		{
			return sql;
		}

		protected virtual string QuoteName(string fieldName)
		{
			// Already-bracketed names pass through unchanged, so "[Id]" stays "[Id]" while "Id"
			// becomes "[Id]".
			if (fieldName.StartsWith("[") && fieldName.EndsWith("]"))
				return fieldName;
			return string.Format("[{0}]", fieldName);
		}

		protected virtual string SqlValue(string value, string fieldType = null)
		{
			// This is correct for most relational databases but can be overriden as needed in implementations
			if (string.IsNullOrEmpty(value))
				return "NULL";
			// Null and empty both become NULL; otherwise single quotes are doubled, so O'Neil
			// gives N'O''Neil'.
			return string.Format("N'{0}'", value.Replace("'", "''"));
		}

		protected virtual string SqlValue(string value, bool isPrimaryKey)
		{
			return SqlValue(value, null);
		}
	}
}
