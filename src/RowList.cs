/*
 * Holds one DataRow per table name for an entity spread over several tables, in a Hashtable shared
 * with whoever created the list. Refresh only marks rows by setting RowError. The next read
 * through the enumerator, the indexer, Any or All asks each marked row's Session to RefreshRecord
 * it. Count, CopyTo and the indexer setter do not refresh.
 */
using System;
using System.Collections;
using System.Data;

namespace ODX.Core
{
    internal class RowList : ICollection
    {
        readonly Hashtable rows;

        internal RowList(Hashtable rows)
        {
            this.rows = rows;
        }

        public IEnumerator GetEnumerator()
        {
            DoRefresh();
            return rows.Values.GetEnumerator();
        }
        public DataRow this[string tableName]
        {
            get
            {
                DoRefresh();
                return (DataRow)rows[tableName];
            }
            set
            {
                rows[tableName] = value;
            }
        }
        /// <summary>
        /// Returns whichever row the Hashtable enumerates first, after refreshing marked rows; an
        /// empty list throws.
        /// </summary>
        public DataRow Any
        {
            get
            {
                foreach (DataRow row in rows.Values)
                {
                    DoRefresh();
                    return row;
                }
                throw new OdxException(@"Ups!!!");
            }
        }
        public DataRow[] All
        {
            get
            {
                DoRefresh();
                return (DataRow[])new ArrayList(rows.Values).ToArray(typeof(DataRow));
            }
        }
        public void CopyTo(Array array, int index)
        {
            rows.Values.CopyTo(array, index);
        }

        public int Count { get { return rows.Count; } }
        public object SyncRoot { get { return rows.SyncRoot; } }
        public bool IsSynchronized { get { return rows.IsSynchronized; } }

        public void Refresh()
        {
            foreach (DataRow row in rows.Values)
                row.RowError = "refresh";

        }
        /// <summary>
        /// Any non-empty RowError counts as a mark, not only the text set by Refresh.
        /// </summary>
        private void DoRefresh()
        {
            foreach (DataRow row in rows.Values)
            {
                if (row.RowError != null && row.RowError.Length > 0)
                {
                    Session.GetSession(row).RefreshRecord(row["ID"].ToString(), row.Table.TableName);
                }
            }
        }
    }
}
