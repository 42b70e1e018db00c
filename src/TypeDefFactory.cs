using System;
using System.Data;

namespace ODX.Core
{
	internal class TypeDefFactory : IEntityFactory
	{
		private string typeDef;

		public TypeDefFactory(string typeDef)
		{
			this.typeDef = typeDef;
		}

		public Type DefineType(DataRow row)
		{
			Session session = Session.GetSession(row);

			DataRow typeDefRow = FindTypeDefRow(row);
			// Returns the first registered type for this key that is the table's root type or
			// derives from it; if none matches, the key differs or no TypeDef column is found, the
			// result is null.
			if (typeDefRow != null && typeDefRow[Session.TypeDefField].ToString() == typeDef)
			{
				Type[] types = session.Pm.GetTypesForTypeDef(typeDef);

				Type baseType = session.Pm.GetRootTypeForTable(row.Table.TableName);
				foreach (Type type in types)
				{
					if (type == baseType || type.IsSubclassOf(baseType))
					{
						return type;
					}
				}
			}
			return null;
		}

		private static DataRow FindTypeDefRow(DataRow row)
		{
			Session session = Session.GetSession(row);

			// Follows the relations that link a table's ID to its parent table's ID, moving up
			// until it reaches a table with a TypeDef column or no further parent is found.
			while (!row.Table.Columns.Contains(Session.TypeDefField))
			{
				bool found = false;
				foreach (DataRelation relation in row.Table.DataSet.Relations)
				{
					if (String.Compare(relation.ChildColumns[0].Table.TableName, row.Table.TableName, true) == 0 &&
						String.Compare(relation.ChildColumns[0].ColumnName, "ID", true) == 0)
					{
						row = session.FindRecord(relation.ParentColumns[0].Table.TableName, row["ID"].ToString());
						found = true;
						break;
					}
				}

				if (!found) { break; }
			}

			if (row.Table.Columns.Contains(Session.TypeDefField))
			{
				return row;
			}
			else
			{
				return null;
			}
		}
	}
}
