/*
 * Provider that also runs raw SQL into a named table.
 */
using System.Data;

namespace ODX.Core
{
    public interface ISqlDataProvider : IDataProvider
    {
        DataSet SelectSql(string selectSql, string tableName, int count, params object[] parameters);
    }
}
