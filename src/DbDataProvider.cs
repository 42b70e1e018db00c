/*
 * Reads and writes DataSet tables through any ADO.NET provider factory, using the DataSet passed
 * to the constructor as the template for every result and every column list. Reads build SELECT
 * text and bind values as provider parameters. The placeholder spelling for those parameters is
 * learned once per connection string from a command builder. The rows are then filled into a
 * schema clone by an adapter. Save uses one connection and one transaction and orders the changed
 * tables with DataTablesOrderer. It either applies them with generated adapter commands or writes
 * row by row with ID lookups, concurrency checks and unique-key checks. Any exception rolls back
 * and is rethrown.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
namespace ODX.Core
{
    public class DbDataProvider : MarshalByRefObject, ISqlDataProvider
    {
        /// <summary>
        /// Placeholder format per connection string, shared by all instances and threads, found
        /// once from a command builder's INSERT text.
        /// </summary>
        static ConcurrentDictionary<string, string> cmdParametersPlaceholders = new ConcurrentDictionary<string, string>();

        private readonly DbProviderFactory factory;
        private readonly string connStr;
        /// <summary>
        /// Schema template: every read fills a Clone of it, CreateFldList takes column names from
        /// it, and its unique constraints drive the checks made while saving.
        /// </summary>
        private DataSet ds;
        private NullsPosition nullsPosition;

        public DbDataProvider(DataSet dataSet, DbProviderFactory dataFactory, string connStr)
        {
            this.factory = dataFactory;
            this.connStr = connStr;
            this.ds = dataSet;
            // Constraint checking is switched off on the schema set itself; its tables still
            // supply the keys and unique constraints read elsewhere.
            ds.EnforceConstraints = false;
        }

        /// <summary>
        /// The caller owns the returned open connection and disposes it; each load helper opens its
        /// own, so GetAssoc uses two.
        /// </summary>
        private DbConnection Open()
        {
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connStr;
            conn.Open();
            return conn;
        }
        private DataSet LoadFromTable(string sql, string tableName)
        {
            return LoadFromTable(sql, tableName, null, 0, null);
        }
        /// <summary>
        /// Opens and disposes a connection around the load; a count of 0 loads every row.
        /// </summary>
        private DataSet LoadFromTable(string sql, string tableName, DataSet dataSet, int count, params object[] values)
        {
            using (DbConnection conn = Open())
            {
                return LoadFromTable(conn, null, sql, tableName, count, dataSet, values);
            }
        }
        /// <summary>
        /// Also used by GetUniqueRow, which passes the Save's connection and transaction so the
        /// lookup sees rows already written in that transaction.
        /// </summary>
        private DataSet LoadFromTable(DbConnection c, DbTransaction t, string sql, string tableName, int count, DataSet dataSet, object[] values)
        {
            DbCommand command = c.CreateCommand();
            command.Transaction = t;
            if (values != null && sql != null)
            {
                // FilterParser gets a callback for each parameter index n; it binds values[n]
                // under the placeholder for n and returns that placeholder as the replacement
                // text. With no value list the SQL runs exactly as given.
                sql = FilterParser.Parse(sql, delegate(int n)
                {
                    string s = GetParameterPlaceholder(c, t, tableName, n);
                    DbParameter dbp = command.CreateParameter();
                    dbp.Value = values[n];
                    dbp.ParameterName = s;
                    dbp.Direction = ParameterDirection.Input;
                    command.Parameters.Add(dbp);
                    return s;
                });
            }
            command.CommandText = sql;
            // A passed DataSet lets several loads gather into one result, as GetAssoc does;
            // otherwise a fresh, empty schema clone is filled.
            DataSet result = dataSet ?? ds.Clone();
            DbDataAdapter adapter = factory.CreateDataAdapter();
            // Columns in the result that the schema table lacks are dropped instead of being
            // added.
            adapter.MissingSchemaAction = MissingSchemaAction.Ignore;
            adapter.SelectCommand = command;
            // A positive count caps the rows with Fill(set, start 0, max count, table), e.g. count
            // 1 in GetUniqueRow keeps only the first match; 0 or a negative count loads all rows.
            if (count > 0)
            {
                adapter.Fill(result, 0, count, tableName);
            }
            else
            {
                adapter.Fill(result, tableName);
            }

            // Accepts every row in the result, including rows already in a passed DataSet, so
            // nothing loaded looks like a pending change to a later Save.
            result.AcceptChanges();
            return result;
        }
        /// <summary>
        /// The sql must end right before the compared value, such as "... WHERE ID = ", because the
        /// placeholder is appended to it; a null id is sent as an empty string instead of DBNull.
        /// </summary>
        private DataSet LoadByID(string sql, string tableName, DataSet dataSet, string id)
        {
            using (DbConnection conn = Open())
            {
                DbCommand command = conn.CreateCommand();
                string placeHolder = GetParameterPlaceholder(conn, null, tableName, 0);
                DbParameter param = command.CreateParameter();
                param.Direction = ParameterDirection.Input;
                param.Value = id ?? string.Empty;
                param.ParameterName = placeHolder;
                command.Parameters.Add(param);
                command.CommandText = sql + placeHolder;
                DataSet result = dataSet ?? ds.Clone();
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.MissingSchemaAction = MissingSchemaAction.Ignore;
                adapter.SelectCommand = command;
                adapter.Fill(result, tableName);
                result.AcceptChanges();
                return result;
            }
        }
        /// <summary>
        /// Filter and sort are inserted as SQL text, and only values go through parameters; a null
        /// filter or sort leaves out that clause. For example, ("Items", null, "Name", 10) runs
        /// SELECT * FROM Items ORDER BY Name and keeps the first 10 rows.
        /// </summary>
        public DataSet Select(string tableName, string filter, string sort, int count, params object[] values)
        {
            string sql = "SELECT * FROM " + tableName;
            if (filter != null)
                sql += " WHERE " + filter;
            if (sort != null)
                sql += " ORDER BY " + sort;
            return LoadFromTable(sql, tableName, null, count, values);
        }
        /// <summary>
        /// Loads the row whose ID column equals ID into a fresh schema clone; the result table is
        /// empty when there is no match.
        /// </summary>
        public DataSet GetRecord(string tableName, string ID)
        {
            string sql = "SELECT * FROM " + tableName + " WHERE ID = ";
            return LoadByID(
                sql,
                tableName, null, ID);
        }
        /// <summary>
        /// The relation is looked up by name in the schema set, and only its first child column is
        /// compared with parentID.
        /// </summary>
        public DataSet GetChildren(string dataRelationName, string parentID)
        {
            string childTableName = ds.Relations[dataRelationName].ChildTable.TableName;
            string childColumnName = ds.Relations[dataRelationName].ChildColumns[0].ColumnName;
            string sql =
                string.Format("SELECT child.* " +
                "FROM {0} child " +
                "WHERE child.{1} = ",
                childTableName, childColumnName);
            return LoadByID(sql, childTableName, null, parentID);
        }
        /// <summary>
        /// Resolves a many-to-many link: p2l runs from the parent to the link table, and l2ch has
        /// the link table as its child and the target table as its parent. The first query loads
        /// target rows joined through the link rows whose parent column equals parentID. The second
        /// loads those link rows into the same DataSet.
        /// </summary>
        public DataSet GetAssoc(string parentID, string p2l_Name, string l2ch_Name)
        {
            DataRelation p2l = ds.Relations[p2l_Name];
            DataRelation l2ch = ds.Relations[l2ch_Name];
            string linkTableName = l2ch.ChildTable.TableName;
            string childTableName = l2ch.ParentTable.TableName;
            string pIDFldName = p2l.ChildColumns[0].ColumnName;
            string chIDFldName = l2ch.ChildColumns[0].ColumnName;
            string sql =
                string.Format("SELECT child.* " +
                "FROM {0} child JOIN {1} link " +
                "ON child.ID = link.{2} " +
                "WHERE link.{3} = ", childTableName, linkTableName, chIDFldName, pIDFldName);
            DataSet result = LoadByID(sql, childTableName, null, parentID);

            sql =
                string.Format("SELECT link.* " +
                "FROM {0} link " +
                "WHERE link.{1} = ", linkTableName, pIDFldName);
            return LoadByID(sql, linkTableName, result, parentID);
        }
        /// <summary>
        /// Runs caller-written SQL into a schema clone under tableName, binding parameters the same
        /// way Select does.
        /// </summary>
        public DataSet SelectSql(string selectSql, string tableName, int count, params object[] parameters)
        {
            return LoadFromTable(selectSql, tableName, null, count, parameters);
        }

        /// <summary>
        /// Names come from the schema set's table in its column order, e.g. "ID, Name, Price".
        /// InsertRow binds values in the saved row's column order, so both tables must list their
        /// columns alike.
        /// </summary>
        private string CreateFldList(string tableName)
        {
            List<string> l = new List<string>();
            foreach (DataColumn col in ds.Tables[tableName].Columns)
            {
                l.Add(col.ColumnName);
            }
            return string.Join(", ", l.ToArray());
        }
        /// <summary>
        /// The Original version is read first, so a Modified row whose ID changed, and a Deleted
        /// row whose Current version can't be read, both still address the stored row.
        /// </summary>
        private static string GetID(DataRow row)
        {
            if (row.HasVersion(DataRowVersion.Original))
                return row["ID", DataRowVersion.Original].ToString();
            return row["ID", DataRowVersion.Current].ToString();
        }
        /// <summary>
        /// Looks up the stored row by ID, checks concurrency unless overwriting, and deals with
        /// unique-key clashes. It then deletes, inserts or updates, all within the Save's
        /// transaction.
        /// </summary>
        private void SaveRow(DataRow row, DbTransaction t, DbConnection c, bool overwriteConcurrentChanges)
        {
            string id = GetID(row);
            DataRow dbRow = TestRow(row, t, c);
            if (!overwriteConcurrentChanges)
            {
                bool conflict = false;
                // XOR flags the two existence mismatches: an Added row that is already stored, or
                // a non-Added row that is no longer stored. Past this test, a found dbRow means
                // the row is not Added, so it has Original values to compare.
                if (row.RowState == DataRowState.Added ^ dbRow == null)
                    conflict = true;
                else if (dbRow != null)
                    conflict = GetConflict(dbRow, row);
                if (conflict)
                    throw new DBConcurrencyException("Concurrent access violation", null, new DataRow[] { row });
            }
            if (row.RowState != DataRowState.Deleted)
            {
                // Only the schema table's non-primary unique constraints are checked; the primary
                // key is already handled by the ID lookup.
                foreach (Constraint cc in ds.Tables[row.Table.TableName].Constraints)
                {
                    UniqueConstraint uc = cc as UniqueConstraint;
                    if (uc != null && !uc.IsPrimaryKey)
                    {
                        DataRow conflictRow = GetUniqueRow(c, t, uc, row);
                        if (conflictRow != null)
                        {
                            // In overwrite modes, the other stored row holding the same unique
                            // values is deleted before this row is written.
                            if (overwriteConcurrentChanges)
                                DeleteRow(conflictRow["ID"].ToString(), conflictRow.Table.TableName, t, c);
                            else
                                throw new DBConcurrencyException("Unique constraint violation", null, new DataRow[] { row });
                        }   
                    }
                }
            }
            
            // A missing stored row is inserted even if the local row is Modified, which re-creates
            // rows removed by others in overwrite modes; a Deleted one has nothing to insert.
            if (row.RowState == DataRowState.Deleted)
                DeleteRow(id, row.Table.TableName, t, c);
            else if (dbRow == null)
                InsertRow(row, t, c);
            else
                UpdateRow(row, t, c);
        }

        /// <summary>
        /// Returns at most one stored row whose values equal row's on the constraint columns, read
        /// through the Save's transaction; SmartDataSetMerger builds the filter and its values.
        /// </summary>
        private DataRow GetUniqueRow(DbConnection c, DbTransaction t, UniqueConstraint uct, DataRow row)
        {
            string tableName = row.Table.TableName;
            object[] values;
            string filter = SmartDataSetMerger.GetFilter(uct, ds.Tables[tableName], row, out values);
            string sql = string.Format("SELECT {0} FROM {1} WHERE {2}", CreateFldList(tableName), tableName, filter);
            DataSet result = LoadFromTable(c, t, sql, tableName, 1, null, values);
            if (result.Tables[tableName].Rows.Count > 0)
                return result.Tables[tableName].Rows[0];
            return null;
        }

        /// <summary>
        /// Without a RowVersion column every column's original value is compared; with one, only
        /// the version is compared and a new version is assigned to the row being saved, unless it
        /// is deleted.
        /// </summary>
        private static bool GetConflict(DataRow dbRow, DataRow row)
        {
            if (!dbRow.Table.Columns.Contains("RowVersion"))
            {
                foreach (DataColumn col in row.Table.Columns)
                {
                    // dbRow was filled and accepted, so its Original values are the stored ones.
                    // Any column that differs from what was loaded, e.g. Price 10 stored against
                    // 12 loaded, is a conflict.
                    if (!dbRow[col.ColumnName, DataRowVersion.Original].Equals(row[col.ColumnName, DataRowVersion.Original]))
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (!dbRow["RowVersion", DataRowVersion.Original].Equals(row["RowVersion", DataRowVersion.Original]))
                {
                    return true;
                }
                if (row.RowState != DataRowState.Deleted)
                    row["RowVersion"] = Session.CreateID();
            }
            return false;
        }
        private void DeleteRow(string id, string tableName, DbTransaction t, DbConnection c)
        {
            DbCommand command = c.CreateCommand();
            command.Transaction = t;
            string placeHolder = GetParameterPlaceholder(c, t, tableName, 0);
            DbParameter param = command.CreateParameter();
            param.Direction = ParameterDirection.Input;
            param.Value = id;
            param.ParameterName = placeHolder;
            command.Parameters.Add(param);
            command.CommandText = string.Format("DELETE FROM {0} WHERE ID = {1}", tableName, placeHolder);
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Every column except the first primary-key column is set, with placeholders numbered in
        /// column order, and the ID is bound last with the next index. For columns ID, Name and
        /// Price it runs UPDATE T SET Name = p0, Price = p1 WHERE ID = p2, in the learned
        /// placeholder form. The table must have a primary key.
        /// </summary>
        private void UpdateRow(DataRow row, DbTransaction t, DbConnection c)
        {
            string tableName = row.Table.TableName;
            DbCommand command = c.CreateCommand();
            command.Transaction = t;
            List<string> fldList = new List<string>();
            foreach (DataColumn col in row.Table.Columns)
            {
                if (col != col.Table.PrimaryKey[0])
                {
                    string placeHolder = GetParameterPlaceholder(t.Connection, t, tableName, fldList.Count);
                    fldList.Add(col.ColumnName + " = " + placeHolder);
                    DbParameter param = command.CreateParameter();
                    param.Direction = ParameterDirection.Input;
                    param.Value = row[col];
                    param.ParameterName = placeHolder;
                    command.Parameters.Add(param);
                }
            }
            string idPlaceHolder = GetParameterPlaceholder(t.Connection, t, tableName, fldList.Count);
            DbParameter idParam = command.CreateParameter();
            idParam.Direction = ParameterDirection.Input;
            // The Original ID is used, so a row whose key changed still updates the stored row.
            idParam.Value = GetID(row);
            idParam.ParameterName = idPlaceHolder;
            command.Parameters.Add(idParam);
            command.CommandText = string.Format("UPDATE {0} SET {1} WHERE ID = {2}",
                tableName,
                string.Join(", ", fldList.ToArray()),
                idPlaceHolder);
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Binds each column of the saved row with indexes 0 to n-1 and takes the column names from
        /// the schema set's table.
        /// </summary>
        private void InsertRow(DataRow row, DbTransaction t, DbConnection c)
        {
            string tableName = row.Table.TableName;

            DbCommand command = c.CreateCommand();
            command.Transaction = t;
            List<string> paramList = new List<string>();


            foreach (DataColumn col in row.Table.Columns)
            {
                string placeHolder = GetParameterPlaceholder(c, t, tableName, paramList.Count);
                DbParameter param = command.CreateParameter();
                param.Direction = ParameterDirection.Input;
                param.Value = row[col];
                param.ParameterName = placeHolder;
                paramList.Add(placeHolder);
                command.Parameters.Add(param);
            }
            command.CommandText = string.Format(
                "INSERT INTO {0}({1}) VALUES({2})",
                tableName,
                CreateFldList(tableName),
                string.Join(", ", paramList.ToArray()));
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Reads the stored copy of row by its ID inside the transaction, so rows written earlier
        /// in the same Save are seen; returns null when the row is absent. Rows filled this way are
        /// Unchanged, which gives GetConflict their Original values.
        /// </summary>
        private DataRow TestRow(DataRow row, DbTransaction t, DbConnection c)
        {
            string tableName = row.Table.TableName;
            string id = GetID(row);
            DbCommand command = c.CreateCommand();
            command.Transaction = t;

            string placeHolder = GetParameterPlaceholder(c, t, tableName, 0);
            DbParameter param = command.CreateParameter();
            param.Direction = ParameterDirection.Input;
            param.Value = id;
            param.ParameterName = placeHolder;
            command.Parameters.Add(param);
            command.CommandText = string.Format(
                "SELECT {0} from {1} where ID = {2}"
                , CreateFldList(tableName), row.Table.TableName, placeHolder);
            DbDataAdapter adapter = factory.CreateDataAdapter();

            adapter.SelectCommand = command;
            DataSet testDataSet = ds.Clone();
            adapter.Fill(testDataSet, tableName);
            if (testDataSet.Tables[tableName].Rows.Count == 0)
                return null;
            return testDataSet.Tables[tableName].Rows[0];
        }

        /// <summary>
        /// Used by CompleteStatic saves: the command builder attached to the adapter supplies
        /// INSERT, UPDATE and DELETE commands when Update runs. Connection strings containing
        /// "postgresql" after their first character go to CreateAdapterNoSchema instead.
        /// </summary>
        private DbDataAdapter CreateAdapter(string tableName, DbTransaction t)
        {
            string connStr = t.Connection.ConnectionString;
            if (connStr.ToLower().IndexOf("postgresql") > 0)
                return CreateAdapterNoSchema(tableName, t);

            DbDataAdapter adapter = factory.CreateDataAdapter();
            DbCommand command = t.Connection.CreateCommand();
            command.CommandText = "SELECT * FROM " + tableName;
            command.Transaction = t;
            adapter.SelectCommand = command;

            DbCommandBuilder builder = factory.CreateCommandBuilder();
            builder.DataAdapter = adapter;
            return adapter;
        }
        /// <summary>
        /// Cuts out the qualifier written before the separator, from the last space before it
        /// through the separator's end. For example, "INSERT INTO sch&lt;sep&gt;Items (...)"
        /// becomes "INSERT INTO Items (...)". Only the first occurrence is cut, and text without
        /// the separator is returned with its transaction untouched.
        /// </summary>
        private static DbCommand CorrectCommand(DbCommand cmd, string schemaSeparator, DbTransaction t)
        {
            string sql = cmd.CommandText;
            int i = sql.IndexOf(schemaSeparator);
            if (i < 0)
                return cmd;
            int j = i + schemaSeparator.Length;
            int blankPos = sql.Substring(0, i).LastIndexOf(' ');
            cmd.CommandText = sql.Substring(0, blankPos + 1) + sql.Substring(j);
            cmd.Transaction = t;
            return cmd;
        }

        private DbDataAdapter CreateAdapterNoSchema(string tableName, DbTransaction t)
        {
            DbDataAdapter adapter = factory.CreateDataAdapter();

            DbCommand command = t.Connection.CreateCommand();
            command.CommandText = "SELECT * FROM " + tableName;
            command.Transaction = t;

            adapter.SelectCommand = command;
            DbCommandBuilder builder = factory.CreateCommandBuilder();
            builder.DataAdapter = adapter;
            // A new GUID as separator makes the boundary between schema and table a string not
            // otherwise expected in the SQL, so CorrectCommand can locate it.
            builder.SchemaSeparator = Guid.NewGuid().ToString();
            builder.CatalogLocation = CatalogLocation.Start;
            // The corrected commands go into a separate adapter with no builder attached, so
            // Update uses them exactly as set.
            DbDataAdapter resultAdapter = factory.CreateDataAdapter();
            resultAdapter.InsertCommand = CorrectCommand(builder.GetInsertCommand(), builder.SchemaSeparator, t);
            resultAdapter.UpdateCommand = CorrectCommand(builder.GetUpdateCommand(), builder.SchemaSeparator, t);
            resultAdapter.DeleteCommand = CorrectCommand(builder.GetDeleteCommand(), builder.SchemaSeparator, t);
            resultAdapter.SelectCommand = command;
            return resultAdapter;
        }


        /// <summary>
        /// CompleteStatic gives each table, in sorted order, to an adapter with generated commands;
        /// the other modes write row by row. Complete and Overwrite skip concurrency checks, delete
        /// unique-key clashes, and also write Unchanged rows.
        /// </summary>
        public void Save(DataSet changes, SaveMode saveMode)
        {
            using (DbConnection conn = Open())
            {
                DbTransaction trans = null;
                try
                {
                    trans = conn.BeginTransaction();

                    ArrayList tables = DataTablesOrderer.Sort(changes);
                    if (saveMode == SaveMode.CompleteStatic)
                    {
                        foreach (DataTable table in tables)
                        {
                            CreateAdapter(table.TableName, trans).Update(table);
                        }
                    }
                    else
                    {
                        bool overwriteConcurrentChanges = (saveMode == SaveMode.Complete || saveMode == SaveMode.Overwrite);
                        // Deletes run first, child tables before their parents, so stored children
                        // are gone before their parent and a new row can reuse a key freed by a
                        // delete; then per table inserts, then updates.
                        for (int i = tables.Count - 1; i >= 0; i--)
                        {
                            foreach (DataRow row in ((DataTable)tables[i]).Select(null, null, DataViewRowState.Deleted))
                            {
                                SaveRow(row, trans, conn, overwriteConcurrentChanges);
                            }
                        }
                        foreach (DataTable table in tables)
                        {
                            foreach (DataRow row in table.Select(null, null, DataViewRowState.Added))
                            {
                                SaveRow(row, trans, conn, overwriteConcurrentChanges);
                            }
                            // In overwrite modes Unchanged rows are written as well, so the stored
                            // rows are brought in line with the passed table.
                            foreach (DataRow row in table.Select(null, null, overwriteConcurrentChanges ? DataViewRowState.ModifiedCurrent | DataViewRowState.Unchanged : DataViewRowState.ModifiedCurrent))
                            {
                                SaveRow(row, trans, conn, overwriteConcurrentChanges);
                            }

                        }
                    }
                    // Commits only after every table has been written; any failure rolls back all
                    // of them.
                    trans.Commit();
                }
                catch (Exception)
                {
                    if (trans != null)
                        trans.Rollback();
                    throw;
                }
            }
        }

        public NullsPosition NullsPosition
        {
            get { return nullsPosition; }
            set { nullsPosition = value; }
        }

        /// <summary>
        /// Empties every table of the schema set inside one transaction, so a failure on any table
        /// leaves all of them as they were.
        /// </summary>
        public void ClearDatabase()
        {
            using (DbConnection conn = Open())
            {
                DbTransaction trans = null;
                try
                {
                    trans = conn.BeginTransaction();

                    // Child tables are emptied before their parents, so a foreign key holds.
                    ArrayList tables = DataTablesOrderer.Sort(ds);
                    tables.Reverse();
                    foreach (DataTable table in tables)
                    {
                        DbCommand command = conn.CreateCommand();
                        command.CommandText = "DELETE FROM " + table.TableName;
                        command.Transaction = trans;
                        command.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
                catch (Exception)
                {
                    if (trans != null)
                        trans.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the placeholder for parameter index n. Its form is learned once per connection
        /// string: a command builder generates an INSERT for tableName, and the first entry of the
        /// last parenthesized list, the VALUES list, is kept.
        /// </summary>
        private string GetParameterPlaceholder(DbConnection c, DbTransaction t, string tableName, int n)
        {

            if(!cmdParametersPlaceholders.TryGetValue(c.ConnectionString, out string result))
            {
                DbCommandBuilder builder = factory.CreateCommandBuilder();
                DbDataAdapter adapter = factory.CreateDataAdapter();
                DbCommand command = c.CreateCommand();
                command.Transaction = t;
                command.CommandText = "SELECT * FROM " + tableName;
                adapter.SelectCommand = command;
                builder.DataAdapter = adapter;
                DbCommand insertCommand = builder.GetInsertCommand();
                string insertCommandText = insertCommand.CommandText;
                int startPos = insertCommandText.LastIndexOf("(");
                int endPos = insertCommandText.LastIndexOf(")");
                result = insertCommandText.Substring(startPos + 1, endPos - startPos - 1).Split(new char[] { ',' })[0].Trim();
                // The cache is static and keyed by the full connection string, so every instance
                // and thread reuses the form learned from whichever table was asked first.
                cmdParametersPlaceholders[c.ConnectionString] = result;
            }
            // A 0, then a 1, after the first character is taken as the index digit: a cached "@p1"
            // gives "@p3" for n = 3, while "?" is returned as is for every n.
            if (result.IndexOf('0') > 0)
                return result.Replace("0", n.ToString());
            if (result.IndexOf('1') > 0)
                return result.Replace("1", n.ToString());
            return result;
        }
    }

    /// <summary>
    /// Forwards each member to Provider, reading the property on every call, so a subclass chooses
    /// which DbDataProvider serves each request.
    /// </summary>
    public abstract class SqlDataService : MarshalByRefObject, ISqlDataProvider
    {
        protected abstract DbDataProvider Provider { get;  }

        public DataSet SelectSql(string selectSql, string tableName, int count, params object[] parameters) { return Provider.SelectSql(selectSql, tableName, count, parameters); }
        public DataSet Select(string tableName, string filter, string sort, int count, params object[] values) { return Provider.Select(tableName, filter, sort, count, values); }
        public DataSet GetRecord(string tableName, string ID) { return Provider.GetRecord(tableName, ID); }
        public DataSet GetChildren(string dataRelationName, string parentID) { return Provider.GetChildren(dataRelationName, parentID); }
        public DataSet GetAssoc(string parentID, string p2l_Name, string l2ch_Name) { return Provider.GetAssoc(parentID, p2l_Name, l2ch_Name); }
        public void Save(DataSet changes, SaveMode saveMode) { Provider.Save(changes, saveMode); }
        public NullsPosition NullsPosition { get { return Provider.NullsPosition; } set { Provider.NullsPosition = value; } }
    }
}
