/*
 * Wraps one logical object stored as rows in one or more DataTables, one row per mapped table of
 * its type, all sharing a string ID. Construction takes one of two paths, chosen by static fields
 * that CreateWrapper and Impersonate set under a lock. With an ID, existing rows are looked up and
 * wrapped. Without one, new rows are added to the session schema and the root table's type-def
 * column is filled. Both paths register the object with the session. Values are read and written
 * through row columns, parent references through data relations, and state flags combine the
 * RowState of all rows.
 */
using System;
using System.Collections;
using System.Data;


namespace ODX.Core
{
	public class Entity
		: ICloneable
	{
		#region fields
		/// <summary>
		/// Rows are keyed by table name. The Hashtable behind them ignores letter case, so GetRow
		/// finds names in any case.
		/// </summary>
		private RowList rows;
		#endregion fields

		#region properties
		private string id;

		// When creating wrapper object it's necessary to pass session and
		// ID through the call stack to provide a way of informing constructor
		// which record(s) should it wrap. As a convenience it's impossible
		// to pass parameters to the constructor of the Entity, so we pass
		// them as Entity class static members
		private static string wrappingID;
		/// <summary>
		/// The constructor reads this pair. They hold values only inside lock(typeof(Entity))
		/// blocks, which reset them in finally.
		/// </summary>
		private static Session wrappingSession;

		/// <summary>
		/// Unique identifier of a table record, or base record for entity
		/// </summary>
		public string ID
		{
			get { return id; }
		}

		public Session Session
		{
			// The session is found from any one of the rows rather than stored.
			get { return Session.GetSession(rows.Any); }
		}

		internal DataRow[] Rows
		{
			get { return rows.All; }
		}
		#endregion properties

		#region constructors
		public Entity()
		{
			// In case of wrapping, creating appropriate object
			if (wrappingID != null)
			{
				Wrap(wrappingID);
				return;
			}

			#region Get record tables
			Hashtable tableRows = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			string[] tables = wrappingSession.Pm.GetTypeTables(GetType());

			if (tables.Length == 0)
			{
				throw new OdxException("Table attribute not set!!!!!!!!");
			}
			#endregion Get record tables

			#region Create records
			// A single ID is shared by every row of the entity, matching the ID-to-ID hierarchy
			// relations.
			id = Session.CreateID();

			// Object has just been created. Time to create table records and base things
			foreach (string tableName in tables)
			{
				DataTable table = wrappingSession.Schema.Tables[tableName];

				// Create data row
				DataRow row = table.NewRow();
				row["ID"] = id;

				tableRows[tableName] = row;
				// Rows are added to their tables at once, so a new entity's rows are in the Added
				// state and IsNew reports true.
				table.Rows.Add(row);
			}

			// fill hashtable
			this.rows = new RowList(tableRows);

			// process typeDef
			Type type = GetType();
			string typeTable = wrappingSession.Pm.GetTypeTable(type);
			// The walk runs from the concrete type up through base types until a type has no
			// table. At each level, a type's own def replaces the carried value. For example, C
			// with "c" over B with none over root A with none writes "c"; if A declared "a", "a"
			// would be written. Only tables with the column and a still-null value are written.
			string def = Polymorpher.GetTypeDef(type);

			while (typeTable != null)
			{
				def = Polymorpher.GetTypeDef(type) ?? def;

				DataRow row = GetRow(typeTable);
				if (def != null && row.Table.Columns.Contains(Session.TypeDefField) && row[Session.TypeDefField] is DBNull)
					row[Session.TypeDefField] = def;

				type = type.BaseType;
				typeTable = wrappingSession.Pm.GetTypeTable(type);
			}

			// register entity in session
			wrappingSession.RegisterEntity(this);
			#endregion Create records
		}

		private void Wrap(string entityID)
		{
			#region Get record tables
			string[] tables = wrappingSession.Pm.GetTypeTables(GetType());

			if (tables.Length == 0)
			{
				throw new OdxException("Table attribute not set!!!!!!!!");
			}
			#endregion Get record tables

			#region Get Wrappable Records
			this.id = entityID;
			Hashtable tableRows = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

			// Get records from DataTable in DataSet
			foreach (string table in tables)
			{
				DataRow row = wrappingSession.FindRecord(table, entityID);
				tableRows[table] = row;
			}

			// fill hashtable
			this.rows = new RowList(tableRows);

			// register entity in session
			wrappingSession.RegisterEntity(this);
			#endregion Get Wrappable Records
		}

		/// <summary>
		/// Create entity wrapper for record in schema. Record must not <b>yet</b> have
		/// an appropriate wrapper in the session
		/// </summary>
		internal static Entity CreateWrapper(Session session, Type type, string ID)
		{

			#region Find record in session
			Entity entity;

			if (ID != null)
			{
				// An existing wrapper is returned, so each ID has one entity per session. A null
				// ID skips the lookup, and the constructor then creates new records.
				entity = session.FindEntity(ID);

				if (entity != null)
				{
					return entity;
				}
			}
			#endregion

			#region Create entity
			// The lock makes the static handoff exclusive for the whole reflective construction of
			// the given type.
			lock (typeof(Entity))
			{
				try
				{
					wrappingID = ID;
					wrappingSession = session;

					entity = (Entity) Activator.CreateInstance(type);
				}
				finally
				{
					// These are cleared in finally, so a later construction is not mistaken for
					// wrapping even after an exception.
					wrappingID = null;
					wrappingSession = null;
				}
			}
			#endregion Create entity

			return entity;
		}

		internal static Entity CreateWrapper(DataRow row)
		{
			// The type is resolved through session.Pm.DefineType only when no wrapper exists yet
			// for this ID.
			string ID = row["ID"].ToString();
			Session session = Session.GetSession(row);

			// Find session
			Entity entity = session.FindEntity(ID);

			if (entity != null)
			{
				return entity;
			}

			// Create wrapper
			Type type = session.Pm.DefineType(row);

			return CreateWrapper(session, type, ID);
		}
		#endregion constructors

		#region services
		internal void FixupReferences()
		{
			// The rows are copied into an ArrayList first because the loop replaces entries in
			// rows. A deleted or detached row is swapped for a row of the same ID found in its
			// table.
			foreach (DataRow row in new ArrayList(rows))
			{
				if (row.RowState == DataRowState.Detached ||
					row.RowState == DataRowState.Deleted)
				{
					DataRow tmp = row.Table.Rows.Find(id);

					if (tmp != null)
					{
						rows[row.Table.TableName] = tmp;
					}
				}
			}
		}

		internal DataRow GetRow(string tableName)
		{
			return rows[tableName];
		}

		#region table interaction
		protected Entity GetParent(string dataRelation)
		{
			return GetParent(Session.Schema.Relations[dataRelation]);
		}

		protected Entity GetParent(DataRelation dataRelation)
		{
			DataRow row = GetRow(dataRelation.ChildTable.TableName);
			// The relation's first child column holds the parent's ID. DBNull there means no
			// parent.
			object id = row[dataRelation.ChildColumns[0].ColumnName];

			if (id is DBNull) { return null; }

			DataRow parentRow = Session.FindRecord(dataRelation.ParentTable.TableName, id.ToString());

			if (parentRow != null)
			{
				return CreateWrapper(parentRow);
			}
			else
			{
				return null;
			}
		}

		protected void SetParent(string dataRelation, Entity e)
		{
			SetParent(Session.Schema.Relations[dataRelation], e);
		}

		protected internal void SetParent(DataRelation dataRelation, Entity e)
		{
			DataRow row = GetRow(dataRelation.ChildTable.TableName);

			if (e == null)
			{
				row[dataRelation.ChildColumns[0].ColumnName] = DBNull.Value;
			}
			else
			{
				// Only e.ID is stored. The parent row itself is looked up again on each GetParent
				// call.
				row[dataRelation.ChildColumns[0].ColumnName] = e.ID;
			}
		}
		#endregion table interaction

		#region cond. properties

		public bool IsNew
		{
			get
			{
				foreach (DataRow row in rows)
				{
					// IsNew needs every row to be Added. IsChanged needs only one row that is not
					// Unchanged, and IsDeleted one row that is deleted or detached.
					if (row.RowState != DataRowState.Added)
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool IsChanged
		{
			get
			{
				foreach (DataRow row in rows)
				{
					if (row.RowState != DataRowState.Unchanged)
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool IsDeleted
		{
			get
			{
				foreach (DataRow row in rows)
				{
					if (row.RowState == DataRowState.Deleted ||
						row.RowState == DataRowState.Detached)
					{
						return true;
					}
				}
				return false;
			}
		}
		#endregion cond. properties

		public void Delete()
		{
			foreach (DataRow row in rows)
			{
				// Calling DataRow.Delete on an Added row detaches it, and IsDeleted counts that
				// state too.
				row.Delete();
			}
		}
		#endregion services

		#region properties
		/// <summary>
		/// A very very internal method, do not use it!!! Better way
		/// to store/retrieve values is using properties
		/// </summary>
		protected internal void SetProperty(string tableName, string propertyName, object value)
		{
			GetRow(tableName)[propertyName] = value;
		}

		protected internal object GetProperty(string tableName, string propertyName, DataRowVersion version)
		{
			return GetRow(tableName)[propertyName, version];
		}

		protected internal object GetProperty(string tableName, string propertyName)
		{
			return GetProperty(tableName, propertyName, DataRowVersion.Default);
		}

		// Used with merge properties
		protected internal void SetProperty(string propertyName, object value)
		{
			// This writes to every row whose table has the column, so a name present in several
			// tables is set in each. If no table has the column, it throws.
			bool isFound = false;


			foreach (DataRow row in rows)
			{
				if (row.Table.Columns.Contains(propertyName))
				{
					isFound = true;
					row[propertyName] = value;
				}
			}

			if (!isFound)
			{
				throw new OdxException("Wrong field name specified!!!");
			}

		}

		protected internal object GetProperty(string propertyName, DataRowVersion version)
		{
			// This returns the value from the first row enumerated that has the column.
			foreach (DataRow row in rows)
			{
				if (row.Table.Columns.Contains(propertyName))
				{
					return row[propertyName, version];
				}
			}

			throw new OdxException("Wrong field name specified!!!");
		}

		protected internal object GetProperty(string propertyName)
		{
			return GetProperty(propertyName, DataRowVersion.Default);
		}

		#endregion properties

		#region Notification methods
		/// <summary>
		/// These hooks have empty bodies. Subclasses override them to react to column and row
		/// events.
		/// </summary>
		protected internal virtual void OnChanged(DataColumnChangeEventArgs e)
		{

		}

		protected internal virtual void OnChanging(DataColumnChangeEventArgs e)
		{

		}

		protected internal virtual void OnDeleted(DataRowChangeEventArgs e)
		{

		}

		protected internal virtual void OnDeleting(DataRowChangeEventArgs e)
		{

		}
		#endregion Notification methods

		public void RejectChanges()
		{
			foreach (DataRow row in rows)
			{
				row.RejectChanges();
			}
		}

		internal void Refresh()
		{
			rows.Refresh();
		}

		#region ICloneable Members
		object ICloneable.Clone()
		{
			return Clone();
		}
		#endregion

		public Entity Clone()
		{
			string newID = Session.CreateID();

			// Clone every record
			foreach (DataRow row in rows)
			{
				DataRow newRow = row.Table.NewRow();
				foreach (DataColumn column in row.Table.Columns)
				{
					// Values that implement ICloneable, such as arrays, are cloned. All others are
					// copied as they are.
					if (row[column] is ICloneable)
					{
						newRow[column] = ((ICloneable) row[column]).Clone();
					}
					else
					{
						newRow[column] = row[column];
					}
				}

				// Every copied row gets the same new ID. The wrapper created afterwards therefore
				// finds all of them, since no entity is registered under that ID yet.
				newRow["ID"] = newID;
				row.Table.Rows.Add(newRow);
			}

			return CreateWrapper(this.Session, GetType(), newID);
		}

		internal void Impersonate(Session session, string newID)
		{
			// As in CreateWrapper, the static wrappingSession is cleared even if Wrap throws.
			lock (typeof(Entity))
			{
				try
				{
					wrappingSession = session;
					// Wrap replaces this instance's ID and rows with the records of newID in the
					// given session, and registers the instance there.
					Wrap(newID);
				}
				finally
				{
					wrappingSession = null;
				}
			}
		}
	}
}
