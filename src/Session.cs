/*
 * A session holds one in-memory DataSet as a unit of work over an optional IDataProvider. Queries
 * fetch rows from the provider and merge them into the schema, and entities are wrappers over
 * those rows, found through a weak cache keyed by ID. BuildDataSet rebuilds the schema from the
 * registered types, so it belongs after registration; it also hooks table events that forward
 * column and delete notifications to live entities. Merges keep pending local edits on top of
 * incoming rows and then refresh entity references. Save points stack serialized change sets for
 * undo.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace ODX.Core
{
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class Session
    {
        /// <summary>
        /// Key under which the schema stores this session, so GetSession can get from any row back
        /// to its owner.
        /// </summary>
        internal const string SessionKey = "_SESSION";
        internal const string TypeDefField = "TypeDef";

        private DataSet schema = null;
        [NonSerialized]
        private IDataProvider data;
        private Polymorpher pm = null;
        [NonSerialized]
        private WeakEntityStorage entityCache = null;
        private WeakEntityStorage EntityCache
        {
            get 
            {
                if (this.entityCache == null)
                {
                    this.entityCache = new WeakEntityStorage();
                }
                return this.entityCache;
            }
        }

        /// <summary>
        /// Keys of relation and association loads already done, so each key queries the provider at
        /// most once until Refresh clears the table.
        /// </summary>
        private Hashtable loadedRelations = new Hashtable();

        /// <summary>
        /// IDs of the rows being deleted, kept from RowDeleting for RowDeleted, because a new row
        /// comes out of its delete detached, with no version left to read.
        /// </summary>
        private Hashtable deletingIDs = new Hashtable();

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public DataSet Schema
        {
            get
            {
                if (this.schema == null)
                {
                    this.schema = new DataSet();
                    // With constraints off, rows can be merged in any order, such as children
                    // before their parents, without throwing.
                    this.schema.EnforceConstraints = false;
                }
                return this.schema;
            }
        }

        internal Polymorpher Pm
        {
            get
            {
                return this.pm;
            }
        }

        public IDataProvider Data
        {
            get
            {
                return this.data;
            }
            set
            {
                this.data = value;
            }
        }


        public Session() : this(null)
        {
        }

        /// <summary>
        /// A null provider is allowed. Select then works on loaded rows only, while Save,
        /// RefreshRecord and SelectNoClientMix need a provider.
        /// </summary>
        public Session(IDataProvider data) 
        {
            this.data = data;
            this.pm = new Polymorpher();
            this.schema = new DataSet();
            this.Schema.EnforceConstraints = false;
            this.Schema.ExtendedProperties[SessionKey] = this;
        }

        /// <summary>
        /// The event handlers are attached only to the tables of the newly built schema.
        /// ProxyBuilder runs last, against the finished schema.
        /// </summary>
        public void BuildDataSet()
        {
            this.schema = DataSetBuilder.BuildDataSet(this.pm);
            this.Schema.EnforceConstraints = false;
            this.Schema.ExtendedProperties[SessionKey] = this;
            foreach(DataTable dt in this.Schema.Tables)
            {
                dt.ColumnChanged += new DataColumnChangeEventHandler(dt_ColumnChanged);
                dt.ColumnChanging += new DataColumnChangeEventHandler(dt_ColumnChanging);
                dt.RowDeleted += new DataRowChangeEventHandler(dt_RowDeleted);
                dt.RowDeleting += new DataRowChangeEventHandler(dt_RowDeleting);
            }
            ProxyBuilder.BuildProxy(this);
        }

        /// <summary>
        /// The ID is keyed by the DataRow instance so that RowDeleted finds the same entry.
        /// OnDeleting runs while the row is still readable.
        /// </summary>
        void dt_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
            string id = e.Row["ID"].ToString();
            this.deletingIDs[e.Row] = id;
            Entity en = this.FindEntity(id);
            if (en != null)
            {
                en.OnDeleting(e);
            }
        }

        void dt_RowDeleted(object sender, DataRowChangeEventArgs e)
        {
            // The entry is removed once read, so the table holds only deletes that are in
            // progress.
            string id = (string)this.deletingIDs[e.Row];
            this.deletingIDs.Remove(e.Row);
            Entity en = this.FindEntity(id);
            if (en != null)
            {
                en.OnDeleted(e);
            }
        }

        void dt_ColumnChanging(object sender, DataColumnChangeEventArgs e)
        {
            // Rows without a live wrapper in the weak cache raise no entity event.
            Entity en = this.FindEntity(e.Row["ID"].ToString());
            if (en != null)
            {
                en.OnChanging(e);
            }
        }

        void dt_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            Entity en = this.FindEntity(e.Row["ID"].ToString());
            if (en != null)
            {
                en.OnChanged(e);
            }
        }

        internal static string CreateID()
        {
            // A 16-byte GUID encodes to 24 Base64 characters ending in "=="; the first 22
            // characters still carry all 128 bits.
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 22);
        }

        public bool HasChanges()
        {
            return this.Schema.HasChanges();
        }

        private static void SaveWorkToStream(Stream s, DataSet work)
        {
            // DiffGram keeps row states and original values, so restored rows come back as added,
            // modified or deleted.
            work.WriteXml(s, XmlWriteMode.DiffGram);
        }

        private void RestoreWorkFromStream(Stream s)
        {
            // The schema is cloned so that the diffgram reads against identical tables. Merge then
            // lays the restored rows over the current data.
            DataSet proposals = this.Schema.Clone();
            proposals.EnforceConstraints = false;
            proposals.ReadXml(s, XmlReadMode.DiffGram);
            this.Merge(proposals);
            this.FixupReferences();
        }

        /// <summary>
        /// Complete and CompleteStatic send a full copy, and the other modes send only the changed rows. Once the
        /// call returns, every change is accepted and the undo points are dropped, because they
        /// describe state that is no longer pending.
        /// </summary>
        public void Save(SaveMode saveMode)
        {
            DataSet save = null;
            switch (saveMode)
            {
                case SaveMode.Complete:
                case SaveMode.CompleteStatic:
                    save = this.schema.Copy();
                    break;
                case SaveMode.ConcurrentFast:
                case SaveMode.Concurent:
                case SaveMode.Overwrite:
                    // GetChanges returns null when nothing is pending, and in that case the
                    // provider is not called.
                    save = this.Schema.GetChanges();
                    break;
            }
            if (save != null)
            {
                this.data.Save(save, saveMode);
                // The provider may have written to the rows it saved, such as a new RowVersion.
                this.Schema.Merge(save);
            }
            // This runs even when nothing was sent, so every row ends up Unchanged.
            this.Schema.AcceptChanges();
            this.savePoints.Clear();
        }

        public void Save()
        {
            this.Save(SaveMode.ConcurrentFast);
        }


        public void Merge(DataSet ds)
        {
            // Pending changes are set aside and merged back after the incoming rows, so a locally
            // edited value survives a fetch of the same row.
            DataSet changes = this.Schema.GetChanges();
            this.Schema.Merge(ds);
            if (changes != null)
            {
                this.Schema.Merge(changes);
            }
            // DataSet.Merge can copy extended properties from the incoming set, so the session key
            // is set again.
            this.Schema.ExtendedProperties[SessionKey] = this;
            this.FixupReferences();
        }

        /// <summary>
        /// Returns only the rows of T's table that are present in ds, in ds order, wrapped from
        /// their merged copies in the schema.
        /// </summary>
        public T[] Merge<T>(DataSet ds) where T : Entity
        {
            this.Merge(ds);
            string tableName = this.Pm.GetTypeTable(typeof(T));
            return CreateEntityList<T>(tableName, ds);
        }

        public Entity Merge(Entity e)
        {
            // The other entity's rows are merged in, and the result is a new wrapper in this
            // session with the same ID.
            this.Schema.Merge(e.Rows);
            return Entity.CreateWrapper(this, e.GetType(), e.ID);
        }

        public void Merge(Session s)
        {
            this.Merge(s.Schema);
        }


        public void Combine(Session session)
        {
            SmartDataSetMerger.Merge(this.Schema, session.Schema);
            this.Schema.ExtendedProperties[SessionKey] = this;
            this.FixupReferences();
        }

        internal DataRow FindRecord(string tableName, string ID)
        {
            // If the row is not loaded, it is fetched by ID from the provider. The method returns
            // null when the provider has no such row either.
            DataRow res = this.Schema.Tables[tableName].Rows.Find(ID);
            if (res == null)
            {
                this.RefreshRecord(ID, tableName);
                res = this.Schema.Tables[tableName].Rows.Find(ID);
            }
            return res;
        }

        internal void RefreshRecord(string ID, string tableName)
        {
            DataSet update = this.data.GetRecord(tableName, ID);
            this.Merge(update);
        }

        public ICollection<T> All<T>() where T : Entity
        {
            return this.Select<T>(null, null, 0, new object[0]);
        }

        public T SelectOne<T>() where T : Entity
        {
            return this.SelectOne<T>(null, null);
        }

        public T SelectOne<T>(string filter) where T : Entity
        {
            return this.SelectOne<T>(filter, null, null);
        }

        public T SelectOne<T>(string filter, string sort, params object[] values) where T : Entity
        {
            // Asks for count 1 and returns the first wrapper, or null if none matches.
            foreach (T e in this.Select<T>(filter, sort, 1, values))
            {
                return e;
            }
            return null;
        }


        public T[] Select<T>(string filter, string sort, int count, params object[] values) where T : Entity
        {
            string tableName = this.Pm.GetTypeTable(typeof(T));
            if (this.data != null)
            {
                // The provider receives the raw filter and values. The local pass below then also
                // sees matching rows that are only held client-side.
                DataSet update = this.data.Select(tableName, filter, sort, count, values);
                this.Merge(update);
            }
            if (values != null && filter != null)
            {
                // DataTable.Select takes no parameters, so each placeholder n in the filter is
                // replaced by values[n] formatted as a literal.
                filter = FilterParser.Parse(filter, delegate(int n)
                {
                    return DataSetValueFormatter.FormatValue(values[n]);
                });
            }


            List<T> res = new List<T>();
            ICollection rows = this.Schema.Tables[tableName].Select(filter, sort);
            foreach (DataRow row in rows)
            {
                // Rows whose wrapper is not a T are skipped and do not count. With count 2 and
                // three matches where the first wraps another type, the second and third are
                // returned.
                T e = Entity.CreateWrapper(row) as T;
                if (e != null)
                {
                    res.Add(e);
                }
                if (count > 0 && res.Count == count)
                {
                    break;
                }
            }
            return res.ToArray();
        }

        [SuppressMessage("Microsoft.Design", "CS1591, CS1572, CS1573")]
        [Obsolete("This method is now obsolete. It is not complient to the conceptual design. Please, use Session.Select instead.")]
        public T[] SelectNoClientMix<T>(string filter, string sort, int count, params object[] values) where T : Entity
        {
            if (this.data != null)
            {
                string tableName = this.Pm.GetTypeTable(typeof(T));
                DataSet update = this.data.Select(tableName, filter, sort, count, values);
                this.Merge(update);

                // Unlike Select, the result has only the rows the provider returned.
                return CreateEntityList<T>(tableName, update);
            }
            else
            {
                throw new OdxException("Data source should be set to call SelectNoClientMix!!!");
            }
        }

        private T[] CreateEntityList<T>(string tableName, DataSet update) where T : Entity
        {
            List<T> res = new List<T>();
            foreach (DataRow row in update.Tables[tableName].Rows)
            {
                // Each incoming row is looked up by ID in the schema, so the wrapper sits over the
                // merged row and not over the row in the update.
                T e = Entity.CreateWrapper(this.Schema.Tables[tableName].Rows.Find(row["ID"])) as T;
                if (e != null)
                {
                    res.Add(e);
                }
            }

            return res.ToArray();
        }


        private void FixupReferences()
        {
            // Runs after every merge so that cached wrappers pick up rows that have just arrived.
            foreach (Entity le in this.EntityCache.All)
            {
                le.FixupReferences();
            }
        }

        public T Create<T>() where T : Entity
        {
            // SpecifyType picks the concrete type to build, and the null ID makes CreateWrapper
            // create a new one.
            return (T)Entity.CreateWrapper(this, this.Pm.SpecifyType(typeof(T)), null);
        }

        public void RegisterType(Type type)
        {
            this.pm.RegisterType(type);
        }

        public void RegisterAssembly(Assembly a)
        {
            // Registers each type deriving from Entity, abstract ones included.
            foreach (Type t in a.GetTypes())
            {
                if (t.IsSubclassOf(typeof(Entity)))
                {
                    this.RegisterType(t);
                }
            }
        }

        internal static Session GetSession(DataRow row)
        {
            return (Session)row.Table.DataSet.ExtendedProperties[SessionKey];
        }

        internal void PreloadRelation(string parentID, DataRelation dataRelation)
        {
            // The key is parentID.relationName. A parent added locally is only marked as loaded,
            // because the provider holds no children for it.
            string key = parentID+"."+dataRelation.RelationName;
            if (this.loadedRelations.ContainsKey(key))
            {
                return;
            }

            DataRow parent = dataRelation.ParentTable.Rows.Find(parentID);
            if (parent.RowState == DataRowState.Added)
            {
                this.loadedRelations[key] = true;
                return;
            }
            if (this.data != null)
            {
                this.Merge(this.data.GetChildren(dataRelation.RelationName, parentID));
            }
            this.loadedRelations[key] = true;
        }

        internal void PreloadAssociation(string parentID, DataRelation p2l, DataRelation l2ch)
        {
            string parentFK = p2l.ChildColumns[0].ColumnName;
            string childFK = l2ch.ChildColumns[0].ColumnName;
            string parentTable = p2l.ParentTable.TableName;
            string childTable = l2ch.ParentTable.TableName;
            string linkTable = l2ch.ChildTable.TableName;

            // The key joins the parent ID with both tables and both foreign-key columns, so one
            // parent can load several associations separately.
            string key = parentID + parentTable + "." + linkTable + "." + childTable + "." + parentFK + "." + childFK;
            if (this.loadedRelations.ContainsKey(key))
            {
                return;
            }

            DataRow parent = p2l.ParentTable.Rows.Find(parentID);
            if (parent.RowState == DataRowState.Added)
            {
                this.loadedRelations[key] = true;
                return;
            }
            if (this.data != null)
            {
                this.Merge(this.data.GetAssoc(parentID, p2l.RelationName, l2ch.RelationName));
            }
            this.loadedRelations[key] = true;
        }


        /// <summary>
        /// Each entry is a diffgram byte array, and an empty array marks a point taken with no
        /// pending changes.
        /// </summary>
        private Stack savePoints = new Stack();

        public void SavePoint()
        {
            MemoryStream s = new MemoryStream();
            DataSet changes = this.Schema.GetChanges();
            if (changes != null)
            {
                SaveWorkToStream(s, changes);
                this.savePoints.Push(s.ToArray());
            }
            else
            {
                this.savePoints.Push(new byte[0]);
            }
        }

        public void RestorePoint()
        {
            if (this.savePoints.Count > 0)
            {
                // All pending changes are rejected first, and the popped diffgram is then
                // replayed. An empty stack leaves the data untouched.
                this.Schema.RejectChanges();
                byte[] data = (byte[])this.savePoints.Pop();
                if (data.Length != 0)
                {
                    MemoryStream s = new MemoryStream(data);
                    this.RestoreWorkFromStream(s);
                }
            }
        }

        public void DeletePoint()
        {
            // Drops the newest point without restoring it. Stack.Pop throws
            // InvalidOperationException when no point exists.
            this.savePoints.Pop();
        }

        internal void RegisterEntity(Entity e)
        {
            // A later registration with the same ID replaces the earlier one.
            this.EntityCache[e.ID] = e;
        }

        public Entity FindEntity(string ID)
        {
            return this.EntityCache[ID];
        }



        public void SaveToFile(string filename)
        {
            using(FileStream fs = File.Create(filename))
            {
                // Writes the whole schema, not just the changes, as a diffgram that LoadFromFile
                // merges back over the current data.
                SaveWorkToStream(fs, this.Schema);
            }
        }


        public void LoadFromFile(string filename)
        {
            using (FileStream fs = File.OpenRead(filename))
            {
                this.RestoreWorkFromStream(fs);
            }
        }


        public void Refresh()
        {
            // Clearing the preload keys makes the next relation access query the provider again
            // before each entity refreshes.
            this.loadedRelations.Clear();
            foreach (Entity e in this.EntityCache.All)
            {
                e.Refresh();
            }
        }


        public void RegisterTypeRecursive(Type type)
        {
            this.RegisterType(type);
        }
    }
}
