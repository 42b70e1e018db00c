using System;
using System.Collections.Generic;
using System.Data;

namespace ODX.Core
{
    /// <summary>
    /// Merges by identity: a source row updates the target row with its ID, or else the target
    /// row that holds its values for one of the table's unique constraints.
    /// </summary>
    internal static class SmartDataSetMerger
    {
        /// <summary>
        /// Builds a filter with '?' markers, valid as SQL and, once FilterParser has put literals
        /// in, for DataTable.Select. It matches the rows with another ID whose constraint columns
        /// hold the row's values; a DBNull value is matched with IS NULL.
        /// </summary>
        internal static string GetFilter(UniqueConstraint constraint, DataTable table, DataRow row, out object[] values)
        {
            DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
            string idName = table.PrimaryKey[0].ColumnName;
            List<object> list = new List<object>();
            List<string> parts = new List<string>();
            parts.Add(idName + " <> ?");
            list.Add(row[idName, version]);
            foreach (DataColumn col in constraint.Columns)
            {
                object value = row[col.ColumnName, version];
                if (value is DBNull)
                {
                    parts.Add(col.ColumnName + " IS NULL");
                }
                else
                {
                    parts.Add(col.ColumnName + " = ?");
                    list.Add(value);
                }
            }
            values = list.ToArray();
            return string.Join(" AND ", parts.ToArray());
        }

        internal static void Merge(DataSet target, DataSet source)
        {
            foreach (DataTable sourceTable in source.Tables)
            {
                DataTable targetTable = target.Tables[sourceTable.TableName];
                foreach (DataRow row in sourceTable.Rows)
                {
                    DataRow match = FindMatch(targetTable, row);
                    if (match == null)
                    {
                        targetTable.ImportRow(row);
                    }
                    else if (row.RowState == DataRowState.Deleted)
                    {
                        match.Delete();
                    }
                    else
                    {
                        foreach (DataColumn col in sourceTable.Columns)
                        {
                            if (col.ColumnName != "ID")
                                match[col.ColumnName] = row[col];
                        }
                    }
                }
            }
        }

        private static DataRow FindMatch(DataTable table, DataRow row)
        {
            DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
            DataRow match = table.Rows.Find(row["ID", version]);
            if (match != null)
                return match;
            foreach (Constraint c in table.Constraints)
            {
                UniqueConstraint uc = c as UniqueConstraint;
                if (uc == null || uc.IsPrimaryKey)
                    continue;
                object[] values;
                string filter = FilterParser.Parse(GetFilter(uc, table, row, out values), delegate(int n)
                {
                    return DataSetValueFormatter.FormatValue(values[n]);
                });
                DataRow[] found = table.Select(filter);
                if (found.Length > 0)
                    return found[0];
            }
            return null;
        }
    }
}
