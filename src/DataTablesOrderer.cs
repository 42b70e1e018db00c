using System.Collections;
using System.Data;

namespace ODX.Core
{
    /// <summary>
    /// Orders tables so each relation's parent table comes before its child table; a relation of
    /// a table to itself does not count, and otherwise the data set's order is kept.
    /// </summary>
    internal static class DataTablesOrderer
    {
        internal static ArrayList Sort(DataSet dataSet)
        {
            ArrayList result = new ArrayList();
            ArrayList visited = new ArrayList();
            foreach (DataTable table in dataSet.Tables)
            {
                Visit(table, visited, result);
            }
            return result;
        }

        /// <summary>
        /// A table is marked before its parents are visited, so a cycle of relations ends
        /// instead of recursing forever.
        /// </summary>
        private static void Visit(DataTable table, ArrayList visited, ArrayList result)
        {
            if (visited.Contains(table))
                return;
            visited.Add(table);
            foreach (DataRelation relation in table.ParentRelations)
            {
                if (relation.ParentTable != table)
                    Visit(relation.ParentTable, visited, result);
            }
            result.Add(table);
        }
    }
}
