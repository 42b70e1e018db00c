/*
 * Maps entity types to the tables named along their TableAttribute chain and decides which
 * registered type a loaded row stands for. RegisterType fills three lookups: direct inheritors per
 * tabled base type, types per table, and types per TypeDef key; table chains are cached per type.
 * DefineType starts at the root type of the row's table and descends through direct inheritors,
 * asking each TypeDef factory and reloading subtype rows through the row's Session. An abstract
 * result is replaced by its first concrete direct inheritor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
namespace ODX.Core
{
    [Serializable]
    internal class Polymorpher
    {

        /// <summary>
        /// Maps each base type to an ArrayList of its direct subtypes; filled only when the base
        /// type itself maps to a table.
        /// </summary>
        private Hashtable directInheritors = new Hashtable();
        /// <summary>
        /// Maps each table to the types whose last table it is, in registration order.
        /// </summary>
        private Dictionary<string,List<Type>> typesByTable = new Dictionary<string, List<Type>>();
        private Hashtable typesByTypeDef = new Hashtable();
        /// <summary>
        /// Caches each type's table chain, with the base-most table first.
        /// </summary>
        private Dictionary<Type,List<string>> tablesByType = new Dictionary<Type,List<string>>();

        internal string[] GetTables()
        {
            return new List<string>(typesByTable.Keys).ToArray();
        }
        internal Type[] GetTypes()
        {
            return new List<Type>(tablesByType.Keys).ToArray();
        }

        /// <summary>
        /// The first direct inheritor, in registration order, for which FindType finds a type wins;
        /// returns null when none does.
        /// </summary>
        private Type CheckChildren(Type type, DataRow row)
        {
            foreach (Type candidateType in GetDirectInheritors(type))
            {
                Type childType = FindType(candidateType, row);
                if (childType != null)
                    return childType;
            }
            return null;
        }
        private Type[] GetDirectInheritors(Type type)
        {
            ArrayList lst = (ArrayList)directInheritors[type];
            if (lst == null)
                return new Type[]{};
            return (Type[])lst.ToArray(typeof(Type));
        }
        /// <summary>
        /// A null factory or an undetermined type defers to the child types; a subtype with its own
        /// table is reloaded from that table by ID, because its discriminator columns live there,
        /// not in the base row, and is the answer itself when none of its children decides further.
        /// </summary>
        private Type FindType(Type rootType, DataRow row)
        {
            IEntityFactory factory = GetFactory(rootType);
            if (factory == null)
                return CheckChildren(rootType,row);
            Type t = factory.DefineType(row);
            if (t == null)
                return CheckChildren(rootType, row);
            if (t.IsSubclassOf(rootType))
            {
                string id = row["ID"].ToString();
                DataRow realRow = Session.GetSession(row).FindRecord(GetTypeTable(t), id);
                return CheckChildren(t, realRow) ?? t;
            }
            return t;
        }

        /// <summary>
        /// The last table in the chain is the type's own table; returns null for a type with no
        /// tabled ancestor.
        /// </summary>
        internal string GetTypeTable(Type type)
        {
            string[] tables = GetTypeTables(type);
            if (tables.Length <= 0)
                return null;
            return tables[tables.Length - 1];
        }
        /// <summary>
        /// A row of a table whose root type has no registered subtypes gets that root type without
        /// any factory being called; if no factory decides, the root type is used.
        /// </summary>
        internal Type DefineType(DataRow row)
        {
            string tableName = row.Table.TableName;
            Type rootType = GetRootTypeForTable(tableName);
            Type[] directInheritors = GetDirectInheritors(rootType);
            if (directInheritors.Length == 0)
                return rootType;
            Type t = FindType(rootType, row) ?? rootType;
            if (t.IsAbstract)
                return SpecifyType(t);

            return t;
        }

        internal Type GetRootTypeForTable(string tableName)
        {
            // Starts at the first type registered for the table and climbs while the base type
            // shares it. For example, with B and its untabled subclass C both on table "B", and
            // B's base on table "A", the result is B.
            typesByTable.TryGetValue(tableName,out List<Type> types);
            if (types == null || types.Count == 0)
                return null;
            Type rootType = types[0];
            while (types.Contains(rootType.BaseType))
                rootType = rootType.BaseType;
            return rootType;
        }
        private static IEntityFactory GetFactory(Type type)
        {
            TypeDefAttribute[] attrs = (TypeDefAttribute[])type.GetCustomAttributes(typeof(TypeDefAttribute), false);
            if (attrs.Length > 0)
                return attrs[0].Factory;
            return null;
        }
        /// <summary>
        /// The checks read attributes, not earlier registrations, so types can be registered in any
        /// order, and registering a type again adds no duplicates.
        /// </summary>
        internal void RegisterType(Type type)
        {
            if (GetTypeTable(type.BaseType) != null)
            {
                ArrayList lst = (ArrayList)directInheritors[type.BaseType];
                if (lst == null)
                {
                    lst = new ArrayList();
                    directInheritors[type.BaseType] = lst;
                }
                if (!lst.Contains(type))
                    lst.Add(type);
            }
            if (GetTypeTable(type) != null)
            {
                string tableName = GetTypeTable(type);
                typesByTable.TryGetValue(tableName, out List<Type> lst);
                if (lst == null)
                {
                    lst = new List<Type>();
                    typesByTable[tableName] = lst;
                }
                if (!lst.Contains(type))
                    lst.Add(type);
            }
            // Only tabled types with a non-empty TypeDef key are indexed by that key.
            if (GetTypeTable(type) != null)
            {
                string typeDef = GetTypeDef(type);
                if (typeDef != null && typeDef.Length > 0)
                {
                    ArrayList lst = (ArrayList)typesByTypeDef[typeDef];
                    if (lst == null)
                    {
                        lst = new ArrayList();
                        typesByTypeDef[typeDef] = lst;
                    }
                    if (!lst.Contains(type))
                        lst.Add(type);
                }
            }
        }
        internal static string GetTypeDef(Type type)
        {
            TypeDefAttribute[] attrs = (TypeDefAttribute[])type.GetCustomAttributes(typeof(TypeDefAttribute), false);
            if (attrs.Length > 0)
                return attrs[0].Key;
            return null;
        }
        internal Type[] GetTypesForTypeDef(string typeDef)
        {
            ArrayList lst = (ArrayList)typesByTypeDef[typeDef];
            if (lst == null)
                return new Type[] { };
            return (Type[])lst.ToArray(typeof(Type));
        }
        /// <summary>
        /// Walks up while the type derives from Entity, reading only attributes declared on each
        /// level; a TableAttribute without a name uses the type's name. For example, Item : Entity
        /// with [Table], Book : Item with [Table("Books")] and Ebook : Book with none gives Ebook
        /// the chain ["Item", "Books"].
        /// </summary>
        internal string[] GetTypeTables(Type type)
        {
            tablesByType.TryGetValue(type, out List<string> lst);
            if (lst == null)
            {
                lst = new List<string>();
                Type innerType = type;
                while (innerType.IsSubclassOf(typeof(Entity)))
                {
                    TableAttribute[] attrs = (TableAttribute[])innerType.GetCustomAttributes(typeof(TableAttribute), false);
                    if (attrs.Length > 0)
                    {
                        string name = attrs[0].Name ?? innerType.Name;
                        if (!lst.Contains(name))
                            lst.Insert(0, name);
                    }
                    innerType = innerType.BaseType;
                }
                tablesByType[type] = lst;
            }
            return lst.ToArray();
        }
        /// <summary>
        /// Only direct inheritors are tried, so an abstract type whose direct inheritors are all
        /// abstract throws.
        /// </summary>
        internal Type SpecifyType(Type type)
        {
            if (!type.IsAbstract)
                return type;
            foreach (Type t in GetDirectInheritors(type))
                if (!t.IsAbstract)
                    return t;
            throw new OdxException(@"Can't specify abstract type!!!");
        }
    }
}
