/*
 * Supplies value lists for list editors. CustomValueListResolver passes a custom list editor's
 * list name to a caller-given function and succeeds when that function returns a non-null list.
 * LookupValueListResolver handles only custom list names that start with "LOOKUP:". It obtains a
 * context object for the editor's model ID, builds a Queryable.Select over the named property
 * chain, runs the query, and returns the non-null values as text, deduplicated and sorted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace Korzh.EasyQuery.Services
{
public class CustomValueListResolver : IValueListResolver
{
    private readonly Func<string, IEnumerable<ListItem>> _customResolver;
    public CustomValueListResolver(Func<string, IEnumerable<ListItem>> customResolver) {
        this._customResolver = customResolver;
    }

    public bool TryGetValues(ListValueEditor editor, out IEnumerable<ListItem> list) {
        if (editor is CustomListValueEditor customDictValueEditor) {
            // A null function and a null result both fall through to returning false.
            list = _customResolver?.Invoke(customDictValueEditor.ListName);
            if (list != null)
                return true;
        }
        list = null;
        return false;
    }
}

public class LookupValueListResolver : IValueListResolver
{
    private Func<string, object> _contextResolver;

    public LookupValueListResolver(Func<string, object> contextResolver) {
        _contextResolver = contextResolver;
    }

    public bool TryGetValues(ListValueEditor editor, out IEnumerable<ListItem> result) {
        result = null;
        if (editor is CustomListValueEditor customDictValueEditor && customDictValueEditor.ListName.StartsWith("LOOKUP:")) {
            // The value 7 is the length of "LOOKUP:", so "LOOKUP:Order.Customer.Name" yields
            // "Order.Customer.Name".
            var modelId = customDictValueEditor.ListName.Substring(7);
            var context = _contextResolver.Invoke(editor.Model.ID);
            result = GetListForContext(context, modelId);
            return true;
        }
        return false;
    }

    protected virtual IEnumerable<ListItem> GetListForContext(object context, string attrId) {
        if (context == null) { throw new ArgumentNullException(nameof(context)); }

        // The context's first generic argument is taken as the element type, so a context of type
        // IQueryable<Order> gives Order; a non-generic context gives null and an empty list.
        var modelType = context.GetType().GetGenericArguments().FirstOrDefault();
        if (modelType != null) {
            var pe = Expression.Parameter(modelType, modelType.Name.ToLower());
            // The first segment of the chain is skipped and properties are read from the second
            // onward, so "Order.Customer.Name" becomes the lambda order => order.Customer.Name.
            var attrChain = attrId.Split('.');
            MemberExpression prop = Expression.Property(pe, attrChain[1]);
            for (var i = 2; i < attrChain.Length; i++) {
                prop = Expression.Property(prop, attrChain[i]);
            }

            var propType = ((System.Reflection.PropertyInfo)prop.Member).PropertyType;
            var sel = Expression.Lambda(prop, new[] { pe });
            var queryable = context as IQueryable;
            

            // Select is called through reflection on the provider, so the element and property
            // types need not be known at compile time.
            var list = queryable.Provider.CreateQuery(
                   Expression.Call(
                       typeof(Queryable),
                      "Select",
                       new Type[] { modelType, propType },
                       queryable.Expression,
                       sel));

          var result = new List<ListItem>();
          // Values are converted to text under the en-US culture so that numbers and dates format
          // the same on every thread; the original culture is restored even if enumeration throws.
          var originalCulture = Thread.CurrentThread.CurrentCulture;
              try {
                  Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                  foreach (var r in list) {
                      if (r != null) result.Add(new ListItem(r.ToString()));
                  }
              } finally {
                  Thread.CurrentThread.CurrentCulture = originalCulture;
              }

          // Null property values are skipped above. Duplicates are removed and the result is
          // sorted by text.
          return result.Distinct(new ListItemComparer()).OrderBy(l => l.text);
        }
        return new List<ListItem>();
    }
}
}
