/*
 * Builds the in-memory DataSet schema from the Polymorpher type map in four ordered passes. First
 * it adds one table per mapped table name, each with a string ID primary key. Next it links each
 * table by ID to the table of its root type's base type. Then it adds columns and relations for
 * the auto properties, and last the unique constraints. The order matters: relations need both
 * tables and their ID keys to exist, and constraints need the property columns. Relations are
 * named and added at most once, so tables reached several times get no duplicate relations.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;

namespace ODX.Core
{
	internal static class DataSetBuilder
	{
		internal static DataSet BuildDataSet(Polymorpher pm)
		{
			DataSet ret = new DataSet();

			#region Add Tables With ID PK
			foreach (string tblName in pm.GetTables())
			{
				DataTable tbl = ret.Tables.Add(tblName);
				// ID is a string column and the only primary key column. CreateRelation always
				// links to PrimaryKey[0].
				tbl.PrimaryKey = new DataColumn[] { tbl.Columns.Add("ID", typeof(string)) };
			}
			#endregion Add Tables With ID PK

			#region Hierarchies
			foreach (string s in pm.GetTables())
			{
				// Derived tables share IDs with their base tables: the child table's own ID column
				// is the foreign key. One entity's rows across the hierarchy therefore carry the
				// same ID.
				String baseTable = pm.GetTypeTable(pm.GetRootTypeForTable(s).BaseType);

				if (baseTable != null)
				{
					DataTable parent = ret.Tables[baseTable];
					DataTable child = ret.Tables[s];

					CreateRelation(ret, parent.TableName, child.TableName, "ID");
				}
			}
			#endregion Hierarchies

			#region Add properties
			foreach (Type type in pm.GetTypes())
			{
				String tableName = pm.GetTypeTable(type);

				if (tableName != null)
				{
					DataTable dt = ret.Tables[tableName];

					// Create type definition field for hierarchy's root
					if (BuilderUtils.IsHierarchyRoot(type))
					{
						// Only root tables get the type-def column. Entity construction fills it,
						// and TypeDefFactory climbs ID relations to reach it.
						dt.Columns.Add(Session.TypeDefField, typeof(string));
					}

					foreach (PropertyInfo pi in type.GetProperties(BuilderUtils.PropertyFilter))
					{
						if (!BuilderUtils.IsAutoProperty(pi)) { continue; }

						// An Entity-typed property becomes a foreign key column in this table. A
						// list property becomes a link table or a foreign key in the related
						// table. Any other property becomes a plain column.
						if (pi.PropertyType.IsSubclassOf(typeof(Entity)))
						{
							CreateParent(pi, dt, pm);
						}
						else
							if (new List<Type>(pi.PropertyType.GetInterfaces()).Contains(typeof(IEntityListBase)))
							{
								CreateList(pi, dt, pm);
							}
							else
							{
								CreateAtom(pi, dt);
							}
					}
				}

			}
			#endregion Add properties

			#region Create constraints
			foreach (DataTable tbl in ret.Tables)
			{
				Type type = pm.GetRootTypeForTable(tbl.TableName);
				if (type != null)
				{
					// Create unique constraint
					UniqueConstraintAttribute[] ucons =
						(UniqueConstraintAttribute[]) type.GetCustomAttributes(typeof(UniqueConstraintAttribute), false);
					foreach (UniqueConstraintAttribute ucon in ucons)
					{
						List<DataColumn> cols = new List<DataColumn>();
						foreach (string s in ucon.Columns)
						{
							// Names are looked up exactly as the attribute gives them, so they
							// must match columns created in the property pass.
							cols.Add(tbl.Columns[s]);
						}

						// Passing false makes a unique constraint rather than a primary key. For
						// example, columns Code and Region produce "UC_Code_Region".
						tbl.Constraints.Add("UC_" + String.Join("_", ucon.Columns), cols.ToArray(), false);
					}

				}
			}
			#endregion Create constraints

			return ret;
		}

		private static void CreateList(PropertyInfo pi, DataTable dt, Polymorpher pm)
		{
			object[] atts = pi.GetCustomAttributes(typeof(LinkTableAttribute), false);
			if (atts.Length > 0)
			{
				// Both sides of an association may name the same link table. The first property
				// processed creates it, and later ones return here.
				if (dt.DataSet.Tables.Contains(((LinkTableAttribute) atts[0]).Name))
				{
					return;
				}
				DataTable tbl = dt.DataSet.Tables.Add(((LinkTableAttribute) atts[0]).Name);
				tbl.PrimaryKey = new DataColumn[] { tbl.Columns.Add("ID", typeof(string)) };

				string parentTableName = dt.TableName;
				string childTableName = BuilderUtils.GetRelatedTableName(pi, pm);

				// For example, parent table Order and related table Product give OrderID and
				// ProductID. A self-association would give two equal names, which the next check
				// rejects.
				string parentColName = ((LinkTableAttribute) atts[0]).ParentColumn ?? parentTableName + "ID";
				string childColName = ((LinkTableAttribute) atts[0]).ChildColumn ?? childTableName + "ID";

				if (childColName == parentColName)
				{
					throw new OdxException("When self-associating table you should use explicit FK names in link table");
				}

				// The link table is the child in both relations, and each call adds its own
				// foreign key column to it.
				CreateRelation(dt.DataSet, parentTableName, tbl.TableName, parentColName);
				CreateRelation(dt.DataSet, childTableName, tbl.TableName, childColName);

				// The unique pair stops the same two records from being linked twice.
				tbl.Constraints.Add("UC_" + parentColName + "_" + childColName, new DataColumn[] { tbl.Columns[parentColName], tbl.Columns[childColName] }, false);
			}
			else
			{
				// Without a link table, the foreign key column lives in the related table and
				// points back to this table's ID.
				CreateRelation(dt.DataSet, dt.TableName, BuilderUtils.GetRelatedTableName(pi, pm), BuilderUtils.GetColumnName(pi));
			}
		}

		private static void CreateParent(PropertyInfo pi, DataTable dt, Polymorpher pm)
		{
			CreateRelation(dt.DataSet, BuilderUtils.GetRelatedTableName(pi, pm), dt.TableName, BuilderUtils.GetColumnName(pi));
		}

		private static void CreateRelation(DataSet ds, string parentTableName, string tableName, string colName)
		{
			// For example, parent Customer, child Order and column CustomerID give
			// "FK_Customer_Order_CustomerID".
			string relationName = "FK_" + parentTableName + "_" + tableName + "_" + colName;

			// Create relation only once
			if (ds.Relations.Contains(relationName))
			{
				return;
			}

			DataTable parent = ds.Tables[parentTableName];
			DataTable child = ds.Tables[tableName];

			DataColumn foreignKeyColumn;
			// An existing column is reused, so the hierarchy pass can make ID itself the foreign
			// key.
			if (child.Columns.Contains(colName))
			{
				foreignKeyColumn = child.Columns[colName];
			}
			else
			{
				foreignKeyColumn = child.Columns.Add(colName, typeof(string));
			}

			// Link columns
			ds.Relations.Add(
					relationName,
					parent.PrimaryKey[0],
					foreignKeyColumn);
		}

		private static void CreateAtom(PropertyInfo pi, DataTable dt)
		{
			Type type = pi.PropertyType;

			// Enums are stored as Int32 and Guids as strings. ProxyBuilder converts values to
			// match on read and write.
			if (type.IsEnum) { type = typeof(Int32); }
			if (type == typeof(Guid)) { type = typeof(string); }

			dt.Columns.Add(BuilderUtils.GetColumnName(pi), type);
		}
	}
}
