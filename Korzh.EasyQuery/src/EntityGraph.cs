/*
 * Extends the type graph with per-entity metadata: a collection name for each type, navigation
 * property names keyed by source type and then target type, and a list of join edges. Each join
 * edge records which property on each side links two entity types. UpdateEntityJoinInfo keeps one
 * edge per unordered pair of types. It either adds a new edge or rewrites the property names of
 * the existing one, swapping them when the pair arrives in reverse. GetEdgeInfo finds an edge in
 * either orientation, and IsEmpty reports true until a context type is set and at least one join
 * edge exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Korzh.EasyQuery
{
    public class EdgeInfo
    {
        public ObjectModelType OuterType { get; set; }
        public ObjectModelType InnerType { get; set; }
        public string OuterProperty { get; set; }
        public string InnerProperty { get; set; }
    }

    public class EntityGraph : ObjectGraph<Type>
    {
        private Dictionary<Type, string> collectionNames = new Dictionary<Type, string>();
        private Dictionary<Type, Dictionary<Type, string>> navPropNames = new Dictionary<Type, Dictionary<Type, string>>();
        /// <summary>
        /// Join edges; UpdateEntityJoinInfo keeps one per pair of types, but AddEdgeInfo itself
        /// does not check for duplicates.
        /// </summary>
        private List<EdgeInfo> edgesInfo = new List<EdgeInfo>();

        public string GetCollectionName(Type type)
        {
            // Uses the dictionary indexer, so a type with no name set throws KeyNotFoundException
            // rather than returning null.
            return collectionNames[type];
        }

        public void SetCollectionName(Type type, string name)
        {
            collectionNames[type] = name;
        }

        public string GetNavigationPropertyName(Type from, Type to)
        {
            // Both lookups use the indexer, so a missing source or target type throws
            // KeyNotFoundException.
            return navPropNames[from][to];
        }

        public void SetNavigationPropertyName(Type from, Type to, string name)
        {
            // The inner map is created on the first name for a source type; later calls add or
            // overwrite the entry for that target.
            if (navPropNames.ContainsKey(from))
            {
                navPropNames[from][to] = name;
            }
            else
            {
                navPropNames[from] = new Dictionary<Type, string>() { { to, name } };
            }
        }

        public Type ContextType { get; set; }

        public bool IsEmpty => ContextType == null || edgesInfo.Count == 0;

        public void UpdateEntityJoinInfo(Type outerType, Type innerType, string outerPropertyName, string innerPropertyName )
        {
            var outerEntityType = new ObjectModelType(outerType);
            var innerEntityType = new ObjectModelType(innerType);
            // The lookup matches either orientation, so a call with the types swapped updates the
            // same edge instead of adding a second one.
            var edgeInfo = GetEdgeInfo(outerEntityType, innerEntityType);
            if (edgeInfo == null)
            {
                AddEdgeInfo(outerEntityType, innerEntityType, outerPropertyName, innerPropertyName);
            }
            else
            {
                // In the reverse case the properties are swapped to match the entry's outer and
                // inner types, which stay in their original orientation.
                var sameOrder = edgeInfo.OuterType.Equals(outerEntityType) && edgeInfo.InnerType.Equals(innerEntityType);
                // Example: for an edge stored as Order→Customer, a call with (Customer, Order,
                // "Id", "CustomerId") sets OuterProperty to CustomerId and InnerProperty to Id.
                edgeInfo.OuterProperty = sameOrder ? outerPropertyName : innerPropertyName;
                edgeInfo.InnerProperty = sameOrder ? innerPropertyName : outerPropertyName;
            }
        }

        private void AddEdgeInfo(ObjectModelType outerType, ObjectModelType innerType, string outerProperty, string innerProperty)
        { 
            var edgeInfo = new EdgeInfo()
            {
                OuterType = outerType,
                InnerType = innerType,
                OuterProperty = outerProperty,
                InnerProperty = innerProperty
            };
            edgesInfo.Add(edgeInfo);
        }

        public EdgeInfo GetEdgeInfo(ObjectModelType t1, ObjectModelType t2)
        {
            // Matching goes through ObjectModelType.Equals; the result is the first matching edge,
            // or null when no edge joins the two types.
            return edgesInfo.FirstOrDefault(e => 
                (e.OuterType.Equals(t1 ) && e.InnerType.Equals(t2)) || (e.OuterType.Equals(t2) && e.InnerType.Equals(t1)));
        }
    }
}
