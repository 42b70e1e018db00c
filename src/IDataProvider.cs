/*
 * Backing-store contract: reads return DataSets that Session merges into its schema, by table
 * query, single ID, parent relation or parent-link-child association. Save receives a changed or
 * full DataSet together with its SaveMode.
 */
using System.Data;

namespace ODX.Core
{
    public interface IDataProvider
    {
        /// <summary>
        /// Select
        /// </summary>
        /// <param name="tableName">tableName</param>
        /// <param name="filter">filter</param>
        /// <param name="sort">sort</param>
        /// <param name="count">count</param>
        /// <param name="values">values</param>
        /// <returns>DataSet</returns>
        DataSet Select(string tableName, string filter, string sort, int count, params object[] values);
        DataSet GetRecord(string tableName, string ID);
        DataSet GetChildren(string dataRelationName, string parentID);
        DataSet GetAssoc(string parentID, string p2l_Name, string l2ch_Name);
        void Save(DataSet changes, SaveMode saveMode);
        NullsPosition NullsPosition
        {
            get;
        }
    }
}
