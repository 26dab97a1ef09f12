/*
 * A collection of conditions that can search each one for the condition tied to a given entity
 * attribute.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    public class ConditionList : Collection<Condition> 
    {
        public Condition FindByAttr(EntityAttr attr)
        {
            foreach (Condition condition  in this)
            {
                // The first condition in list order whose search returns non-null wins; null when
                // none match.
                Condition result = condition.FindCondByAttr(attr);
                if (result != null) 
                    return result;
            }
            return null;
        }
    }
}
