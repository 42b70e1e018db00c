/*
 * Generates concrete subclasses at runtime for abstract Entity types that are not marked manual,
 * and registers them with the session. Each proxy is one public type, named after its base plus
 * "Proxy", in its own dynamic assembly. The generator walks the type and each Entity base,
 * overriding the accessors of properties that BuilderUtils.IsAutoProperty accepts. Plain
 * properties go through Entity.GetProperty/SetProperty with a Cast conversion, and Entity-typed
 * properties through GetParent/SetParent by relation name. List properties return a new child or
 * association list. The session schema must already hold the relations these names refer to.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;

namespace ODX.Core
{
	internal static class ProxyBuilder
	{
		/// <summary>
		/// DeclaredOnly makes each level of the base walk contribute only its own properties.
		/// NonPublic includes protected and internal ones.
		/// </summary>
		private const BindingFlags PropertyFilter = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		private static Type BuildProxy(Session session, Type type)
		{
			// A null result means the type needs no proxy: it is not an Entity, is concrete, or is
			// manual.
			if (!type.IsSubclassOf(typeof(Entity))) { return null; }
			if (!type.IsAbstract) { return null; }
			if (BuilderUtils.IsManualClass(type)) { return null; }

			return GetProxyType(session, type);
		}

		internal static void BuildProxy(Session session)
		{
			foreach (Type type in session.Pm.GetTypes())
			{
				Type t = BuildProxy(session, type);
				if (t != null)
				{
					session.RegisterType(t);
				}
			}
		}

		private static Type GetProxyType(Session session, Type type)
		{
			// The "N" format gives 32 hex digits without dashes, keeping each type's assembly and
			// module names distinct.
			string typeGuid = type.GUID.ToString("N");

			AssemblyName name = new AssemblyName();
			name.Name = "ODXProxy_" + typeGuid;
			// Run access keeps the assembly in memory only.
			AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);


			ModuleBuilder module = assembly.DefineDynamicModule("ProxyMdl" + typeGuid);
			TypeBuilder tb = module.DefineType(
				type.Name + "Proxy",
				TypeAttributes.Public);

			tb.SetParent(type);


			// The loop stops at Entity itself, since a type is not a subclass of itself. All
			// base-level properties are overridden in the same proxy.
			while (type.IsSubclassOf(typeof(Entity)))
			{
				foreach (PropertyInfo pi in type.GetProperties(PropertyFilter))
				{
					if (!BuilderUtils.IsAutoProperty(pi)) { continue; }

					if (pi.PropertyType.IsSubclassOf(typeof(Entity)))
					{
						CreateParent(tb, pi, session);
					}
					else
						if (new ArrayList(pi.PropertyType.GetInterfaces()).Contains(typeof(IEntityListBase)))
						{
							CreateList(tb, pi, session);
						}
						else
						{
							CreateAtom(tb, pi);
						}
				}

				type = type.BaseType;
			}
			return tb.CreateType();
		}

		private static MethodBuilder BuildGetProperty(PropertyInfo pi, TypeBuilder tb)
		{
			// Abstract is removed so the method can have a body. The other flags are kept so
			// DefineMethodOverride matches the original accessor.
			return tb.DefineMethod(
				pi.GetGetMethod(true).Name,
				pi.GetGetMethod(true).Attributes & ~MethodAttributes.Abstract,
				pi.PropertyType,
				Type.EmptyTypes);
		}

		private static MethodBuilder BuildSetProperty(PropertyInfo pi, TypeBuilder tb)
		{
			return tb.DefineMethod(
				pi.GetSetMethod(true).Name,
				pi.GetSetMethod(true).Attributes & ~MethodAttributes.Abstract,
				null,
				new Type[] { pi.PropertyType });
		}

		private static MethodInfo GetCastMethod(Type type)
		{
			// Enums are read with the int converter. The first Cast method named To… that returns
			// the wanted type is chosen; if none matches, it throws.
			if (type.IsEnum) { type = typeof(int); }

			foreach (MethodInfo method in typeof(Cast).GetMethods())
			{
				if (method.ReturnType == type && method.Name.StartsWith("To"))
				{
					return method;
				}
			}

			throw new OdxException("There is no cast defenition!!!");
		}

		private static void CreateAtom(TypeBuilder tb, PropertyInfo pi)
		{
			string colName = BuilderUtils.GetColumnName(pi);

			MethodBuilder mb;
			ILGenerator il;


			if (pi.GetGetMethod(true) != null)
			{
				mb = BuildGetProperty(pi, tb);

				il = mb.GetILGenerator();
				// The emitted getter calls this.GetProperty(colName), which searches every row for
				// the column, then passes the result to the chosen Cast method.
				il.Emit(OpCodes.Ldarg, 0);
				il.Emit(OpCodes.Ldstr, colName);
				il.Emit(OpCodes.Call, typeof(Entity).GetMethod("GetProperty", PropertyFilter, null, new Type[] { typeof(string) }, null));
				il.Emit(OpCodes.Call, GetCastMethod(pi.PropertyType));
				il.Emit(OpCodes.Ret);
				tb.DefineMethodOverride(mb, pi.GetGetMethod(true));
			}

			if (pi.GetSetMethod(true) != null)
			{
				mb = BuildSetProperty(pi, tb);

				il = mb.GetILGenerator();
				il.Emit(OpCodes.Ldarg, 0);
				il.Emit(OpCodes.Ldstr, colName);
				il.Emit(OpCodes.Ldarg, 1);

				// Guids go through Cast.FromGuid because the schema stores them as strings. Other
				// value types are boxed, and reference types are passed unchanged.
				if (pi.PropertyType == typeof(Guid))
				{
					il.Emit(OpCodes.Call, typeof(Cast).GetMethod("FromGuid"));
				}
				else
					if (pi.PropertyType.IsValueType)
					{
						il.Emit(OpCodes.Box, pi.PropertyType);
					}
				il.Emit(OpCodes.Call, typeof(Entity).GetMethod("SetProperty", PropertyFilter, null, new Type[] { typeof(string), typeof(object) }, null));
				il.Emit(OpCodes.Ret);
				tb.DefineMethodOverride(mb, pi.GetSetMethod(true));
			}
		}

		private static void CreateList(TypeBuilder tb, PropertyInfo pi, Session session)
		{
			object[] atts = pi.GetCustomAttributes(typeof(LinkTableAttribute), false);
			if (atts.Length > 0)
			{
				LinkTableAttribute lattr = (LinkTableAttribute)atts[0];

				// These defaults mirror the ones DataSetBuilder uses, so FindRelation can locate
				// both relations from the link table.
				string parentColName = lattr.ParentColumn ?? session.Pm.GetTypeTable(pi.ReflectedType) + "ID";
				string childColName = lattr.ChildColumn ?? session.Pm.GetTypeTable(pi.PropertyType.GetGenericArguments()[0]) + "ID";

				CreateAssocList(tb, pi, BuilderUtils.FindRelation(session.Schema, lattr.Name, parentColName), BuilderUtils.FindRelation(session.Schema, lattr.Name, childColName));
			}
			else
			{
				string colName = BuilderUtils.GetColumnName(pi);
				string tableName = BuilderUtils.GetRelatedTableName(pi, session.Pm);
				CreateChildList(tb, pi, BuilderUtils.FindRelation(session.Schema, tableName, colName));
			}
		}

		private static void CreateAssocList(TypeBuilder tb, PropertyInfo pi, string p2l, string l2ch)
		{
			Type[] elementTypes = pi.PropertyType.GetGenericArguments();
			// A non-generic list property falls back to Entity as its element type.
			if (elementTypes.Length == 0) { elementTypes = new Type[] { typeof(Entity) }; }
			ConstructorInfo cons = typeof(EntityAssocList<>).MakeGenericType(elementTypes).GetConstructor(
				new Type[] { typeof(Entity), typeof(string), typeof(string) });

			MethodBuilder mb = BuildGetProperty(pi, tb);
			ILGenerator il = mb.GetILGenerator();

			il.Emit(OpCodes.Ldarg, 0);
			il.Emit(OpCodes.Ldstr, p2l);
			il.Emit(OpCodes.Ldstr, l2ch);
			// The getter builds a new list from this and the relation names on every call. No
			// setter is emitted for list properties.
			il.Emit(OpCodes.Newobj, cons);
			il.Emit(OpCodes.Ret);

			tb.DefineMethodOverride(mb, pi.GetGetMethod(true));
		}

		private static void CreateChildList(TypeBuilder tb, PropertyInfo pi, string relationName)
		{
			Type[] elementTypes = pi.PropertyType.GetGenericArguments();
			if (elementTypes.Length == 0) { elementTypes = new Type[] { typeof(Entity) }; }
			ConstructorInfo cons = typeof(EntityChildList<>).MakeGenericType(elementTypes).GetConstructor(
				new Type[] { typeof(Entity), typeof(string) });

			MethodBuilder mb = BuildGetProperty(pi, tb);
			ILGenerator il = mb.GetILGenerator();

			il.Emit(OpCodes.Ldarg, 0);
			il.Emit(OpCodes.Ldstr, relationName);
			il.Emit(OpCodes.Newobj, cons);
			il.Emit(OpCodes.Ret);

			tb.DefineMethodOverride(mb, pi.GetGetMethod(true));
		}

		private static void CreateParent(TypeBuilder tb, PropertyInfo pi, Session session)
		{
			string relationName = BuilderUtils.GetRelationName(pi, session);

			MethodBuilder mb;
			ILGenerator il;


			if (pi.GetGetMethod(true) != null)
			{
				mb = BuildGetProperty(pi, tb);

				il = mb.GetILGenerator();
				il.Emit(OpCodes.Ldarg, 0);
				il.Emit(OpCodes.Ldstr, relationName);
				il.Emit(OpCodes.Call, typeof(Entity).GetMethod("GetParent", PropertyFilter, null, new Type[] { typeof(string) }, null));
				// Castclass turns the returned Entity into the property type. A null parent passes
				// through unchanged.
				il.Emit(OpCodes.Castclass, pi.PropertyType);
				il.Emit(OpCodes.Ret);
				tb.DefineMethodOverride(mb, pi.GetGetMethod(true));
			}

			if (pi.GetSetMethod(true) != null)
			{
				mb = BuildSetProperty(pi, tb);

				il = mb.GetILGenerator();
				il.Emit(OpCodes.Ldarg, 0);
				il.Emit(OpCodes.Ldstr, relationName);
				il.Emit(OpCodes.Ldarg, 1);
				// SetParent(string, Entity) resolves the relation by name, then writes the
				// parent's ID or DBNull into the child column.
				il.Emit(OpCodes.Call, typeof(Entity).GetMethod("SetParent", PropertyFilter, null, new Type[] { typeof(string), typeof(Entity) }, null));
				il.Emit(OpCodes.Ret);
				tb.DefineMethodOverride(mb, pi.GetSetMethod(true));
			}
		}
	}
}
