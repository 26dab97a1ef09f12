/*
 * Pure string helpers for building model names from database metadata. They pick a display field
 * from a column list and quote an identifier. They also trim a trailing "ID", turn underscored or
 * camel-case identifiers into spaced words, and turn English plurals into singulars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


using static System.String;

namespace Korzh.EasyQuery.Db
{
    internal static class DbModelExtractorUtils
    {
        /// <summary>
        /// Tries the candidates in priority order, ignoring case: a field named exactly "NAME";
        /// then the table name followed by "NAME" (table "Customer" gives "CUSTOMERNAME"); then any
        /// field containing "NAME"; then the first field. An empty list makes First throw
        /// InvalidOperationException.
        /// </summary>
        public static string ChooseNameField(List<string> fields, string tableName)
        {
            if (fields == null) throw new ArgumentNullException(nameof(fields));
            if (tableName == null) throw new ArgumentNullException(nameof(tableName));

            // Null entries are skipped by the matches, but the final First can still return one.
            var result = fields.Find(field => field != null && field.ToUpper() == "NAME");
            if (IsNullOrEmpty(result))
            {
                result = fields.Find(field => field != null && field.ToUpper() == tableName.ToUpper() + "NAME");
                if (IsNullOrEmpty(result))
                {
                    result = fields.Find(field => field != null && field.ToUpper().Contains("NAME"));
                    if (IsNullOrEmpty(result))
                    {
                        result = fields.First();
                    }

                }
            }
            return result;
        }

        public static string QuoteSqlName(string fieldName, SqlFormats formats)
        {
            // Always wraps the name in the identifier quotes, with no keyword or character check.
            return formats.IdentQuote1 + fieldName + formats.IdentQuote2;
        }


        public static string RemoveID(string name)
        {
            // Only names longer than five characters lose a trailing "ID" (any case): "CustomerID"
            // gives "Customer", "ShipID" gives "Ship", and "CatID" stays as is.
            if (name.Length > 5)
            {
                if (name.Substring(name.Length - 2).ToUpper() == "ID")
                    name = name.Remove(name.Length - 2);
            }
            return name;
        }

        public static string PrettifyName(string name, FormatType formatType)
        {
            // All-caps Oracle names are lowered first, so "ORDER_DATE" comes out as "Order date"
            // rather than "ORDER DATE".
            if (formatType == FormatType.Oracle && HasAllUpperCase(name))
            {
                name = name.ToLower();
            }
            return PrettifyName(name);
        }


        /// <summary>
        /// Underscores become spaces and the first letter is capitalised. A space goes before each
        /// capital that follows a non-capital, e.g. "customerID" gives "Customer ID", while runs of
        /// capitals stay joined. An empty name throws at name[0].
        /// </summary>
        public static string PrettifyName(string name)
        {
            name = name.Replace('_', ' ');
            name = ReplaceChar(name, char.ToUpper(name[0]), 0);
            StringBuilder newName = new StringBuilder();
            // Starting as true keeps a space out of the front of the result.
            bool isPrevUpper = true;
            foreach (char c in name)
            {
                if (c == ' ')
                {
                    newName.Append(' ');
                    isPrevUpper = true;
                }
                else
                {
                    if (char.IsUpper(c))
                    {
                        if (!isPrevUpper) newName.Append(' ');
                        isPrevUpper = true;
                    }
                    else
                    {
                        isPrevUpper = false;
                    }
                    newName.Append(c);
                }
            }
            return newName.ToString();
        }

        /// <summary>
        /// Characters with no upper-case form, such as digits and '_', count as upper case.
        /// </summary>
        private static bool HasAllUpperCase(string name)
        {
            foreach (char c in name)
                if (char.ToUpper(c) != c) return false;
            return true;
        }

        private static string ReplaceChar(string curString, char symb, int index)
        {
            char[] tmp = curString.ToCharArray();
            // An index outside the string leaves it unchanged.
            if (index > -1 && index < tmp.Length) tmp[index] = symb;
            return new string(tmp);
        }


        /// <summary>
        /// Only names ending in 's' change: "Categories" gives "Category", "Boxes" gives "Box",
        /// "Matches" gives "Match", "Heroes" gives "Hero", "Wolves" gives "Wolf", and "Orders"
        /// gives "Order". An empty string, or an 's'-ending name shorter than three characters,
        /// throws.
        /// </summary>
        public static string MakeSingle(string name)
        {
            if (name[name.Length - 1] == 's')
            {
                if (name.Substring(name.Length - 3) == "ies")
                {
                    name = name.Remove(name.Length - 3);
                    name += "y";
                }
                else if (name.Substring(name.Length - 2) == "es")
                {
                    // This test runs before the sibilant checks, so a name ending in "ses" loses
                    // only its final 's'.
                    if (name[name.Length - 2] == 'e' && name[name.Length - 3] == 's')
                    {
                        name = name.Remove(name.Length - 1);
                    }
                    else if ((name[name.Length - 3] == 'x') ||
                             (name[name.Length - 3] == 's') ||
                             (name[name.Length - 3] == 'h' &&
                              (name[name.Length - 4] == 's' || name[name.Length - 4] == 'c')))
                    {
                        name = name.Remove(name.Length - 2);
                    }
                    else if (name[name.Length - 3] == 'o')
                    {
                        name = name.Remove(name.Length - 2);
                    }
                    else if (name[name.Length - 3] == 'v')
                    {
                        name = name.Remove(name.Length - 3);
                        name += "f";
                    }
                    else name = name.Remove(name.Length - 1);
                }
                else
                {
                    name = name.Remove(name.Length - 1);
                }
            }
            return name;
        }
    }
}
