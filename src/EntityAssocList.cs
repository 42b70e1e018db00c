using System.Collections.Generic;
using System.Data;

namespace ODX.Core
{
	/// <summary>
	/// The entities linked to the parent through a link table: p2l goes from the parent's table
	/// to the link table's parent column, l2ch from the child table to its child column.
	/// </summary>
	public class EntityAssocList<T> : EntityList<T> where T : Entity
	{
		private readonly DataRelation p2l;
		private readonly DataRelation l2ch;

		public EntityAssocList(Entity parent, string p2lRelationName, string l2chRelationName)
			: base(parent)
		{
			p2l = parent.Session.Schema.Relations[p2lRelationName];
			l2ch = parent.Session.Schema.Relations[l2chRelationName];
		}

		private DataRow[] LoadLinks()
		{
			Parent.Session.PreloadAssociation(Parent.ID, p2l, l2ch);
			return Parent.GetRow(p2l.ParentTable.TableName).GetChildRows(p2l);
		}

		protected override List<T> Load()
		{
			List<T> res = new List<T>();
			foreach (DataRow link in LoadLinks())
			{
				// The session fetches a child record that is not loaded yet.
				DataRow row = Parent.Session.FindRecord(l2ch.ParentTable.TableName, link[l2ch.ChildColumns[0]].ToString());
				T e = row == null ? null : Entity.CreateWrapper(row) as T;
				if (e != null)
				{
					res.Add(e);
				}
			}
			return res;
		}

		private DataRow FindLink(T e)
		{
			foreach (DataRow link in LoadLinks())
			{
				if (link[l2ch.ChildColumns[0]].ToString() == e.ID)
				{
					return link;
				}
			}
			return null;
		}

		public override void Add(T e)
		{
			if (FindLink(e) != null)
			{
				return;
			}
			DataTable links = p2l.ChildTable;
			DataRow link = links.NewRow();
			link["ID"] = Session.CreateID();
			link[p2l.ChildColumns[0]] = Parent.ID;
			link[l2ch.ChildColumns[0]] = e.ID;
			links.Rows.Add(link);
		}

		public override bool Remove(T e)
		{
			DataRow link = FindLink(e);
			if (link == null)
			{
				return false;
			}
			link.Delete();
			return true;
		}
	}
}
