/*
 * Declares the attributes that entity classes and their properties carry to describe storage:
 * table, column, related-table and link-table names, unique column sets, type-definition keys with
 * their factories, and marker attributes. They only hold the values given to them. DataSetBuilder
 * and ProxyBuilder read some of them, such as unique constraints and link tables, through
 * reflection.
 */
using System;

namespace ODX.Core
{
	/// <summary>
	/// AllowMultiple lets a class declare several unique column sets. DataSetBuilder adds one
	/// constraint per attribute found on a table's root type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public class UniqueConstraintAttribute : Attribute
	{
		private readonly string[] columns;

		public UniqueConstraintAttribute(params string[] columns)
		{
			this.columns = columns;
		}

		public string[] Columns
		{
			get { return columns; }
		}
	}

	public class TableAttribute : Attribute
	{
		private string name;

		public TableAttribute() { }

		public TableAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}
	}

	public class TypeDefAttribute : Attribute
	{
		IEntityFactory factory;
		string typeDefKey;

		/// <summary>
		/// The given type is instantiated once, when the attribute is constructed. It therefore
		/// needs a parameterless constructor and must implement IEntityFactory, or the cast throws.
		/// Key stays null on this path.
		/// </summary>
		public TypeDefAttribute(Type factory)
		{
			this.factory = (IEntityFactory) Activator.CreateInstance(factory);
		}

		/// <summary>
		/// The key-based form builds a TypeDefFactory. That factory resolves a row to a registered
		/// type only when the row's type-def field equals this key.
		/// </summary>
		public TypeDefAttribute(string typeDefKey)
		{
			this.typeDefKey = typeDefKey;
			this.factory = new TypeDefFactory(typeDefKey);
		}

		public IEntityFactory Factory
		{
			get { return factory; }
		}

		public string Key
		{
			get { return typeDefKey; }
		}
	}

	public class ColumnAttribute : Attribute
	{
		private string name;

		public ColumnAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}
	}

	public class RelatedTableAttribute : Attribute
	{
		private string name;

		public RelatedTableAttribute() { }

		public RelatedTableAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}
	}

	/// <summary>
	/// When ParentColumn or ChildColumn is null, the builders use the table name plus "ID". Both
	/// must be set explicitly when the two sides map to the same table.
	/// </summary>
	public class LinkTableAttribute : Attribute
	{
		private string parentColumn;
		private string childColumn;

		private string name;

		public LinkTableAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string ParentColumn
		{
			get { return parentColumn; }
			set { parentColumn = value; }
		}

		public string ChildColumn
		{
			get { return childColumn; }
			set { childColumn = value; }
		}
	}

	public class ManualAttribute : Attribute
	{ }

	public class HierarchyRootAttribute : Attribute
	{ }
}
