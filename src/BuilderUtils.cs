/*
 * Reflection helpers that turn entity properties and classes into schema names and flags. Table
 * and column names come from attributes when present, and otherwise from the property's type or
 * name. GetRelationName chains the session's type-to-table mapping, the column-name rule and a
 * search of the schema relations.
 */
using System;
using System.Data;
using System.Reflection;

namespace ODX.Core
{
    internal static class BuilderUtils
    {
        internal const BindingFlags PropertyFilter = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A RelatedTable attribute wins. Otherwise an Entity-derived property maps to its own
        /// type's table, and any other property type is read as generic, so SomeList&lt;Order&gt;
        /// maps to Order's table.
        /// </summary>
        internal static string GetRelatedTableName(PropertyInfo pi, Polymorpher pm)
        {
            object[] t = pi.GetCustomAttributes(typeof(RelatedTableAttribute), false);
            if (t.Length > 0)
            {
                RelatedTableAttribute table = (RelatedTableAttribute)t[0];
                return table.Name;
            }
            if (pi.PropertyType.IsSubclassOf(typeof(Entity)))
            {
                return pm.GetTypeTable(pi.PropertyType);
            }
            else
            {
                return pm.GetTypeTable(pi.PropertyType.GetGenericArguments()[0]);
            }
        }

        /// <summary>
        /// Inherited Column attributes count here. A reference property named Customer with no
        /// attribute maps to column CustomerID, and any other property maps to its own name.
        /// </summary>
        internal static string GetColumnName(PropertyInfo pi)
        {
            object[] c = pi.GetCustomAttributes(typeof(ColumnAttribute), true);
            if (c.Length > 0)
            {
                ColumnAttribute column = (ColumnAttribute)c[0];
                return column.Name;
            }
            if (pi.PropertyType.IsSubclassOf(typeof(Entity)))
            {
                return pi.Name + "ID";
            }
            return pi.Name;

        }

        internal static string GetRelationName(PropertyInfo pi, Session session)
        {
            string childTable = session.Pm.GetTypeTable(pi.ReflectedType);
            string childFK = GetColumnName(pi);
            return FindRelation(session.Schema, childTable, childFK);
        }

        /// <summary>
        /// Only the first child column is compared. Returns null when no relation matches.
        /// </summary>
        internal static string FindRelation(DataSet ds, string childTable, string childFK)
        {
            foreach (DataRelation dr in ds.Relations)
            {
                if (dr.ChildTable.TableName == childTable && dr.ChildColumns[0].ColumnName == childFK)
                {
                    return dr.RelationName;
                }
            }
            return null;
        }

        internal static bool IsManualClass(Type type)
        {
            return type.GetCustomAttributes(typeof(ManualAttribute), false).Length > 0;
        }

        internal static bool IsHierarchyRoot(Type type)
        {
            return type.GetCustomAttributes(typeof(HierarchyRootAttribute), false).Length > 0;
        }

        /// <summary>
        /// A property is auto when it has no Manual attribute and its getter is abstract, or its
        /// setter when there is no getter. Non-public accessors are included.
        /// </summary>
        internal static bool IsAutoProperty(PropertyInfo pi)
        {
            if (pi.GetCustomAttributes(typeof(ManualAttribute), false).Length > 0)
            {
                return false;
            }

            MethodInfo mi = pi.GetGetMethod(true) ?? pi.GetSetMethod(true);
            if (mi == null)
            {
                return false;
            }
            return mi.IsAbstract;
        }

    }
}
