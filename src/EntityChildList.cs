using System.Collections.Generic;
using System.Data;

namespace ODX.Core
{
	/// <summary>
	/// The entities whose foreign key holds the parent's ID; the relation goes from the parent's
	/// table to the child table's foreign key column.
	/// </summary>
	public class EntityChildList<T> : EntityList<T> where T : Entity
	{
		private readonly DataRelation relation;

		public EntityChildList(Entity parent, string relationName)
			: base(parent)
		{
			relation = parent.Session.Schema.Relations[relationName];
		}

		protected override List<T> Load()
		{
			Parent.Session.PreloadRelation(Parent.ID, relation);

			List<T> res = new List<T>();
			foreach (DataRow row in Parent.GetRow(relation.ParentTable.TableName).GetChildRows(relation))
			{
				T e = Entity.CreateWrapper(row) as T;
				if (e != null)
				{
					res.Add(e);
				}
			}
			return res;
		}

		public override void Add(T e)
		{
			e.SetParent(relation, Parent);
		}

		public override bool Remove(T e)
		{
			if (!Contains(e))
			{
				return false;
			}
			e.SetParent(relation, null);
			return true;
		}
	}
}
