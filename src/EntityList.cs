/*
 * Gives the child and association lists their shared collection surface. Subclasses supply Load,
 * Add and Remove, and every read member calls Load again. Count, Contains, CopyTo and enumeration
 * therefore each reflect the rows as they stand at that call. The non-generic IEntityList members
 * cast and forward to the typed ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ODX.Core
{
	/// <summary>
	/// What the child and association lists share: every read goes through Load, which fetches
	/// the related rows first, so the list holds no state of its own.
	/// </summary>
	public abstract class EntityList<T> : IEntityList<T>, IEntityList where T : Entity
	{
		private readonly Entity parent;

		internal EntityList(Entity parent)
		{
			this.parent = parent;
		}

		protected Entity Parent
		{
			get { return parent; }
		}

		protected abstract List<T> Load();

		public abstract void Add(T e);

		public abstract bool Remove(T e);

		public void Add(params T[] es)
		{
			foreach (T e in es)
			{
				Add(e);
			}
		}

		public void Clear()
		{
			// Removing items while iterating is fine here because Load hands back a fresh list,
			// not the rows Remove changes.
			foreach (T e in Load())
			{
				Remove(e);
			}
		}

		public bool Contains(T e)
		{
			return Load().Contains(e);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			Load().CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return Load().Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public IEnumerator<T> GetEnumerator()
		{
			return Load().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#region IEntityList Members
		void IEntityList.Add(Entity e)
		{
			// A hard cast, so an entity of another type throws InvalidCastException; the
			// non-generic Contains uses as and simply reports false.
			Add((T) e);
		}

		void IEntityList.Add(params Entity[] es)
		{
			foreach (Entity e in es)
			{
				Add((T) e);
			}
		}

		bool IEntityList.Remove(Entity e)
		{
			return Remove((T) e);
		}

		bool IEntityList.Contains(Entity e)
		{
			return Load().Contains(e as T);
		}

		void ICollection.CopyTo(Array array, int index)
		{
			((ICollection) Load()).CopyTo(array, index);
		}

		object ICollection.SyncRoot
		{
			get { return this; }
		}

		bool ICollection.IsSynchronized
		{
			get { return false; }
		}
		#endregion IEntityList Members
	}
}
